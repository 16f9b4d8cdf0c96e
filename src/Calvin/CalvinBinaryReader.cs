using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Zensaro.Data.Calvin
{
    /*
     * C#'s binary reader doesn't convert strings or endianness so we have to do
     * it on our own.  Strings seem to be UTF8, and the endian conversions use
     * methods similar to ntohl()
     */
    public class CalvinBinaryReader
    {
        /* convert a host (long) value into a network (Big endian) value */
        public static long HostToNetworkOrder(long host)
        {
            // The 64-bit value is swapped as two halves: each half is byte-swapped and the halves
            // change places. For example 0x0102030405060708 becomes 0x0807060504030201.
            return ((HostToNetworkOrder((int)host) & 0xFFFFFFFFL) << 32) | 
                   ((HostToNetworkOrder((int)(host >> 32))) & 0xFFFFFFFFL);
        }

        /* convert a host (int) value into a network (Big endian) value */
        public static int HostToNetworkOrder(int host)
        {
            // The swap is unconditional, so this is correct only on little-endian hosts, where
            // BitConverter and BinaryReader produce little-endian values.
            return ((HostToNetworkOrder((short)host) & 0xFFFF) << 16) |
                   ((HostToNetworkOrder((short)(host >> 16))) & 0xFFFF);
        }

        /* convert a host (unsigned int) value into a network (Big endian) value */
        public static uint HostToNetworkOrder(uint host)
        {
            return (uint)(((HostToNetworkOrder((short)host) & 0xFFFF) << 16) |
                   ((HostToNetworkOrder((short)(host >> 16))) & 0xFFFF));
        }

        /* convert a host short value into a network (Big endian) value */
        public static short HostToNetworkOrder(short host)
        {
            // Masking the high byte after the shift discards sign extension; for example 0x1234
            // becomes 0x3412.
            return (short)(((host & 0xFF) << 8) | ((host >> 8) & 0xFF));
        }

        /* convert a host unsigned short value into a network (Big endian) value */
        public static ushort HostToNetworkOrder(ushort host)
        {
            return (ushort)(((host & 0xFF) << 8) | ((host >> 8) & 0xFF));
        }

        public static int ReadValueInt(byte[] buffer)
        {
            return HostToNetworkOrder(BitConverter.ToInt32(buffer, 0));
        }

        public static float ReadValueFloat(byte[] buffer)
        {
            return ReadValueFloat(buffer, 0);
        }

        public static float ReadValueFloat(byte[] buffer, int index)
        {
            IntFloatUnion floatToInt = new IntFloatUnion();
            // Reinterprets the swapped bits as a float instead of converting the number.
            floatToInt.i = HostToNetworkOrder(BitConverter.ToInt32(buffer, index));
            return floatToInt.f;
        }

        /* Read a big endian (network format) integer from the reader input */
        public static int ReadInt(BinaryReader reader)
        {
            return HostToNetworkOrder(reader.ReadInt32());
        }

        public static uint ReadUInt(BinaryReader reader)
        {
            return HostToNetworkOrder(reader.ReadUInt32());
        }

        public static ushort ReadUInt16(byte[] buffer, int index)
        {
            return HostToNetworkOrder(BitConverter.ToUInt16(buffer, index));
        }

        /* Read a 4 byte (network format) string from the reader */
        public static String ReadString(BinaryReader reader)
        {
            uint numberOfCharacters = HostToNetworkOrder(reader.ReadUInt32());
            // ReadChars uses the reader's own encoding, so a character may take more than one
            // byte; the count is in characters, not bytes.
            return new string(reader.ReadChars((int)numberOfCharacters));
        }

        /* Read a 4 byte (network format) string from the buffer */
        public static String ReadString(byte[] buffer, int offset)
        {
            int nChars = HostToNetworkOrder(BitConverter.ToInt32(buffer, offset));
            // Decoded as UTF-8 here, while Calvin.GetCalvinString uses Latin-1; bytes above 0x7F
            // decode differently in the two.
            return System.Text.Encoding.UTF8.GetString(buffer, offset+4, nChars);
        }

        /* Read a 4 byte (network format) wstring (ICS NStringW) from the reader */
        public static String ReadUnicodeString(BinaryReader reader)
        {
            uint numberOfCharacters = HostToNetworkOrder(reader.ReadUInt32());
            byte[] bytes = reader.ReadBytes((int)numberOfCharacters*2);
            // Big-endian UTF-16 with no byte-order mark, the same as WSTRING_ENCODING.
            System.Text.UnicodeEncoding dec = new System.Text.UnicodeEncoding(true, false);
            return dec.GetString(bytes);
        }

        public static byte[] ReadValueBytes(BinaryReader reader)
        {
            uint nValues = HostToNetworkOrder(reader.ReadUInt32());
            // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing.
            byte[] values = reader.ReadBytes((int)nValues);
            return values;
        }

        public static byte[] ReadValueBytes(BinaryReader reader, int size)
        {
            byte[] values = reader.ReadBytes(size);
            return values;
        }

        
    }

    /// <summary>
    /// Both fields share offset 0, so writing one and reading the other reinterprets the same 4
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct IntFloatUnion
    {
        [FieldOffset(0)]
        public int i;
        [FieldOffset(0)]
        public float f;
        public IntFloatUnion(int i)
        {
            // Both fields must be assigned in a struct constructor; the second assignment supplies
            // the value.
            this.f = 0.0f;
            this.i = i;
        }
        public IntFloatUnion(float f)
        {
            this.i = 0;
            this.f = f;
        }
    }
}
