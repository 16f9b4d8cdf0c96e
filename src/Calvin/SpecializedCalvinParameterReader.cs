/*
 * Finds one named parameter in a Calvin file header, or reads the file identifier, straight from a
 * stream. The lookup checks the two leading format bytes and skips the fixed file header fields.
 * It then walks the data header's parameter list and, if the name is not there, each parent
 * header, depth first. The last parameter found is kept in a static cache with the stream offset
 * of its record, so repeating the same name seeks straight there and re-reads it. Any mismatch or
 * read failure drops the cache and rescans from offset zero.
 */
using System;
using System.IO;

namespace Zensaro.Data.Calvin
{
    public static class SpecializedCalvinParameterReader
    {
        #region Types
        #region CachedParameter
        /// <summary>
        /// Pairs a found parameter with its name length as stored in the stream and the offset
        /// where its record begins, which is the name-size field that
        /// CompareNextParameterWithCachedParameter reads first.
        /// </summary>
        private class CachedParameter
        {
            public readonly IParameter Parameter;
            public readonly Int64 Position;
            public readonly Int32 NameSize;

            public CachedParameter(IParameter parameter, Int32 nameSize, Int64 position)
            {
                Parameter = parameter;
                NameSize = nameSize;
                Position = position;
            }
        }
        #endregion
        #endregion

        #region Fields
        /// <summary>
        /// Scratch space for every one-byte and four-byte read below; each read overwrites it, so a
        /// value must be decoded before the next read.
        /// </summary>
        private static readonly byte[] _primitiveValueBuffer_Static = new byte[4];
        /// <summary>
        /// Holds only the most recent successful lookup, keyed by name alone and not by stream;
        /// re-reading the record at the cached offset is what checks it against the stream passed
        /// in.
        /// </summary>
        private static CachedParameter _cachedParameter;
        #endregion

        #region Static Methods

        #region FindParameter
        /// <summary>
        /// Returns true with the parameter when found, and false when the stream is not a Calvin
        /// file, the name is absent, or reading fails; read exceptions are caught here and become a
        /// rescan or false.
        /// </summary>
        public static Boolean FindParameter(Stream stream, String parameterName, out IParameter parameter)
        {
            try
            {
                // On a cache miss the cache is cleared before the full scan, so a failed scan
                // leaves nothing stale and the catch below returns false instead of recursing
                // again.
                if (_cachedParameter == null || _cachedParameter.Parameter.Name != parameterName)
                {
                    _cachedParameter = null;

                    // The scan has to start at the two format bytes at offset zero.
                    if (stream.Position != 0)
                    {
                        stream.Position = 0;
                    }

                    CachedParameter cachedParameter;

                    if (FindParameter_NonCached(stream, parameterName, out cachedParameter))
                    {
                        _cachedParameter = cachedParameter;

                        parameter = _cachedParameter.Parameter;

                        return true;
                    }
                    else
                    {
                        parameter = null;

                        return false;
                    }
                }
                else
                {
                    // Seeks to the start of the cached record. Name size, name and type must match
                    // the cache, but the value is decoded afresh, so a changed value at the same
                    // spot is returned.
                    stream.Seek(_cachedParameter.Position, SeekOrigin.Begin);

                    if (CompareNextParameterWithCachedParameter(stream, out parameter, _cachedParameter))
                    {
                        return true;
                    }
                    else
                    {
                        // With the cache cleared, the recursive call takes the full-scan branch,
                        // so this recursion goes only one level deep.
                        _cachedParameter = null;

                        // Redo from the beginning
                        return FindParameter(stream, parameterName, out parameter);
                    }
                }
            }
            catch (Exception)
            {
                // A failure on the cached path, such as a malformed record at the cached offset,
                // gets one rescan with the cache cleared; a failure during a full scan, where the
                // cache is already null, just returns false.
                if (_cachedParameter != null)
                {
                    _cachedParameter = null;

                    // The cached position does not fit this stream: redo from the beginning
                    return FindParameter(stream, parameterName, out parameter);
                }
                parameter = null;

                return false;
            }
        }
        #endregion

