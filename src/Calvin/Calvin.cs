/*
 * Reads and writes big-endian Calvin values inside byte arrays, and maps Calvin type tags to MIME
 * strings, CLR types and byte widths. On little-endian hosts the numeric getters reverse the
 * target bytes in place, decode them with BitConverter, and then restore them unless told not to.
 * The setters instead encode into a temporary array, reverse that, and copy it in. String values
 * are a four-byte big-endian count followed by Latin-1 bytes or UTF-16BE code units, and they are
 * built on the int accessors. A static constructor fills the MIME table that ToCalvinType reads.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zensaro.Data.Calvin
{
    public static class Calvin
    {
        public const int MAGIC_NUMBER = 0x3b;
        public const byte FILE_FORMAT = 0x1;
        /// <summary>
        /// Latin-1 encodes each char as one byte, so a string's byte count equals its Length.
        /// </summary>
        public static readonly Encoding STRING_ENCODING = Encoding.GetEncoding("iso-8859-1"); /* ISO Latin-1 */
        /// <summary>
        /// Each char takes two bytes here, most significant first, which is why the wide-string
        /// readers double the stored count.
        /// </summary>
        public static readonly Encoding WSTRING_ENCODING = Encoding.BigEndianUnicode; /* UTF-16BE */

        public static readonly String BYTE_MIME_TYPE = "text/x-calvin-integer-8";
        public static readonly String UBYTE_MIME_TYPE = "text/x-calvin-unsigned-integer-8";
        public static readonly String SHORT_MIME_TYPE = "text/x-calvin-integer-16";
        public static readonly String USHORT_MIME_TYPE = "text/x-calvin-unsigned-integer-16";
        public static readonly String INT_MIME_TYPE = "text/x-calvin-integer-32";
        public static readonly String UINT_MIME_TYPE = "text/x-calvin-unsigned-integer-32";
        public static readonly String FLOAT_MIME_TYPE = "text/x-calvin-float";
        public static readonly String STRING_MIME_TYPE = "text/ascii";
        public static readonly String WSTRING_MIME_TYPE = "text/plain";

        #region "Primative Type Array Extension Methods"

        /* Amusingly, rank polymorphism isn't built in to C#, but it is on the CLR, so we might use F# for this */

        public static sbyte GetCalvinByte(this byte[] bytes)
        {
            return GetCalvinByte(bytes, 0);
        }

        public static sbyte GetCalvinByte(this byte[] bytes, int index)
        {
            // A single byte has no byte order, so this only reinterprets the bit pattern: 0xFF
            // reads as -1.
            return (sbyte)bytes[index];
        }

        public static byte GetCalvinUByte(this byte[] bytes)
        {
            return GetCalvinUByte(bytes, 0);
        }

        public static byte GetCalvinUByte(this byte[] bytes, int index)
        {
            return bytes[index];
        }

        public static short GetCalvinShort(this byte[] bytes)
        {
            return GetCalvinShort(bytes, 0);
        }

        public static short GetCalvinShort(this byte[] bytes, int index)
        {
            // Defaults to restoring the array after reading, so reading the same offset again
            // gives the same value.
            return GetCalvinShort(bytes, index, true);
        }

        /// <summary>
        /// Needs index+2 &lt;= bytes.Length. Example on a little-endian host: {0x01, 0x02} at index
        /// 0 is reversed to {0x02, 0x01}, ToInt16 reads that as 0x0102 = 258, and the finally block
        /// reverses it back. On a big-endian host the bytes are read as they stand.
        /// </summary>
        public static short GetCalvinShort(this byte[] bytes, int index, bool maintainInput)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse(index, 2);
            }

            try
            {
                return BitConverter.ToInt16(bytes, index);
            }
            finally
            {
                // The restore sits in finally, so it also runs when the read throws. With
                // maintainInput false the bytes stay in host order, and a later read of that
                // offset would see them swapped.
                if (maintainInput && BitConverter.IsLittleEndian)
                {
                    bytes.Reverse(index, 2);
                }
            }
        }

        public static ushort GetCalvinUShort(this byte[] bytes)
        {
            return GetCalvinUShort(bytes, 0);
        }

        public static ushort GetCalvinUShort(this byte[] bytes, int index)
        {
            return GetCalvinUShort(bytes, index, true);
        }

        /// <summary>
        /// Same steps as GetCalvinShort, but the result is unsigned: {0xFF, 0xFE} reads as 65534
        /// rather than a negative number.
        /// </summary>
        public static ushort GetCalvinUShort(this byte[] bytes, int index, bool maintainInput)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse(index, 2);
            }

            try
            {
                return BitConverter.ToUInt16(bytes, index);
            }
            finally
            {
                if (maintainInput && BitConverter.IsLittleEndian)
                {
                    bytes.Reverse(index, 2);
                }
            }
        }

        public static int GetCalvinInt(this byte[] bytes)
        {
            return GetCalvinInt(bytes, 0);
        }

        public static int GetCalvinInt(this byte[] bytes, int index)
        {
            return GetCalvinInt(bytes, index, true);
        }

        /// <summary>
        /// Four bytes are reversed. Example: {0x00, 0x00, 0x01, 0x00} reads as 256 on either host
        /// order.
        /// </summary>
        public static int GetCalvinInt(this byte[] bytes, int index, bool maintainInput)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse(index, 4);
            }

            try
            {
                return BitConverter.ToInt32(bytes, index);
            }
            finally
            {
                if (maintainInput && BitConverter.IsLittleEndian)
                {
                    bytes.Reverse(index, 4);
                }
            }
        }

        public static uint GetCalvinUInt(this byte[] bytes)
        {
            return GetCalvinUInt(bytes, 0);
        }

        public static uint GetCalvinUInt(this byte[] bytes, int index)
        {
            return GetCalvinUInt(bytes, index, true);
        }

        /// <summary>
        /// Same four-byte swap as GetCalvinInt. A leading byte of 0x80 or more gives a value above
        /// int.MaxValue instead of a negative one.
        /// </summary>
        public static uint GetCalvinUInt(this byte[] bytes, int index, bool maintainInput)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse(index, 4);
            }

            try
            {
                return BitConverter.ToUInt32(bytes, index);
            }
            finally
            {
                if (maintainInput && BitConverter.IsLittleEndian)
                {
                    bytes.Reverse(index, 4);
                }
            }
        }

        public static float GetCalvinFloat(this byte[] bytes)
        {
            return GetCalvinFloat(bytes, 0);
        }

        public static float GetCalvinFloat(this byte[] bytes, int index)
        {
            return GetCalvinFloat(bytes, index, true);
        }

        /// <summary>
        /// Uses the same four-byte swap, so the stored IEEE 754 single-precision bit pattern is
        /// kept most significant byte first.
        /// </summary>
        public static float GetCalvinFloat(this byte[] bytes, int index, bool maintainInput)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes.Reverse(index, 4);
            }

            try
            {
                return BitConverter.ToSingle(bytes, index);
            }
            finally
            {
                if (maintainInput && BitConverter.IsLittleEndian)
                {
                    bytes.Reverse(index, 4);
                }
            }
        }

        #endregion

        #region "String Byte Array Extension Methods"

        public static string GetCalvinString(this byte[] bytes)
        {
            return GetCalvinString(bytes, 0);
        }

        public static string GetCalvinString(this byte[] bytes, int index)
        {
            // The prefix is read with the default restoring overload, so the array is unchanged.
            // Example: 00 00 00 03 followed by three bytes gives length 3, and the contents are
            // read from index+4 through index+6.
            int length = bytes.GetCalvinInt(index);
            // A negative count can only come from a prefix whose top bit is set. It is rejected
            // before any bytes are decoded.
            if (length < 0)
            {
                throw new ArgumentException("Invalid string size: " + length);
            }
            return bytes.GetCalvinStringContents(index + 4, length);
        }

        public static string GetCalvinStringContents(this byte[] bytes)
        {
            // Treats the whole array as text, with no length prefix.
            return bytes.GetCalvinStringContents(0, bytes.Length);
        }

        public static string GetCalvinStringContents(this byte[] bytes, int index, int count)
        {
            // FromCString cuts at the first null, so the returned string may be shorter than count.
            return STRING_ENCODING.GetString(bytes, index, count).FromCString();
        }

        public static string GetCalvinWString(this byte[] bytes)
        {
            return GetCalvinWString(bytes, 0);
        }

        public static string GetCalvinWString(this byte[] bytes, int index)
        {
            int length = bytes.GetCalvinInt(index);
            if (length < 0)
            {
                throw new ArgumentException("Invalid string size: " + length);
            }
            // For wide strings the prefix counts UTF-16 code units, so the byte count is doubled:
            // a prefix of 3 reads six bytes starting at index+4.
            return bytes.GetCalvinWStringContents(index + 4, length * 2);
        }

        public static string GetCalvinWStringContents(this byte[] bytes)
        {
            return bytes.GetCalvinWStringContents(0, bytes.Length);
        }

        public static string GetCalvinWStringContents(this byte[] bytes, int index, int count)
        {
            return WSTRING_ENCODING.GetString(bytes, index, count).FromCString();
        }

        #endregion

        #region "Primitive Type Setter Array Extension Methods"

        /* Amusingly, rank polymorphism isn't built in to C#, but it is on the CLR, so we might use F# for this */

        public static void SetCalvinByte(this byte[] bytes, sbyte value)
        {
            SetCalvinByte(bytes, 0, value);
        }

        public static void SetCalvinByte(this byte[] bytes, int index, sbyte value)
        {
            // The cast keeps the bit pattern, so -1 is stored as 0xFF.
            bytes[index] = (byte) value;
        }

        public static void SetCalvinUByte(this byte[] bytes, byte value)
        {
            SetCalvinUByte(bytes, 0, value);
        }

        public static void SetCalvinUByte(this byte[] bytes, int index, byte value)
        {
            bytes[index] = value;
        }

        public static void SetCalvinShort(this byte[] bytes, short value)
        {
            SetCalvinShort(bytes, 0, value);
        }

        public static void SetCalvinShort(this byte[] bytes, int index, short value)
        {
            // BitConverter.GetBytes gives host order, so on little-endian hosts the temporary
            // array is reversed to big-endian before the copy. The target array itself is never
            // reordered.
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            // Copies exactly two bytes. The array needs index+2 <= Length, or Array.Copy throws.
            Array.Copy(valueBytes, 0, bytes, index, valueBytes.Length);
        }

        public static void SetCalvinUShort(this byte[] bytes, ushort value)
        {
            SetCalvinUShort(bytes, 0, value);
        }

        public static void SetCalvinUShort(this byte[] bytes, int index, ushort value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            Array.Copy(valueBytes, 0, bytes, index, valueBytes.Length);
        }

        public static void SetCalvinInt(this byte[] bytes, int value)
        {
            SetCalvinInt(bytes, 0, value);
        }

        public static void SetCalvinInt(this byte[] bytes, int index, int value)
        {
            // Example: value 1 on a little-endian host gives {1,0,0,0}, which is reversed to
            // {0,0,0,1} and written to index through index+3.
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            Array.Copy(valueBytes, 0, bytes, index, valueBytes.Length);
        }

        public static void SetCalvinUInt(this byte[] bytes, uint value)
        {
            SetCalvinUInt(bytes, 0, value);
        }

        public static void SetCalvinUInt(this byte[] bytes, int index, uint value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            Array.Copy(valueBytes, 0, bytes, index, valueBytes.Length);
        }

        public static void SetCalvinFloat(this byte[] bytes, float value)
        {
            SetCalvinFloat(bytes, 0, value);
        }

        public static void SetCalvinFloat(this byte[] bytes, int index, float value)
        {
            // The float's four IEEE 754 bytes go through the same host-to-big-endian reversal as
            // SetCalvinInt, so GetCalvinFloat reads them back unchanged.
            byte[] valueBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueBytes);
            }
            Array.Copy(valueBytes, 0, bytes, index, valueBytes.Length);
        }

        #endregion

        #region "String Byte Array Setter Extension Methods"

        public static void SetCalvinString(this byte[] bytes, string value)
        {
            SetCalvinString(bytes, 0, value);
        }

        public static void SetCalvinString(this byte[] bytes, int index, string value)
        {
            // Writes Length as the prefix and then the encoded characters at index+4, the layout
            // GetCalvinString reads. Neither step grows the array, so it must already hold
            // index+4+Length bytes. A null value throws at value.Length before anything is
            // written.
            bytes.SetCalvinInt(index, value.Length);
            bytes.SetCalvinStringContents(index + 4, value);
        }

        public static void SetCalvinStringContents(this byte[] bytes, string value)
        {
            bytes.SetCalvinStringContents(0, value);
        }

        public static void SetCalvinStringContents(this byte[] bytes, int index, string value)
        {
            // Encodes directly into the caller's array, with no prefix and no terminator.
            STRING_ENCODING.GetBytes(value, 0, value.Length, bytes, index);
        }

        public static void SetCalvinWString(this byte[] bytes, string value)
        {
            SetCalvinWString(bytes, 0, value);
        }

        public static void SetCalvinWString(this byte[] bytes, int index, string value)
        {
            // The prefix counts chars while the body takes 2*Length bytes, which matches the
            // doubling in GetCalvinWString. The array needs index+4+2*Length bytes of room.
            bytes.SetCalvinInt(index, value.Length);
            bytes.SetCalvinWStringContents(index + 4, value);
        }

        public static void SetCalvinWStringContents(this byte[] bytes, string value)
        {
            bytes.SetCalvinWStringContents(0, value);
        }

        public static void SetCalvinWStringContents(this byte[] bytes, int index, string value)
        {
            WSTRING_ENCODING.GetBytes(value, 0, value.Length, bytes, index);
        }

        #endregion



        #region "CalvinType Extension Methods"
        /// <summary>
        /// Keyed by the MIME strings above. The default string comparer makes lookups exact and
        /// case-sensitive.
        /// </summary>
        private static IDictionary<String, CalvinType> MIME_CALVIN_TYPES;
        /// <summary>
        /// Static field initializers run before this body, so the MIME constants are already set
        /// when they are used as keys.
        /// </summary>
        static Calvin()
        {
            MIME_CALVIN_TYPES = new Dictionary<String, CalvinType>();
            MIME_CALVIN_TYPES[BYTE_MIME_TYPE] = CalvinType.Byte;
            MIME_CALVIN_TYPES[UBYTE_MIME_TYPE] = CalvinType.UByte;
            MIME_CALVIN_TYPES[SHORT_MIME_TYPE] = CalvinType.Short;
            MIME_CALVIN_TYPES[USHORT_MIME_TYPE] = CalvinType.UShort;
            MIME_CALVIN_TYPES[INT_MIME_TYPE] = CalvinType.Int;
            MIME_CALVIN_TYPES[UINT_MIME_TYPE] = CalvinType.UInt;
            MIME_CALVIN_TYPES[FLOAT_MIME_TYPE] = CalvinType.Float;
            MIME_CALVIN_TYPES[STRING_MIME_TYPE] = CalvinType.String;
            MIME_CALVIN_TYPES[WSTRING_MIME_TYPE] = CalvinType.WString;
        }

        /// <summary>
        /// An unknown type becomes an ArgumentException, with the lookup failure as its inner
        /// exception. A null argument is not caught here; the dictionary throws
        /// ArgumentNullException for it.
        /// </summary>
        public static CalvinType ToCalvinType(this String mimeType)
        {
            CalvinType value;
            try
            {
                value = MIME_CALVIN_TYPES[mimeType];
            }
            catch (KeyNotFoundException e)
            {
                throw new ArgumentException("Unrecognized MIME type: " + mimeType, e);
            }

            return value;
        }

        /// <summary>
        /// String and WString both map to System.String, so the CLR type alone can't show which
        /// encoding a value uses. The CalvinType or its MIME string keeps that difference.
        /// </summary>
        public static Type ToType(this CalvinType calvinType)
        {
            switch (calvinType)
            {
                case CalvinType.Byte: return typeof(sbyte);
                case CalvinType.UByte: return typeof(byte);
                case CalvinType.Short: return typeof(short);
                case CalvinType.UShort: return typeof(ushort);
                case CalvinType.Int: return typeof(int);
                case CalvinType.UInt: return typeof(uint);
                case CalvinType.Float: return typeof(float);
                case CalvinType.String: return typeof(String);
                case CalvinType.WString: return typeof(String);
                default: throw new NotImplementedException("Unrecognized Calvin type: " + calvinType);
            }
        }

        /// <summary>
        /// Inverse of ToCalvinType: every string returned here is a key in the table, so converting
        /// there and back yields the same CalvinType.
        /// </summary>
        public static String ToMIMEType(this CalvinType calvinType)
        {
            switch (calvinType)
            {
                case CalvinType.Byte: return BYTE_MIME_TYPE;
                case CalvinType.UByte: return UBYTE_MIME_TYPE;
                case CalvinType.Short: return SHORT_MIME_TYPE;
                case CalvinType.UShort: return USHORT_MIME_TYPE;
                case CalvinType.Int: return INT_MIME_TYPE;
                case CalvinType.UInt: return UINT_MIME_TYPE;
                case CalvinType.Float: return FLOAT_MIME_TYPE;
                case CalvinType.String: return STRING_MIME_TYPE;
                case CalvinType.WString: return WSTRING_MIME_TYPE;
                default: throw new NotImplementedException("Unrecognized Calvin type: " + calvinType);
            }
        }

        /// <summary>
        /// Fixed byte widths that match what the getters and setters read and write. Both string
        /// types return 0 because their width comes from the length prefix.
        /// </summary>
        public static int GetCalvinSize(this CalvinType calvinType)
        {
            switch (calvinType)
            {
                case CalvinType.Byte: return 1;
                case CalvinType.UByte: return 1;
                case CalvinType.Short: return 2;
                case CalvinType.UShort: return 2;
                case CalvinType.Int: return 4;
                case CalvinType.UInt: return 4;
                case CalvinType.Float: return 4;
                case CalvinType.String: return 0;
                case CalvinType.WString: return 0;
                default: throw new NotImplementedException("Unrecognized Calvin type: " + calvinType);
            }
        }
        #endregion

        #region "ColumnInfo Extension Methods"

        /// <summary>
        /// Looks up the array stored under column and casts it to T[]. A missing column throws
        /// KeyNotFoundException, and a stored array not compatible with T[] throws
        /// InvalidCastException.
        /// </summary>
        public static T[] GetColumnValues<T>(this IDictionary<IColumn, Array> columnValuesDictionary, Column<T> column)
        {
            return (T[])columnValuesDictionary[column];
        }

        #endregion
    }
}
