using System;
using System.Text;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Static utility class for converting C# <c>string</c>s to and from Calvin strings
    /// (which are actually byte arrays).
    /// </summary>
    public class CalvinStringConverter
    {
        /// <summary>
        /// <c>NULL</c> character, i.e. a character that marks the end of a string.
        /// </summary>
        public const char NULL_CHAR = '\0';

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <returns> byte buffer representing C# string. </returns>
        public static byte[] GetBytes(string s)
        {
            // The length prefix counts characters, not bytes, so a string of 3 characters gets a
            // prefix of 3 and 6 bytes of data after it.
            return GetBytes(s, s.Length);
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="length"> number of characters to process from string. </param>
        /// <returns> byte buffer representing C# string. </returns>
        public static byte[] GetBytes(string s, int length)
        {
            // Two bytes per UTF-16 character plus the 4-byte length prefix; for length 5 this
            // allocates 2*5 + 4 = 14 bytes.
            byte[] result = new byte[2 * length + (1 * sizeof(int))];

            // Only the first length characters of s are encoded, so they fit the buffer.
            GetBytes(s, length, result, 0);

            return result;
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="result"> byte array to which the converted data will be written. </param>
        /// <param name="index"> index in byte array to write converted data. </param>
        public static void GetBytes(string s, byte[] result, int index)
        {
            // The caller's buffer must hold 4 + 2 * s.Length bytes from index onward.
            GetBytes(s, s.Length, result, index);
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="length"> number of characters to process from string. </param>
        /// <param name="result"> byte array to which the converted data will be written. </param>
        /// <param name="index"> index in byte array to write converted data. </param>
        public static void GetBytes(string s, int length, byte[] result, int index)
        {
            // The prefix is written before the text and holds the requested length, which may be
            // larger than s.Length when the field is padded.
            LittleToBigEndianConverter.Instance.GetBytes(length, result, index);

            // The text starts 4 bytes after index, just past the big-endian length prefix.
            Encoding.BigEndianUnicode.GetBytes(s, 0, Math.Min(s.Length, length), result, index + 4);
        }

        /// <summary> Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin ASCII-encoded string). </summary>
        /// <param name="s"> string to convert. </param>
        /// <returns> byte buffer representing C# string. </returns>
        public static byte[] GetAsciiBytes(string s)
        {
            // For ASCII the prefix is the number of bytes, which equals the number of characters.
            return GetAsciiBytes(s, s.Length);
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="length"> number of characters to process from string. </param>
        /// <returns> byte buffer representing C# string. </returns>
        public static byte[] GetAsciiBytes(string s, int length)
        {
            // One byte per character plus the 4-byte prefix; for length 5 this allocates 9 bytes.
            byte[] result = new byte[length + (1 * sizeof(int))];

            GetAsciiBytes(s, length, result, 0);

            return result;
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="result"> byte array to which the converted data will be written. </param>
        /// <param name="index"> index in byte array to write converted data. </param>
        public static void GetAsciiBytes(string s, byte[] result, int index)
        {
            // The caller's buffer must hold 4 + s.Length bytes from index onward.
            GetAsciiBytes(s, s.Length, result, index);
        }

        /// <summary>
        /// Converts the given <c>string</c> to a byte buffer which can be written out
        /// to a Calvin file (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="s"> string to convert. </param>
        /// <param name="length"> number of characters to process from string. </param>
        /// <param name="result"> byte array to which the converted data will be written. </param>
        /// <param name="index"> index in byte array to write converted data. </param>
        public static void GetAsciiBytes(string s, int length, byte[] result, int index)
        {
            // The prefix holds the padded length, not s.Length, so a reader takes the whole field
            // and then cuts it at the first null.
            LittleToBigEndianConverter.Instance.GetBytes(length, result, index);

            // Each character becomes one byte, so non-ASCII characters do not keep their original
            // value.
            Encoding.ASCII.GetBytes(s, 0, Math.Min(s.Length, length), result, index + 4);

            // pad with NULL terminator
            if (s.Length < length)
                result[index + 4 + s.Length] = 0;
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to begin at index 0, continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetString(byte[] b)
        {
            // Reads the length prefix at the start of the buffer rather than converting the whole
            // buffer.
            return GetString(b, 0);
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <param name="index"> index in byte array to begin conversion. This index is assumed to
        /// point to the 4 bytes of length preceding the actual string data (the 4 bytes of length
        /// are skipped in the conversion). These 4 bytes are assumed to be in big-endian format
        /// (which is the standard Calvin format) and are only used to determine the
        /// number of characters in the converted string. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetString(byte[] b, int index)
        {
            // The prefix counts UTF-16 characters, so it is doubled to get the byte count.
            int length = BigToLittleEndianConverter.Instance.ToInt32(b, index);
            // Skips the 4-byte prefix. As on the ASCII path, the text is cut at the first null.
            return GetString(b, 4 + index, length * 2);
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <param name="index"> index in byte array to begin conversion. </param>
        /// <param name="count"> number of bytes to process. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetString(byte[] b, int index, int count)
        {
            // The count must be even. With an odd count the last byte cannot form a whole UTF-16
            // unit and is decoded as a replacement character.
            return RemoveNull(Encoding.BigEndianUnicode.GetString(b, index, count));
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to begin at index 0, continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetAsciiString(byte[] b)
        {
            // Reads the length prefix at the start of the buffer rather than converting the whole
            // buffer.
            return GetAsciiString(b, 0);
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <param name="index"> index in byte array to begin conversion. This index is assumed to
        /// point to the 4 bytes of length preceding the actual string data (the 4 bytes of length
        /// are skipped in the conversion). These 4 bytes are assumed to be in big-endian format
        /// (which is the standard Calvin format) and are only used to determine the
        /// number of characters in the converted string. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetAsciiString(byte[] b, int index)
        {
            // For ASCII the prefix is already a byte count, so it is used as read.
            int length = BigToLittleEndianConverter.Instance.ToInt32(b, index);

            // Skips the 4-byte prefix before decoding.
            return GetAsciiString(b, 4 + index, length);
        }

        /// <summary>
        /// Converts the given byte buffer to a <c>string</c>. This byte buffer
        /// is assumed to continue to the end of the buffer, and be
        /// null-terminated (i.e. a Calvin ASCII-encoded string).
        /// </summary>
        /// <param name="b"> byte array to convert to a string. </param>
        /// <param name="index"> index in byte array to begin conversion. </param>
        /// <param name="count"> number of bytes to process. </param>
        /// <returns> C# string representing byte array. </returns>
        public static string GetAsciiString(byte[] b, int index, int count)
        {
            // The field may be padded with nulls past the text; only the part before the first
            // null is returned.
            return RemoveNull(Encoding.ASCII.GetString(b, index, count));
        }

        /// <summary>
        /// Removes everything in a given <paramref name="s">string</paramref>
        /// after and including the null character. This method is used
        /// to get rid of the terminating null character in C# strings.
        /// </summary>
        /// <param name="s"> <c>string</c> for which to remove the null character. </param>
        /// <returns> new <c>string</c> with null character removed. </returns>
        public static string RemoveNull(string s)
        {
            // Cuts at the first null even if real characters follow it; for "ab\0cd" the result is
            // "ab".
            int n = s.IndexOf(NULL_CHAR);

            if (n >= 0)
                return s.Remove(n);
            else
                return s;
        }
    }
}
