using System;
using System.Net;
using System.IO;

namespace Zensaro.Data.Calvin.BaseFileIO
{
    /// <summary> The file input stream
    /// </summary>
    public static class FileInput
    {

        #region methods

        /// <summary> Read an 8 bit integer from stream.
        /// </summary>
        public static sbyte ReadInt8(BinaryReader input)
        {
            // The unchecked cast keeps the bit pattern, so byte 0xFF becomes -1 and 0x80 becomes
            // -128.
            return unchecked((sbyte)input.ReadByte());
        }

        /// <summary> Read a 16 bit integer from stream.
        /// </summary>
        public static short ReadInt16(BinaryReader input)
        {
            // BinaryReader reads little-endian, and the swap makes the file big-endian: bytes 00
            // 01 give 1, not 256, on a little-endian host.
            return (IPAddress.NetworkToHostOrder(input.ReadInt16()));
        }

        /// <summary> Read an 32 bit integer from stream.
        /// </summary>
        public static int ReadInt32(BinaryReader input)
        {
            return (IPAddress.NetworkToHostOrder(input.ReadInt32()));
        }

        /// <summary> Read an 8 bit unsigned integer from stream.
        /// </summary>
        public static byte ReadUInt8(BinaryReader input)
        {
            return input.ReadByte();
        }

        /// <summary> Read a 16 bit unsigned integer from stream.
        /// </summary>
        public static ushort ReadUInt16(BinaryReader input)
        {
            // The value is swapped as a signed Int16 and cast back, which keeps the bits: bytes FF
            // FE give 65534.
            return ((UInt16)IPAddress.NetworkToHostOrder(input.ReadInt16()));
        }

        /// <summary> Read a 32 bit unsigned integer from stream.
        /// </summary>
        public static uint ReadUInt32(BinaryReader input)
        {
            // The uint is cast to int only to reach the Int32 swap overload; both casts keep all
            // 32 bits.
            return ((UInt32)IPAddress.NetworkToHostOrder((int)input.ReadUInt32()));
        }

        /// <summary> Read an 8 bit string from stream. for reserved len
        /// </summary>
        public static string ReadString8(BinaryReader reader, Int32 len)
        {
            return CalvinStringConverter.GetAsciiString(reader.ReadBytes(len), 0, len);
        }

        /// <summary> Read an 8 bit string from stream.
        /// </summary>
        public static string ReadString8(BinaryReader input)
        {
            // The prefix is a big-endian Int32 giving the byte count, so "abc" is stored as 00 00
            // 00 03 followed by three bytes.
            return ReadString8(input, ReadInt32(input));
        }

        /// <summary> Read an 8 bit string from stream.
        /// </summary>
        public static string ReadString8AndReserve(BinaryReader input, ref int reservedLen)
        {
            reservedLen = ReadInt32(input);
            return ReadString8(input, reservedLen);
        }

        /// <summary> Read a 16 bit string from stream. For Reserve len
        /// </summary>
        public static string ReadString16(BinaryReader reader, Int32 len)
        {
            // len counts 16-bit characters, so len 5 reads 10 bytes.
            int blobLen = len * 2;
            return CalvinStringConverter.GetString(reader.ReadBytes(blobLen), 0, blobLen);
        }

        /// <summary> Read a 16 bit string from stream.
        /// </summary>
        public static string ReadString16(BinaryReader input)
        {
            return ReadString16(input, ReadInt32(input));
        }

        /// <summary> Read a float from stream.
        /// </summary>
        public static float ReadFloat(BinaryReader reader)
        {
            return BigToLittleEndianConverter.Instance.ToFloat(reader.ReadBytes(4), 0);
        }

        /// <summary>
        /// Reads a big-endian Int32 length and then that many bytes. It returns the prefixed
        /// length, and ReadBytes yields fewer bytes if the stream ends first.
        /// </summary>
        public static int ReadBlob(BinaryReader input, out byte[] buf)
        {
            int len = ReadInt32(input);
            buf = input.ReadBytes(len);
            return len;
        }

        /// <summary>
        /// size counts characters decoded with the reader's own encoding, not bytes.
        /// </summary>
        public static char[] ReadBlobChar(BinaryReader input, long size)
        {
            return input.ReadChars((Int32)size);
        }
        #endregion
    }
}
