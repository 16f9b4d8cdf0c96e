using System;
using System.IO;
using System.Net;

namespace Zensaro.Data.Calvin.BaseFileIO
{
	/// <summary> The file output stream
	/// </summary>
	public static class FileOutput
	{

		#region methods

		/// <summary> Write an 8 bit integer to stream.
		/// </summary>
		public static void WriteInt8(BinaryWriter output, SByte value)
		{
			output.Write(value);
		}

		/// <summary> Write a 16 bit integer to stream.
		/// </summary>
		public static void WriteInt16(BinaryWriter output, Int16 value)
		{
			// Swapped to big-endian so that FileInput.ReadInt16 reads the same value back.
			output.Write(IPAddress.HostToNetworkOrder(value));
		}

		/// <summary> Write a 32 bit integer to stream.
		/// </summary>
		public static void WriteInt32(BinaryWriter output, Int32 value)
		{
			output.Write(IPAddress.HostToNetworkOrder(value));
		}

		/// <summary> Write an 8 bit unsigned integer to stream.
		/// </summary>
		public static void WriteUInt8(BinaryWriter output, Byte value)
		{
			output.Write(value);
		}

		/// <summary> Write a 16 bit unsigned integer to stream.
		/// </summary>
		public static void WriteUInt16(BinaryWriter output, UInt16 value)
		{
			// Cast to Int16 only for the swap; the bits are kept, so 0x1234 is written as bytes 12
			// 34.
			output.Write((UInt16)(IPAddress.HostToNetworkOrder((Int16)value)));
		}

		/// <summary> Write a 32 bit unsigned integer to stream.
		/// </summary>
		public static void WriteUInt32(BinaryWriter output, UInt32 value)
		{
			output.Write((UInt32)IPAddress.HostToNetworkOrder((Int32)value));
		}

        /// <summary> Write an 8 bit string to stream.
        /// </summary>
        public static void WriteString8(BinaryWriter writer, String value, int len)
        {
            // len is the reserved field width. A longer string is rejected rather than cut short.
            if (len < value.Length)
                throw new ApplicationException("The reserved length is less than the string length. reserve = " + len +
                                               ", string length = " + value.Length);
            // Only the converted bytes are written, with no length prefix.
            byte[] data = CalvinStringConverter.GetAsciiBytes(value, len);
            writer.Write(data);
        }

		/// <summary> Write an 8 bit string to stream.
		/// </summary>
		public static void WriteString8(BinaryWriter output, String value)
		{
		    WriteString8(output, value, value.Length);
		}

        /// <summary> Write a 16 bit string to stream.
        /// </summary>
        public static void WriteString16(BinaryWriter writer, String value, int len)
        {
            // len counts characters, as in the 8-bit overload.
            if (len < value.Length)
                throw new ApplicationException("The reserved length is less than the string length. reserve = " + len +
                                               ", string length = " + value.Length);
            // Only the converted bytes are written, with no length prefix.
            byte[] data = CalvinStringConverter.GetBytes(value, len);
            writer.Write(data);
        }

        /// <summary> Write a 16 bit string to stream.
		/// </summary>
        public static void WriteString16(BinaryWriter output, String value)
        {
            WriteString16(output, value, value.Length);
        }

		/// <summary> Write a float to stream.
		/// </summary>
		public static void WriteFloat(BinaryWriter writer, float value)
        {
            writer.Write(LittleToBigEndianConverter.Instance.GetBytes(value));
        }

		public static void WriteBlob(BinaryWriter output, byte[] values)
		{
			// The big-endian length prefix matches what FileInput.ReadBlob expects.
			WriteInt32(output, values.Length);
			output.Write(values);
		}

		/// <summary>
		/// reserve is the minimum field size. With 3 bytes and reserve 8, the prefix is 8, then the
		/// 3 bytes, then 5 zero bytes.
		/// </summary>
		public static void WriteBlob(BinaryWriter output, byte[] value, int reserve)
		{
			// Growing reserve to the data length keeps the padding count from going negative.
			if (value.Length > reserve)
				reserve = value.Length;
			WriteInt32(output, reserve);
			output.Write(value);
			output.Write(new byte[reserve - value.Length]);
		}
		#endregion

	}
}
