// Stand-in of FishNet's Writer/Reader and their pools for running the plug-in here: a writer stores
// real bytes (little-endian) and a reader over those bytes reads the same values back in order.
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Managing;

namespace FishNet.Serializing
{
    /// <summary>Writes values as bytes into a growing buffer.</summary>
    public class Writer
    {
        private byte[] _buffer = new byte[64];

        public NetworkManager NetworkManager { get; set; }

        /// <summary>Where the next byte goes; also the number of bytes written.</summary>
        public int Position { get; set; }

        public int Length => Position;

        /// <summary>Empties the writer.</summary>
        public void Reset(NetworkManager manager = null)
        {
            Position = 0;
            NetworkManager = manager;
        }

        /// <summary>The written bytes (a view of the buffer).</summary>
        public ArraySegment<byte> GetArraySegment()
        {
            return new ArraySegment<byte>(_buffer, 0, Position);
        }

        public void WriteUInt8Unpacked(byte value)
        {
            Reserve(1);
            _buffer[Position++] = value;
        }

        public void WriteUInt16(ushort value)
        {
            Reserve(2);
            _buffer[Position++] = (byte)value;
            _buffer[Position++] = (byte)(value >> 8);
        }

        private void Reserve(int count)
        {
            int needed = Position + count;
            if (needed <= _buffer.Length)
            {
                return;
            }
            int size = _buffer.Length;
            while (size < needed)
            {
                size *= 2;
            }
            Array.Resize(ref _buffer, size);
        }
    }

    /// <summary>A writer taken from WriterPool; Store gives it back.</summary>
    public sealed class PooledWriter : Writer
    {
        public void Store()
        {
            WriterPool.Store(this);
        }
    }

    public static class WriterPool
    {
        private static readonly Stack<PooledWriter> Pool = new Stack<PooledWriter>();

        public static PooledWriter Retrieve()
        {
            return Retrieve(null);
        }

        public static PooledWriter Retrieve(NetworkManager networkManager)
        {
            PooledWriter writer;
            lock (Pool)
            {
                writer = Pool.Count > 0 ? Pool.Pop() : new PooledWriter();
            }
            writer.Reset(networkManager);
            return writer;
        }

        public static void Store(PooledWriter writer)
        {
            if (writer == null)
            {
                return;
            }
            writer.Reset();
            lock (Pool)
            {
                if (!Pool.Contains(writer))
                {
                    Pool.Push(writer);
                }
            }
        }
    }

    /// <summary>Reads values back from bytes in the order a Writer wrote them.</summary>
    public class Reader
    {
        private byte[] _buffer = new byte[0];
        private int _offset;

        public Reader()
        {
        }

        public Reader(byte[] bytes, NetworkManager networkManager)
        {
            Initialize(new ArraySegment<byte>(bytes ?? new byte[0]), networkManager);
        }

        public Reader(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            Initialize(segment, networkManager);
        }

        public NetworkManager NetworkManager { get; private set; }

        /// <summary>Bytes read so far.</summary>
        public int Position { get; set; }

        public int Length { get; private set; }

        public void Initialize(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            _buffer = segment.Array ?? new byte[0];
            _offset = segment.Offset;
            Length = segment.Count;
            Position = 0;
            NetworkManager = networkManager;
        }

        public void Initialize(byte[] bytes, NetworkManager networkManager)
        {
            Initialize(new ArraySegment<byte>(bytes ?? new byte[0]), networkManager);
        }

        public byte ReadUInt8Unpacked()
        {
            Require(1);
            return _buffer[_offset + Position++];
        }

        public ushort ReadUInt16()
        {
            Require(2);
            int start = _offset + Position;
            Position += 2;
            return (ushort)(_buffer[start] | (_buffer[start + 1] << 8));
        }

        private void Require(int count)
        {
            if (count < 0 || Position + count > Length)
            {
                throw new EndOfStreamException("Read of " + count + " byte(s) at position " + Position + " passes the end of the data (" + Length + " bytes).");
            }
        }
    }

    /// <summary>A reader taken from ReaderPool; Store gives it back.</summary>
    public sealed class PooledReader : Reader
    {
        public PooledReader()
        {
        }

        public PooledReader(ArraySegment<byte> segment, NetworkManager networkManager)
            : base(segment, networkManager)
        {
        }

        public PooledReader(byte[] bytes, NetworkManager networkManager)
            : base(bytes, networkManager)
        {
        }

        public void Store()
        {
            ReaderPool.Store(this);
        }
    }

    public static class ReaderPool
    {
        private static readonly Stack<PooledReader> Pool = new Stack<PooledReader>();

        /// <summary>A reader over the segment's bytes (not copied: do not change them while reading).</summary>
        public static PooledReader Retrieve(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            PooledReader reader;
            lock (Pool)
            {
                reader = Pool.Count > 0 ? Pool.Pop() : new PooledReader();
            }
            reader.Initialize(segment, networkManager);
            return reader;
        }

        public static PooledReader Retrieve(byte[] bytes, NetworkManager networkManager)
        {
            return Retrieve(new ArraySegment<byte>(bytes ?? new byte[0]), networkManager);
        }

        public static void Store(PooledReader reader)
        {
            if (reader == null)
            {
                return;
            }
            reader.Initialize(new ArraySegment<byte>(new byte[0]), null);
            lock (Pool)
            {
                if (!Pool.Contains(reader))
                {
                    Pool.Push(reader);
                }
            }
        }
    }
}