        #region GetFileIdentifier
        /// <summary>
        /// Returns the second string of the data header, which follows the two format bytes and two
        /// four-byte header fields; a format mismatch or any exception yields false and null.
        /// </summary>
        public static Boolean GetFileIdentifier(Stream stream, out String fileIdentifier)
        {
            try
            {
                if (stream.Position != 0)
                {
                    stream.Position = 0;
                }

                // The || short-circuits, so the format byte is read only when the magic number
                // matched.
                if (ReadUByte_Static(stream) != Calvin.MAGIC_NUMBER
                    || ReadUByte_Static(stream) != Calvin.FILE_FORMAT)
                {
                    fileIdentifier = null;

                    return false;
                }

                ReadInt_Static(stream); // data group count
                ReadUInt_Static(stream); // first data group offset

                ReadString_Static(stream); // data type identifier
                fileIdentifier = ReadString_Static(stream);

                return true;
            }
            catch (Exception)
            {
                fileIdentifier = null;

                return false;
            }
        }
        #endregion

        #region Basic Readers
        #region ReadUByte_Static
        static Byte ReadUByte_Static(Stream stream)
        {
            Data.ReadAll(stream, _primitiveValueBuffer_Static, 0, 1);

            return Calvin.GetCalvinUByte(_primitiveValueBuffer_Static);
        }
        #endregion
        #region ReadInt_Static
        static Int32 ReadInt_Static(Stream stream)
        {
            Data.ReadAll(stream, _primitiveValueBuffer_Static, 0, 4);

            return Calvin.GetCalvinInt(_primitiveValueBuffer_Static, 0, false);
        }
        #endregion
        #region ReadUInt_Static
        static UInt32 ReadUInt_Static(Stream stream)
        {
            Data.ReadAll(stream, _primitiveValueBuffer_Static, 0, 4);

            return Calvin.GetCalvinUInt(_primitiveValueBuffer_Static, 0, false);
        }
        #endregion
        #region ReadString_Static
        static String ReadString_Static(Stream stream)
        {
            // The prefix gives the byte count of the string body; a negative count is rejected
            // before any allocation.
            Int32 nameSize = ReadInt_Static(stream);

            if (nameSize < 0)
            {
                throw new InvalidDataException("Invalid string size: " + nameSize);
            }

            Byte[] nameBytes = new Byte[nameSize];

            Data.ReadAll(stream, nameBytes, 0, nameBytes.Length);

            return Calvin.GetCalvinStringContents(nameBytes);
        }
        #endregion
        #region ReadWString_Static
        static String ReadWString_Static(Stream stream)
        {
            Int32 nameSize = ReadInt_Static(stream);

            if (nameSize < 0)
            {
                throw new InvalidDataException("Invalid string size: " + nameSize);
            }
            else if (Int32.MaxValue / 2 < nameSize)
            {
                throw new InvalidDataException("Calvin WSTRING size " + nameSize + " not supported.");
            }

            // Each unit is two bytes, so a size of 5 reads 10 bytes; the bound above caps nameSize
            // at Int32.MaxValue / 2, which is 1073741823, so doubling cannot overflow.
            Byte[] nameBytes = new Byte[nameSize * 2];

            Data.ReadAll(stream, nameBytes, 0, nameBytes.Length);

            return Calvin.GetCalvinWStringContents(nameBytes);
        }
        #endregion
        #endregion

