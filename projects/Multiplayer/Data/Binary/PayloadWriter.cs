/*
 * Builds a binary payload by appending to a growing in-memory stream; each method returns the
 * writer so calls can be chained, and ToArray copies out everything written so far. Integers are
 * written as little-endian base-128 varints, with signed values mapped through ZigZag first so
 * that small negative numbers stay short. Strings, byte arrays and bool arrays carry a length
 * prefix of length plus one, leaving a prefix of 0 to mean null. Floats and doubles are written
 * raw through BitConverter, in the machine's byte order.
 */
using System;
using System.IO;
using System.Text;

namespace Multiplayer.Data.Binary
{
    /// <summary>
    /// Payload encoder with ZigZag varints and length-prefixed
    /// UTF-8/bytes.
    /// </summary>
    public sealed class PayloadWriter
    {
        private readonly MemoryStream stream = new MemoryStream(64);

        public byte[] ToArray() { return stream.ToArray(); }
        public PayloadWriter Bool(bool value) { stream.WriteByte((byte)(value ? 1 : 0)); return this; }
        public PayloadWriter Byte(byte value) { stream.WriteByte(value); return this; }
        public PayloadWriter SByte(sbyte value) { stream.WriteByte(unchecked((byte)value)); return this; }
        public PayloadWriter Int(int value) { return ULong(ZigZag(value)); }
        public PayloadWriter Long(long value) { return ULong(ZigZag(value)); }
        public PayloadWriter UInt(uint value) { return ULong(value); }
        public PayloadWriter ULong(ulong value)
        {
            // Seven bits go out per byte, lowest first, with the high bit set while more bytes
            // follow; for example 300 is written as 0xAC then 0x02.
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
            return this;
        }
        public PayloadWriter Float(float value) { return Raw(BitConverter.GetBytes(value)); }
        public PayloadWriter Double(double value) { return Raw(BitConverter.GetBytes(value)); }
        /// <summary>
        /// The enum's numeric value is converted to int, so it is ZigZag-encoded like any other
        /// signed int.
        /// </summary>
        public PayloadWriter Enum<T>(T value) where T : struct { return Int(Convert.ToInt32(value)); }

        public PayloadWriter String(string value)
        {
            if (value == null) return ULong(0);
            byte[] encoded = Encoding.UTF8.GetBytes(value);
            // Prefix is the UTF-8 byte count plus one: "ab" gives prefix 3 and two bytes, while an
            // empty string gives prefix 1, unlike null's 0.
            ULong((ulong)encoded.Length + 1U);
            return Raw(encoded);
        }

        public PayloadWriter Bytes(byte[] value)
        {
            if (value == null) return ULong(0);
            ULong((ulong)value.Length + 1U);
            return Raw(value);
        }

        public PayloadWriter BoolArray(bool[] value)
        {
            if (value == null) return ULong(0);
            ULong((ulong)value.Length + 1U);
            // Eight flags are packed per byte, element i going to bit i mod 8 of byte i / 8; 10
            // flags give prefix 11 and 2 bytes, with the unused high bits left zero.
            int byteCount = (value.Length + 7) / 8;
            for (int i = 0; i < byteCount; i++)
            {
                byte bits = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int index = i * 8 + bit;
                    if (index < value.Length && value[index]) bits |= (byte)(1 << bit);
                }
                stream.WriteByte(bits);
            }
            return this;
        }

        private PayloadWriter Raw(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            return this;
        }

        /// <summary>
        /// ZigZag interleaves signs so small magnitudes stay small: 0 maps to 0, -1 to 1, 1 to 2
        /// and -2 to 3.
        /// </summary>
        private static ulong ZigZag(int value) { return unchecked((uint)((value << 1) ^ (value >> 31))); }
        private static ulong ZigZag(long value) { return unchecked((ulong)((value << 1) ^ (value >> 63))); }
    }
}
