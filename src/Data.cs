using System.IO;

namespace Zensaro.Data
{
    public static class Data
    {
        public static void ReverseEndianness(this byte[] bytes, int valueSize)
        {
            // Reverses each consecutive block of valueSize bytes in place, e.g. valueSize 4 turns
            // 01 02 03 04 into 04 03 02 01.
            for (int i = 0; i < bytes.Length; i += valueSize)
            {
                bytes.Reverse(i, valueSize);
            }
        }

        public static void Reverse<T>(this T[] source, int index, int count)
        {
            // Only the first half is walked, each slot swapping with its mirror; with index 4 and
            // count 5, 4↔8 and 5↔7 swap while 6 stays.
            int middle = index + count / 2;
            for (int i = index; i < middle; i++)
            {
                int mirror = index + (count - (i - index) - 1);
                T swapped = source[i];
                source[i] = source[mirror];
                source[mirror] = swapped;
            }
        }

        public static void ReadAll(this Stream stream, byte[] buffer, int offset, int count)
        {
            // Keeps reading until count bytes have been delivered, advancing offset past each
            // partial read.
            for (int read = stream.Read(buffer, offset, count); read < count; read = stream.Read(buffer, offset, count))
            {
                // A zero-byte read means the stream ended before enough data arrived.
                if (read == 0 && count != 0)
                {
                    throw new EndOfStreamException("End of stream reached with " + count + " remaining bytes requested.");
                }

                offset += read;
                count -= read;
            }
        }

        public static string FromCString(this string str)
        {
            // Drops everything from the first null character on; text without one comes back
            // unchanged.
            int index = str.IndexOf('\0');
            if (index < 0)
            {
                return str;
            }
            else
            {
                return str.Substring(0, index);
            }
        }
    }
}
