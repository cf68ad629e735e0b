/*
 * Adds BinaryReader methods that read 16- and 32-bit integers in a byte order the caller chooses,
 * reordering the bytes so that BitConverter, which decodes in host order, gives the right value.
 */
using System;
using System.IO;
using System.Linq;

namespace Plugin {
	internal static class BinaryReaderExtensions {
		internal enum Endianness {
			Little,
			Big
		}

		/// <summary>
		/// Because == binds before ^, the bytes are reversed only when the host's byte order
		/// differs from the requested one. On a little-endian host, Big gives true ^ false, so the
		/// bytes 01 02 become 02 01.
		/// </summary>
		private static byte[] Reverse(this byte[] bytes, Endianness endianness) => BitConverter.IsLittleEndian ^ endianness == Endianness.Little ? bytes.Reverse().ToArray() : bytes;

		internal static ushort ReadUInt16(this BinaryReader reader, Endianness endianness) => BitConverter.ToUInt16(reader.ReadBytes(2).Reverse(endianness), 0);

		internal static short ReadInt16(this BinaryReader reader, Endianness endianness) => BitConverter.ToInt16(reader.ReadBytes(2).Reverse(endianness), 0);

		internal static uint ReadUInt32(this BinaryReader reader, Endianness endianness) => BitConverter.ToUInt32(reader.ReadBytes(4).Reverse(endianness), 0);

		internal static int ReadInt32(this BinaryReader reader, Endianness endianness) => BitConverter.ToInt32(reader.ReadBytes(4).Reverse(endianness), 0);
	}
}
