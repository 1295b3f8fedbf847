// Stand-in for the maker's utility library FmUtils (ByteConverter, CRC and the extension methods of
// FmUtils.Extensions) with the members that the plug-in calls. The CRCs are computed by the
// SabreTools.Hashing package.
using System;
using System.Buffers.Binary;
using System.Linq;
using FM.Digy;
using SabreTools.Hashing.Checksum;

namespace FmUtils
{
	public static class ByteConverter
	{
		/// <summary>Signed 32-bit little-endian value at index.</summary>
		public static int getIntFromLI(byte[] data, int index)
		{
			return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(index));
		}

		/// <summary>Signed 16-bit little-endian value at index.</summary>
		public static short getShortFromLI(byte[] data, int index)
		{
			return BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(index));
		}

		/// <summary>Bit number bit of value, counted from the least significant.</summary>
		public static int getBit(byte value, int bit)
		{
			return (value >> bit) & 1;
		}
	}

	public static class CRC
	{
		/// <summary>CRC-16/ARC of length bytes from start.</summary>
		public static ushort CRC_16(byte[] data, int start, int length)
		{
			return Compute(StandardDefinitions.CRC16_ARC, data, start, length);
		}

		internal static ushort Compute(CrcDefinition definition, byte[] data, int start, int length)
		{
			// The hash comes little-endian.
			return BinaryPrimitives.ReadUInt16LittleEndian(new Crc(definition).ComputeHash(data, start, length));
		}
	}
}

namespace FmUtils.Extensions
{
	public static class ByteExtensions
	{
		public static bool EqualsOneOf(this byte value, params byte[] values)
		{
			return values.Contains(value);
		}

		public static bool EqualsChar(this byte value, char c)
		{
			return value == c;
		}

		/// <summary>Two BCD digits to their number: 0x27 gives 27.</summary>
		public static int ConvertFromBcd(this byte value)
		{
			return (value >> 4) * 10 + (value & 0x0F);
		}

		/// <summary>The high nibble.</summary>
		public static byte GetLeftHalf(this byte value)
		{
			return (byte)(value >> 4);
		}

		/// <summary>The low nibble.</summary>
		public static byte GetRightHalf(this byte value)
		{
			return (byte)(value & 0x0F);
		}

		/// <summary>length bits from bit start, counted from the least significant.</summary>
		public static byte GetPart(this byte value, int start, int length)
		{
			return (byte)((value >> start) & ((1 << length) - 1));
		}

		public static int GetBit(this byte value, int bit)
		{
			return ByteConverter.getBit(value, bit);
		}
	}

	public static class ByteArrayExtensions
	{
		/// <summary>Two hex digits a byte, no separators.</summary>
		public static string GetHexString(this byte[] data, int offset, int count)
		{
			return Convert.ToHexString(data, offset, count);
		}

		public static ushort GetBigEndianUshort(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(index));
		}

		public static short GetLittleEndianShort(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(index));
		}

		public static ushort GetLittleEndianUshort(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));
		}

		public static int GetLittleEndianInt(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(index));
		}

		public static uint GetLittleEndianUint(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index));
		}

		public static long GetLittleEndianLong(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(index));
		}

		public static ulong GetLittleEndianULong(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(index));
		}

		public static float GetLittleEndianFloat(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(index));
		}

		public static double GetLittleEndianDouble(this byte[] data, int index)
		{
			return BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(index));
		}

		public static void SetLittleEndianUshort(this byte[] data, int index, ushort value)
		{
			BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(index), value);
		}

		/// <summary>CRC-16/ARC, the same as CRC.CRC_16.</summary>
		public static ushort CRC16(this byte[] data, int start, int length)
		{
			return CRC.CRC_16(data, start, length);
		}

		/// <summary>CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF).</summary>
		public static ushort CRC16CCITT(this byte[] data, int start, int length)
		{
			return CRC.Compute(StandardDefinitions.CRC16_IBM3740, data, start, length);
		}
	}

	public static class DataBufferExtensions
	{
		public static ushort GetBigEndianUshort(this DataBuffer buffer, int index)
		{
			return buffer.GetBytes(index, 2).GetBigEndianUshort(0);
		}

		public static ushort GetLittleEndianUshort(this DataBuffer buffer, int index)
		{
			return buffer.GetBytes(index, 2).GetLittleEndianUshort(0);
		}

		public static ushort CRC16CCITT(this DataBuffer buffer, int start, int length)
		{
			return buffer.GetBytes(start, length).CRC16CCITT(0, length);
		}
	}
}
