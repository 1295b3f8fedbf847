using FmUtils.Extensions;

namespace Protocols.MessageProtocol
{
	/// <summary>
	/// A DT block, framed as ProcessData reads the device's: "DT", the payload's length (2 bytes
	/// little-endian), the payload, whose first byte is the block type, and CRC16CCITT of the payload
	/// (2 bytes little-endian).
	/// </summary>
	internal static class AdditionalDataBlock
	{
		public static byte[] Create(AdditionDataBlockType type, byte[] body)
		{
			byte[] block = new byte[body.Length + 7];
			block[0] = (byte)'D';
			block[1] = (byte)'T';
			block.SetLittleEndianUshort(2, (ushort)(body.Length + 1));
			block[4] = (byte)type;
			body.CopyTo(block, 5);
			block.SetLittleEndianUshort(block.Length - 2, block.CRC16CCITT(4, body.Length + 1));
			return block;
		}
	}
}
