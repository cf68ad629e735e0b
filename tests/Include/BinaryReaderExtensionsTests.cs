using System.IO;
using Plugin;
using Xunit;

namespace Tests.Include
{
	public class BinaryReaderExtensionsTests
	{
		[Fact]
		public void ReadsBothByteOrders()
		{
			byte[] bytes = { 0x12, 0x34, 0x56, 0x78, 0x12, 0x34, 0x56, 0x78, 0xFF, 0xFE, 0xFF, 0xFF, 0xFF, 0xFE };
			using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
			{
				Assert.Equal(0x78563412u, reader.ReadUInt32(BinaryReaderExtensions.Endianness.Little));
				Assert.Equal(0x12345678u, reader.ReadUInt32(BinaryReaderExtensions.Endianness.Big));
				Assert.Equal((short)-257, reader.ReadInt16(BinaryReaderExtensions.Endianness.Little));
				Assert.Equal(-2, reader.ReadInt32(BinaryReaderExtensions.Endianness.Big));
			}
		}
	}
}