        #region CompareNextParameterWithCachedParameter
        /// <summary>
        /// Re-reads the record at the cached offset. It returns true with a new parameter only when
        /// name size, name and type all match the cache. A mismatch returns false and malformed
        /// data throws; FindParameter rescans in both cases.
        /// </summary>
        static Boolean CompareNextParameterWithCachedParameter(
            Stream stream,
            out IParameter parameter,
            CachedParameter cachedParameter)
        {
            Int32 nameSize = ReadInt_Static(stream);

            // Comparing before allocating makes a range check unnecessary here: a size equal to
            // the cached one already passed the bounds checks in ReadParameter_Static when the
            // record was first read.
            if (nameSize != cachedParameter.NameSize)
            {
                parameter = null;

                return false;
            }

            Byte[] nameBytes = new Byte[nameSize * 2];

            Data.ReadAll(stream, nameBytes, 0, nameBytes.Length);

            String name = Calvin.GetCalvinWStringContents(nameBytes);

            if (name != cachedParameter.Parameter.Name)
            {
                parameter = null;

                return false;
            }

            // The record stores the value between the name and the type string, so the value bytes
            // are read before the type is known.
            Int32 valueSize = ReadInt_Static(stream);
            Byte[] valueBytes = new Byte[valueSize];

            if (valueSize > 0)
            {
                Data.ReadAll(stream, valueBytes, 0, valueBytes.Length);
            }
            else if (valueSize < 0)
            {
                throw new InvalidDataException("Invalid parameter size: " + valueSize);
            }

            String typeString = ReadWString_Static(stream);
            CalvinType type;

            try
            {
                type = Calvin.ToCalvinType(typeString);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }

            if (type != cachedParameter.Parameter.Type)
            {
                parameter = null;

                return false;
            }

            // A value shorter than the type's Calvin size counts as malformed rather than a
            // mismatch, so it throws and the caller rescans.
            if (valueSize < Calvin.GetCalvinSize(type))
            {
                throw new InvalidDataException("Invalid size " + valueSize
                    + " for parameter value type " + typeString + ".");
            }

            // Byte and Short are decoded as 32-bit signed ints, UByte and UShort as unsigned, then
            // narrowed with Convert, which throws OverflowException when the number does not fit,
            // for example 200 for Byte, whose range is -128 to 127.
            switch (type)
            {
                case CalvinType.Byte:
                    parameter = new ByteParameter(name, Convert.ToSByte(Calvin.GetCalvinInt(valueBytes, 0, false)));
                    break;
                case CalvinType.UByte:
                    parameter = new UByteParameter(name, Convert.ToByte(Calvin.GetCalvinUInt(valueBytes, 0, false)));
                    break;
                case CalvinType.Short:
                    parameter = new ShortParameter(name, Convert.ToInt16(Calvin.GetCalvinInt(valueBytes, 0, false)));
                    break;
                case CalvinType.UShort:
                    parameter = new UShortParameter(name, Convert.ToUInt16(Calvin.GetCalvinUInt(valueBytes, 0, false)));
                    break;
                case CalvinType.Int:
                    parameter = new IntParameter(name, Calvin.GetCalvinInt(valueBytes, 0, false));
                    break;
                case CalvinType.UInt:
                    parameter = new UIntParameter(name, Calvin.GetCalvinUInt(valueBytes, 0, false));
                    break;
                case CalvinType.Float:
                    parameter = new FloatParameter(name, Calvin.GetCalvinFloat(valueBytes, 0, false));
                    break;
                case CalvinType.String:
                    parameter = new StringParameter(name, type, Calvin.GetCalvinStringContents(valueBytes), valueSize);
                    break;
                case CalvinType.WString:
                    parameter = new StringParameter(name, type, Calvin.GetCalvinWStringContents(valueBytes), valueSize);
                    break;
                default:
                    throw new NotImplementedException("Unrecognized Calvin type: " + type);
            }

            return true;
        }
        #endregion

