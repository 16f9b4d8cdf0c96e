using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Zensaro.Data.Calvin
{
    /*
     * C#'s binary writer doesn't convert strings or endianness so we have to do
     * it on our own.  Strings seem to be UTF8, and the endian conversions use
     * methods similar to htonl()
     */
    public class CalvinBinaryWriter
    {
        /* convert a host (long) value into a network (Big endian) value */
        public static long HostToNetworkOrder(long host)
        {
            return ((HostToNetworkOrder((int)host) & 0xFFFFFFFFL) << 32) |
                   ((HostToNetworkOrder((int)(host >> 32))) & 0xFFFFFFFFL);
        }

        /* convert a host (int) value into a network (Big endian) value */
        public static int HostToNetworkOrder(int host)
        {
            return ((HostToNetworkOrder((short)host) & 0xFFFF) << 16) |
                   ((HostToNetworkOrder((short)(host >> 16))) & 0xFFFF);
        }

        /* convert a host (unsigned int) value into a network (Big endian) value */
        public static uint HostToNetworkOrder(uint host)
        {
            return (uint) (((HostToNetworkOrder((short)host) & 0xFFFF) << 16) |
                   ((HostToNetworkOrder((short)(host >> 16))) & 0xFFFF));
        }

        /* convert a host short value into a network (Big endian) value */
        public static short HostToNetworkOrder(short host)
        {
            return (short)(((host & 0xFF) << 8) | ((host >> 8) & 0xFF));
        }

        /* Writes a big endian (network format) integer to the BinaryWriter input */
        public static void Write(BinaryWriter writer, int value)
        {
            // The value is swapped and then written in host order, so a little-endian host emits
            // it big-endian.
            byte[] bytes = BitConverter.GetBytes(HostToNetworkOrder(value));
            writer.Write(bytes);
        }

        /* Writes a big endian (network format) unsigned integer to the BinaryWriter input */
        public static void Write(BinaryWriter writer, uint value)
        {
            byte[] bytes = BitConverter.GetBytes(HostToNetworkOrder(value));
            writer.Write(bytes);
        }

        /* Writes a big endian (network format) float to the BinaryWriter input */
        public static void Write(BinaryWriter writer, float value)
        {
            byte[] bytes = BitConverter.GetBytes(HostToNetworkOrder(new IntFloatUnion(value).i));
            writer.Write(bytes);
        }

        /* Write a 4 byte (network format) string to the buffer */
        public static void WriteString(BinaryWriter writer, string value)
        {
            uint v = (uint)HostToNetworkOrder(value.Length);
            // Writes the swapped uint through BinaryWriter, which emits little-endian, so the
            // prefix comes out big-endian.
            writer.Write(v);
            // Characters are written through the writer's encoding, so for non-ASCII text the byte
            // count can differ from the character-count prefix.
            writer.Write(value.ToCharArray());
        }

        /* Write a 4 byte (network format) string to the buffer */
        public static void WriteUnicodeString(BinaryWriter writer, string value)
        {
            uint v = (uint)HostToNetworkOrder(value.Length);
            writer.Write(v);
            System.Text.UnicodeEncoding dec = new System.Text.UnicodeEncoding(true, false);
            // Two bytes per character, matching the character-count prefix read back by
            // ReadUnicodeString.
            byte[] bytes = dec.GetBytes(value);
            writer.Write(bytes);
        }

        public static void Write(BinaryWriter writer, byte[] value)
        {
            // The prefix counts bytes, matching ReadValueBytes(BinaryReader).
            uint v = (uint)HostToNetworkOrder(value.Length);
            writer.Write(v);
            writer.Write(value);
        }

        /// <summary>
        /// Nested copy of the union so the writer does not depend on the reader's type; both have
        /// the same layout.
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
}
