// Stand-in for DataBuffer of the maker's utility library FM.Digy: the bytes received from a device.
using System;
using System.Linq;

namespace FM.Digy
{
	/// <summary>
	/// The indexer, Length, GetBytes and the readers count from StartIndex, the first unread byte.
	/// </summary>
	public class DataBuffer
	{
		private byte[] _data = new byte[0];

		public int StartIndex { get; private set; }

		/// <summary>All bytes held, read or not.</summary>
		public int AllLength => _data.Length;

		/// <summary>The bytes not read yet.</summary>
		public int Length => _data.Length - StartIndex;

		public byte this[int index] => _data[StartIndex + index];

		/// <summary>Drops what was already read and appends the data.</summary>
		public void Add(byte[] data)
		{
			_data = _data.Skip(StartIndex).Concat(data).ToArray();
			StartIndex = 0;
		}

		public void Clear()
		{
			_data = new byte[0];
			StartIndex = 0;
		}

		/// <summary>Reads count bytes.</summary>
		public void MoveStartIndex(int count)
		{
			StartIndex += count;
		}

		public byte[] GetBytes(int count)
		{
			return GetBytes(0, count);
		}

		public byte[] GetBytes(int offset, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(_data, StartIndex + offset, result, 0, count);
			return result;
		}
	}
}
