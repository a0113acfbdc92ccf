// Stand-in of FishNet's Writer/Reader and their pools for running the plug-in here: a writer stores
// real bytes (little-endian) and a reader over those bytes reads the same values back in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet.Managing;
using UnityEngine;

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

        public int Capacity => _buffer.Length;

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

        /// <summary>The whole buffer; only the first Length bytes are written data.</summary>
        public byte[] GetBuffer()
        {
            return _buffer;
        }

        public void WriteUInt8Unpacked(byte value)
        {
            Reserve(1);
            _buffer[Position++] = value;
        }

        public void WriteInt8Unpacked(sbyte value)
        {
            WriteUInt8Unpacked((byte)value);
        }

        public void WriteBoolean(bool value)
        {
            WriteUInt8Unpacked(value ? (byte)1 : (byte)0);
        }

        public void WriteUInt16(ushort value)
        {
            Reserve(2);
            _buffer[Position++] = (byte)value;
            _buffer[Position++] = (byte)(value >> 8);
        }

        public void WriteInt16(short value)
        {
            WriteUInt16((ushort)value);
        }

        public void WriteUInt32(uint value)
        {
            Reserve(4);
            for (int i = 0; i < 4; i++)
            {
                _buffer[Position++] = (byte)(value >> (8 * i));
            }
        }

        public void WriteInt32(int value)
        {
            WriteUInt32((uint)value);
        }

        public void WriteUInt64(ulong value)
        {
            Reserve(8);
            for (int i = 0; i < 8; i++)
            {
                _buffer[Position++] = (byte)(value >> (8 * i));
            }
        }

        public void WriteInt64(long value)
        {
            WriteUInt64((ulong)value);
        }

        public void WriteSingle(float value)
        {
            WriteUInt32((uint)BitConverter.SingleToInt32Bits(value));
        }

        public void WriteDouble(double value)
        {
            WriteUInt64((ulong)BitConverter.DoubleToInt64Bits(value));
        }

        /// <summary>A string as its UTF-8 byte count (Int32, -1 for null) then the bytes.</summary>
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            WriteUInt8Array(bytes, 0, bytes.Length);
        }

        public void WriteUInt8Array(byte[] value, int offset, int count)
        {
            Reserve(count);
            Buffer.BlockCopy(value, offset, _buffer, Position, count);
            Position += count;
        }

        public void WriteVector3(Vector3 value)
        {
            WriteSingle(value.x);
            WriteSingle(value.y);
            WriteSingle(value.z);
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

        public int Remaining => Length - Position;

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

        public sbyte ReadInt8Unpacked()
        {
            return (sbyte)ReadUInt8Unpacked();
        }

        public bool ReadBoolean()
        {
            return ReadUInt8Unpacked() != 0;
        }

        public ushort ReadUInt16()
        {
            Require(2);
            int start = _offset + Position;
            Position += 2;
            return (ushort)(_buffer[start] | (_buffer[start + 1] << 8));
        }

        public short ReadInt16()
        {
            return (short)ReadUInt16();
        }

        public uint ReadUInt32()
        {
            Require(4);
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= (uint)_buffer[_offset + Position++] << (8 * i);
            }
            return value;
        }

        public int ReadInt32()
        {
            return (int)ReadUInt32();
        }

        public ulong ReadUInt64()
        {
            Require(8);
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value |= (ulong)_buffer[_offset + Position++] << (8 * i);
            }
            return value;
        }

        public long ReadInt64()
        {
            return (long)ReadUInt64();
        }

        public float ReadSingle()
        {
            return BitConverter.Int32BitsToSingle((int)ReadUInt32());
        }

        public double ReadDouble()
        {
            return BitConverter.Int64BitsToDouble((long)ReadUInt64());
        }

        public string ReadString()
        {
            int count = ReadInt32();
            if (count < 0)
            {
                return null;
            }
            Require(count);
            string value = Encoding.UTF8.GetString(_buffer, _offset + Position, count);
            Position += count;
            return value;
        }

        public byte[] ReadUInt8Array(int count)
        {
            Require(count);
            byte[] value = new byte[count];
            Buffer.BlockCopy(_buffer, _offset + Position, value, 0, count);
            Position += count;
            return value;
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            return new Vector3(x, y, z);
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