        #region ReadParameter_Static
        static CachedParameter ReadParameter_Static(Stream stream)
        {
            // The offset is taken before the name-size field, so a later seek lands exactly where
            // CompareNextParameterWithCachedParameter starts reading.
            Int64 position = stream.Position;
            // The name is read inline rather than through ReadWString_Static because its raw size
            // goes into the cache; the bounds below match that method's checks.
            Int32 nameSize = ReadInt_Static(stream);

            if (nameSize < 0)
            {
                throw new InvalidDataException("Invalid string size: " + nameSize);
            }
            else if (Int32.MaxValue / 2 < nameSize)
            {
                throw new InvalidDataException("Calvin WSTRING size " + nameSize + " not supported.");
            }

            Byte[] nameBytes = new Byte[nameSize * 2];

            Data.ReadAll(stream, nameBytes, 0, nameBytes.Length);

            String name = Calvin.GetCalvinWStringContents(nameBytes);

            Int32 valueSize = ReadInt_Static(stream);
            Byte[] valueBytes = new Byte[valueSize];

            // A zero-length value skips the read and leaves an empty array, which the size check
            // below then rejects for any type whose Calvin size is above zero.
            if (valueSize > 0)
            {
                Data.ReadAll(stream, valueBytes, 0, valueBytes.Length);
            }
            else if (valueSize < 0)
            {
                throw new InvalidDataException("Invalid parameter size: " + valueSize);
            }

            String typeString = ReadWString_Static(stream);
            CalvinType type;

            try
            {
                type = Calvin.ToCalvinType(typeString);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }

            if (valueSize < Calvin.GetCalvinSize(type))
            {
                throw new InvalidDataException("Invalid size " + valueSize
                    + " for parameter value type " + typeString + ".");
            }

            // This must build parameters exactly as CompareNextParameterWithCachedParameter does,
            // or a cached lookup and a full scan would return different parameters for the same
            // record.
            switch (type)
            {
                case CalvinType.Byte:
                    return new CachedParameter(
                        new ByteParameter(name, Convert.ToSByte(Calvin.GetCalvinInt(valueBytes, 0, false))),
                        nameSize, position);
                case CalvinType.UByte:
                    return new CachedParameter(
                        new UByteParameter(name, Convert.ToByte(Calvin.GetCalvinUInt(valueBytes, 0, false))),
                        nameSize, position);
                case CalvinType.Short:
                    return new CachedParameter(
                        new ShortParameter(name, Convert.ToInt16(Calvin.GetCalvinInt(valueBytes, 0, false))),
                        nameSize, position);
                case CalvinType.UShort:
                    return new CachedParameter(
                        new UShortParameter(name, Convert.ToUInt16(Calvin.GetCalvinUInt(valueBytes, 0, false))),
                        nameSize, position);
                case CalvinType.Int:
                    return new CachedParameter(
                        new IntParameter(name, Calvin.GetCalvinInt(valueBytes, 0, false))
                        , nameSize, position);
                case CalvinType.UInt:
                    return new CachedParameter(
                        new UIntParameter(name, Calvin.GetCalvinUInt(valueBytes, 0, false)),
                        nameSize, position);
                case CalvinType.Float:
                    return new CachedParameter(
                        new FloatParameter(name, Calvin.GetCalvinFloat(valueBytes, 0, false)),
                        nameSize, position);
                case CalvinType.String:
                    return new CachedParameter(
                        new StringParameter(name, type, Calvin.GetCalvinStringContents(valueBytes), valueSize),
                        nameSize, position);
                case CalvinType.WString:
                    return new CachedParameter(
                        new StringParameter(name, type, Calvin.GetCalvinWStringContents(valueBytes), valueSize),
                        nameSize, position);
                default:
                    throw new NotImplementedException("Unrecognized Calvin type: " + type);
            }
        }
        #endregion

        #region FindParameter_NonCached
        /// <summary>
        /// Expects the stream at offset zero. A wrong format byte returns false rather than
        /// throwing; otherwise the two fixed header fields are skipped to reach the data header.
        /// </summary>
        static Boolean FindParameter_NonCached(Stream stream, String parameterName, out CachedParameter parameter)
        {
            if (ReadUByte_Static(stream) != Calvin.MAGIC_NUMBER
                || ReadUByte_Static(stream) != Calvin.FILE_FORMAT)
            {
                parameter = null;

                return false;
            }

            ReadInt_Static(stream); // data group count
            ReadUInt_Static(stream); // first data group offset

            if (FindInDataHeader(stream, parameterName, out parameter))
            {
                return true;
            }

            parameter = null;

            return false;
        }
        #endregion
        #region FindInDataHeader
        /// <summary>
        /// Searches one data header and returns the first parameter whose name is an exact,
        /// case-sensitive match. Each non-matching record is still read in full, because the parent
        /// headers follow the parameter list in the stream.
        /// </summary>
        static Boolean FindInDataHeader(Stream stream, String parameterName, out CachedParameter parameter)
        {
            ReadString_Static(stream); // Data type identifier.
            ReadString_Static(stream); // File identifier (GUID).
            ReadWString_Static(stream); // Creation date and time.
            ReadWString_Static(stream); // Locale.

            Int32 parameterCount;
            {
                parameterCount = ReadInt_Static(stream);

                // A zero or negative count skips the loop and goes straight to the parent count.
                for (Int32 i = 0; i < parameterCount; i++)
                {
                    parameter = ReadParameter_Static(stream);

                    if (parameter.Parameter.Name == parameterName)
                    {
                        return true;
                    }
                }
            }
            // Without a match here, each parent header is searched recursively in stream order, so
            // the search is depth first and stops at the first match anywhere.
            Int32 parentCount = ReadInt_Static(stream);

            for (Int32 j = 0; j < parentCount; j++)
            {
                if (FindInDataHeader(stream, parameterName, out parameter))
                {
                    return true;
                }
            }

            parameter = null;

            return false;
        }
        #endregion

        #endregion
    }
}
