// Stand-in of Unity.Mathematics' half for running the plug-in here: a real IEEE 754 binary16 value
// (16 bits, about three decimal digits), converted to and from float explicitly.
using System;

namespace Unity.Mathematics
{
    public struct half : IEquatable<half>
    {
        public ushort value;

        public half(float v)
        {
            value = FloatToHalf(v);
        }

        public static half zero => new half { value = 0 };

        public static explicit operator half(float v) => new half(v);

        /// <summary>
        /// Explicit here, whereas Unity.Mathematics converts half to float implicitly, so code that
        /// assigns a half to a float without a cast compiles in Unity but not against this stub.
        /// </summary>
        public static explicit operator float(half d) => HalfToFloat(d.value);

        private static ushort FloatToHalf(float f)
        {
            int bits = BitConverter.SingleToInt32Bits(f);
            int sign = (bits >> 16) & 0x8000;
            int exponent = ((bits >> 23) & 0xff) - 127 + 15;
            int mantissa = bits & 0x7fffff;
            if (exponent >= 31)
            {
                bool isNaN = ((bits >> 23) & 0xff) == 0xff && mantissa != 0;
                return (ushort)(sign | 0x7c00 | (isNaN ? 0x200 : 0));
            }
            if (exponent <= 0)
            {
                if (exponent < -10) return (ushort)sign;
                mantissa |= 0x800000;
                int shift = 14 - exponent;
                int rounded = (mantissa + (1 << (shift - 1)) - 1 + ((mantissa >> shift) & 1)) >> shift;
                return (ushort)(sign | rounded);
            }
            int result = sign | (exponent << 10) | (mantissa >> 13);
            int rest = mantissa & 0x1fff;
            if (rest > 0x1000 || (rest == 0x1000 && (result & 1) != 0)) result++;
            return (ushort)result;
        }

        private static float HalfToFloat(ushort h)
        {
            int sign = (h & 0x8000) << 16;
            int exponent = (h >> 10) & 0x1f;
            int mantissa = h & 0x3ff;
            if (exponent == 0)
            {
                float sub = mantissa / 1024f * (1f / 16384f);
                return sign != 0 ? -sub : sub;
            }
            if (exponent == 31) return BitConverter.Int32BitsToSingle(sign | 0x7f800000 | (mantissa << 13));
            return BitConverter.Int32BitsToSingle(sign | ((exponent - 15 + 127) << 23) | (mantissa << 13));
        }

        public bool Equals(half other) => value == other.value;
        public override bool Equals(object obj) => obj is half other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => HalfToFloat(value).ToString();
    }
}
