using System;
using System.Collections.Generic;
using System.IO;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Processes data using the Calvin data file format.
    /// </summary>
    /// <remarks>
    /// This class is not thread safe.  It also maintains a global buffer pool whose access is thread safe.
    /// 
    /// This class allows creating, reading, and updating objects based on a stream, allowing for the
    /// possibility of reading (especially) and writing resident in memory.  However, the class also
    /// assumes that the stream will support setting the position.
    /// 
    /// Once multiple cursors have been created, changes can be made to the file.  Such changes should be
    /// committed (cursor) and flushed (<see cref="CalvinProcessor"/> class) before <em>all</em> cursors are
    /// closed.  Flushing a closed cursor can result in an error.  Flushes can also occur automatically after
    /// a cursor is closed.  Thus care should be taken to commit and flush cursors of interest before closing
    /// it and allowing an automatic flush to occur.
    /// </remarks>
    public class CalvinProcessor
    {
        /// <summary>
        /// Backing field for <see cref="BufferPoolMaxBuffers"/>.
        /// </summary>
        private static int bufferPoolMaxBuffers = 8;

        /// <summary>
        /// Maintains a buffer pool for all instances of this class.
        /// </summary>
        /// <remarks>
        /// This field and its associated properties and methods are static because users of this class do not
        /// typically read and write from multiple streams in such a way to benefit from streams sharing a buffer
        /// pool.
        /// 
        /// The buffer pool is turned off by default.  Use a call to
        /// <code>
        /// CalvinProcessor.IsBufferPooled = (numberOfStreams &gt; 1);
        /// </code>
        /// This hint can be optimized in typical usage, improving performance.
        /// </remarks>
        private static readonly IList<byte[]> bufferPool = new List<byte[]>(bufferPoolMaxBuffers);

        /// <summary>
        /// The maximum number of buffers to be pooled.
        /// Buffers beyond this limit are garbage collected.
        /// </summary>
        public static int BufferPoolMaxBuffers
        {
            get
            {
                // The pool list is the lock for all static pool state, including this limit and
                // the pooling flag.
                lock (bufferPool)
                {
                    return bufferPoolMaxBuffers;
                }
            }
            set
            {
                lock (bufferPool)
                {
                    bufferPoolMaxBuffers = value;

                    // Lowering the limit drops buffers from the end of the list until the count
                    // fits. Example: with 5 pooled buffers, a new limit of 3 drops the last two.
                    while (bufferPool.Count > bufferPoolMaxBuffers)
                    {
                        bufferPool.RemoveAt(bufferPool.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// A flag to determine whether buffers should be pooled or not.
        /// </summary>
        private static bool bufferPooled = false;

        /// <summary>
        /// When set to true, methods for retrieving a buffer will pool the buffers.
        /// </summary>
        /// <remarks>
        /// Returned buffers may not like represent contiguous memory ("free" storage).
        /// 
        /// Setting it to false will garbage collect all the saved buffers.
        /// </remarks>
        public static bool IsBufferPooled
        {
            get
            {
                lock (bufferPool)
                {
                    return bufferPooled;
                }
            }
            set
            {
                lock (bufferPool)
                {
                    if (bufferPooled != value)
                    {
                        bufferPooled = value;
                        if (!bufferPooled)
                        {
                            // Turning pooling off drops every pooled buffer. Since nothing is
                            // added while it is off, turning it on starts from an empty pool.
                            ClearBufferPool();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forcibly clears the buffer pool.
        /// </summary>
        /// <remarks>
        /// The next set of buffers will be new.  This method should be called after large amounts of memory are
        /// released (for example, closing all streams and cursors for this class).  The caller should also
        /// perform a garbage collection after clearing the buffer pool.
        /// </remarks>
        public static void ClearBufferPool()
        {
            lock (bufferPool)
            {
                bufferPool.Clear();
            }
        }

        public static void CleanBufferPool(int minSize)
        {
            lock (bufferPool)
            {
                // Removes every pooled buffer of at least minSize. Walking backwards keeps
                // RemoveAt from shifting entries not yet visited.
                for (int c = bufferPool.Count - 1; c >= 0; c--)
                {
                    if (bufferPool[c].Length >= minSize)
                    {
                        bufferPool.RemoveAt(c);
                    }
                }
            }
        }

        public static void ReleasePooledBuffer(int size)
        {
            lock (bufferPool)
            {
                // Removes at most one buffer: the last one whose length is exactly size.
                for (int c = bufferPool.Count - 1; c >= 0; c--)
                {
                    if (bufferPool[c].Length == size)
                    {
                        bufferPool.RemoveAt(c);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a buffer of at least a specified length from the pool.
        /// </summary>
        /// <param name="minLength">The minimum length desired for the buffer.</param>
        /// <returns>
        /// A buffer of at least <c>minLength</c> that will be pooled upon return
        /// if <c>IsBufferPooled == true</c>.
        /// </returns>
        public static byte[] GetBuffer(int minLength)
        {
            lock (bufferPool)
            {
                // IsBufferPooled locks bufferPool again. Monitor locks are re-entrant on the same
                // thread, so this does not block.
                if (IsBufferPooled)
                {
                    for (int c = bufferPool.Count - 1; c >= 0; c--)
                    {
                        byte[] buffer = bufferPool[c];

                        // Takes the last pooled buffer that is long enough, so the result can be
                        // longer than minLength.
                        if (buffer.Length >= minLength)
                        {
                            bufferPool.RemoveAt(c);
                            return buffer;
                        }
                    }

                    // When nothing fits, one pooled buffer is dropped, shrinking the pool by one.
                    // The buffer allocated below can take the freed slot when it is returned.
                    if (bufferPool.Count > 0)
                    {
                        bufferPool.RemoveAt(bufferPool.Count - 1);
                    }
                }
                // Without pooling, or when nothing fits, a buffer of exactly minLength is
                // allocated.
                return new byte[minLength];
            }
        }

        /// <summary>
        /// Returns a buffer to the buffer pool (if there is room and has pooling enabled).
        /// </summary>
        /// <param name="buffer">The buffer to return to the pool.</param>
        public static void ReturnBuffer(byte[] buffer)
        {
            lock (bufferPool)
            {
                // With pooling off, the buffer is simply left to the garbage collector.
                if (IsBufferPooled)
                {
                    if (bufferPool.Count < BufferPoolMaxBuffers)
                    {
                        bufferPool.Add(buffer);
                    }
                    else
                    {
                        // When the pool is full, the returned buffer replaces the last pooled
                        // buffer shorter than it; if none is shorter, it is dropped. Example: in a
                        // full pool holding lengths 64 and 128, returning 100 replaces the 64.
                        for (int c = bufferPool.Count - 1; c >= 0; c--)
                        {
                            if (bufferPool[c].Length < buffer.Length)
                            {
                                bufferPool[c] = buffer;
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a file for Calvin processing, reading the header and data groups.
        /// </summary>
        /// <param name="stream">The stream to open for processing.</param>
        /// <param name="calvinData">The Calvin data read from the stream.</param>
        /// <returns>A processor that will allow modifications to the file.</returns>
        public static CalvinProcessor OpenCalvinData(Stream stream, out CalvinData calvinData)
        {
            // Reading starts at the stream's current position, which must hold the magic number;
            // unlike GetCalvinData, nothing rewinds here.
            CalvinProcessor processor = new CalvinProcessor(stream);
            // readDataHeader defaults to true
            calvinData = processor.ReadCalvinData();
            return processor;
        }
        
        // READ A CALVIN FILE WITH NO DATA HEADER
        public static CalvinProcessor OpenCalvinData_NoHeader(Stream stream, out CalvinData calvinData)
        {
            CalvinProcessor processor = new CalvinProcessor(stream);
            // The processor's own list is filled so that later cursor lookups find the groups. No
            // data header is read, and the returned data carries the shared "null" header.
            calvinData = processor.ReadCalvinData(processor.DataGroupInfos, false);
            return processor;
        }

        /// <summary>
        /// Creates new Calvin data on a stream, writing the file header and the data header.
        /// </summary>
        /// <param name="stream">
        /// Typically a file stream (System.IO.FileStream), where the Calvin formatted
        /// data will be written.
        /// </param>
        /// <param name="dataHeader">
        /// A type of header (usually QuantifictionAnalysisData (QuantifictionAnalysisData extends DataHeader).
        /// </param>
        /// <returns>
        /// A Calvin processor.
        /// </returns>
        public static CalvinProcessor CreateCalvinData(Stream stream, DataHeader dataHeader)
        {
            CalvinProcessor processor = new CalvinProcessor(stream);

            // Write the magic number and format version
            processor.WriteUByte(Calvin.MAGIC_NUMBER);
            processor.WriteUByte(Calvin.FILE_FORMAT);

            // Write data group count of 0.
            processor.WriteInt(0);
            // First data group position isn't known yet.
            long firstDataGroupPosition = stream.Position;
            // A placeholder: the real offset is the end of the data header, known only after the
            // header is written.
            processor.WriteUInt(0);
            processor.WriteDataHeader(dataHeader);
            long nextDataGroupPosition = stream.Position;

            // Return to write the first data group offset.
            stream.Position = firstDataGroupPosition;
            // File offsets are stored as 32-bit unsigned values, so a data header ending past
            // uint.MaxValue cannot be addressed.
            if (nextDataGroupPosition > uint.MaxValue)
            {
                throw new InvalidDataException("First data group has unsupported offset of " +
                  nextDataGroupPosition + "; largest offset supported is " + uint.MaxValue + ".");
            }
            // Example: a data header ending at byte 180 makes 180 the first data group offset.
            processor.WriteUInt((uint)nextDataGroupPosition);

            // Back to the original place
            stream.Position = nextDataGroupPosition;
            return processor;
        }

        /// <summary>
        /// The single appendable cursor that is currently open, if any.
        /// </summary>
        private IDataSetCursor appendableCursor;

        /// <summary>
        /// DataSetCursor and DataSetInfo move this stream's Position too, so no method can assume
        /// the position is where it last left it. UpdateInfos and the RowCount setter restore it;
        /// cursors do not.
        /// </summary>
        protected readonly Stream stream;

        protected readonly byte[] primitiveValueBuffer;

        /// <summary>
        /// Index of data group info (name, position in file)
        /// </summary>
        /// <remarks>
        /// Maintained so that cursors can update the header portion of the file.
        /// </remarks>
        private readonly IList<DataGroupInfo> DataGroupInfos = new List<DataGroupInfo>();

        // Null header
        private static DataHeader _NULL_HEADER = new DataHeader("null");

        /// <summary>
        /// Initializes the Calvin data processor.
        /// </summary>
        /// <param name="stream">The stream that will be processed as Calvin data.</param>
        public CalvinProcessor(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("Stream cannot be null.");
            }

            this.stream = stream;

            // Scratch space for every primitive read and write; 4 bytes covers the widest
            // primitive (Int, UInt, Float). Sharing it is one reason an instance is not thread
            // safe.
            primitiveValueBuffer = new byte[4];
        } // CalvinProcessor

        /// <summary>
        /// Reads a <em>SIGNED</em> Calvin <c>Byte</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>sbyte</c> value.</returns>
        protected sbyte ReadByte()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 1);
            return Calvin.GetCalvinByte(primitiveValueBuffer);
        }

        /// <summary>
        /// Reads an <em>UNSIGNED</em> Calvin <c>Byte</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>byte</c> value.</returns>
        protected byte ReadUByte()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 1);
            return Calvin.GetCalvinUByte(primitiveValueBuffer);
        }

        /// <summary>
        /// Reads a <em>SIGNED</em> Calvin <c>Short</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>short</c> value.</returns>
        protected short ReadShort()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 2);
            return Calvin.GetCalvinShort(primitiveValueBuffer, 0);
        }

        /// <summary>
        /// Reads an <em>UNSIGNED</em> Calvin <c>Short</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>ushort</c> value.</returns>
        protected ushort ReadUShort()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 2);
            return Calvin.GetCalvinUShort(primitiveValueBuffer, 0);
        }

        /// <summary>
        /// Reads a <em>SIGNED</em> Calvin <c>Int</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>int</c> value.</returns>
        protected int ReadInt()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 4);
            return Calvin.GetCalvinInt(primitiveValueBuffer, 0);
        }

        /// <summary>
        /// Reads an <em>UNSIGNED</em> Calvin <c>Int</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>uint</c> value.</returns>
        protected uint ReadUInt()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 4);
            return Calvin.GetCalvinUInt(primitiveValueBuffer, 0);
        }

        /// <summary>
        /// Reads a Calvin <c>Float</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>float</c> value.</returns>
        protected float ReadFloat()
        {
            Data.ReadAll(stream, primitiveValueBuffer, 0, 4);
            return Calvin.GetCalvinFloat(primitiveValueBuffer, 0);
        }

        /// <summary>
        /// Reads a Calvin <c>String</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>string</c> value.</returns>
        protected string ReadString()
        {
            // The size is a byte count, one byte per character, matching WriteString.
            int size = ReadInt();
            if (size < 0)
            {
                throw new InvalidDataException("Invalid string size: " + size);
            }
            byte[] bytes = new byte[size];
            Data.ReadAll(stream, bytes, 0, bytes.Length);
            return Calvin.GetCalvinStringContents(bytes);
        }

        /// <summary>
        /// Reads a Calvin <c>WString</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>string</c> value.</returns>
        protected string ReadWString()
        {
            int charSize = ReadInt();

            if (charSize < 0)
            {
                throw new InvalidDataException("Invalid string size: " + charSize);
            }
            // 2 bytes per UTF-16 character.
            if (charSize > int.MaxValue / 2)
            {
                throw new InvalidDataException("Calvin WSTRING size " + charSize + " not supported.");
            }
            // charSize counts UTF-16 units, and the check above keeps the doubling from
            // overflowing. Example: 1,073,741,824 characters would double past int.MaxValue and
            // wrap negative.
            byte[] bytes = new byte[charSize * 2];
            Data.ReadAll(stream, bytes, 0, bytes.Length);
            return Calvin.GetCalvinWStringContents(bytes);
        }

        /// <summary>
        /// Reads a Calvin <c>Int</c> element count from the stream, checking that the remaining stream
        /// can hold that many elements of the given minimum size.
        /// </summary>
        /// <param name="description">The kind of element being counted.</param>
        /// <param name="minElementSize">The smallest number of bytes one element occupies.</param>
        /// <returns>The element count.</returns>
        private int ReadCount(string description, int minElementSize)
        {
            int count = ReadInt();
            // The product is computed as long so a huge count cannot wrap. A count is rejected
            // when even the smallest encoding of that many elements would not fit in the rest of
            // the stream. Example: with 20 bytes left and a 12-byte minimum, any count above 1
            // fails. This keeps a corrupt count from sizing a huge list, and it needs a stream
            // with a known Length.
            if (count < 0 || (long)count * minElementSize > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid " + description + " count: " + count);
            }
            return count;
        }

        /// <summary>
        /// Reads a Calvin <c>GUID</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>string</c> value.</returns>
        protected string ReadGUID()
        {
            return ReadString();
        }

        /// <summary>
        /// Reads a Calvin <c>DateTime</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>string</c> value.</returns>
        protected string ReadDateTime()
        {
            return ReadWString();
        }

        /// <summary>
        /// Reads a Calvin <c>Locale</c> from the stream.
        /// </summary>
        /// <returns>A C# <c>string</c> value.</returns>
        protected string ReadLocale()
        {
            return ReadWString();
        }

        /// <summary>
        /// Reads a Calvin <c>Parameter</c> from the stream.
        /// </summary>
        /// <returns>
        /// An object representing the Calvin type.  Numbers for Calvin unsigned types will be 32 bit
        /// unsigned C# types.
        /// </returns>
        protected IParameter ReadParameter()
        {
            string name = ReadWString();
            int size = ReadInt();

            // Clamped so that a negative size reaches the InvalidDataException below rather than
            // an OverflowException from the array allocation.
            byte[] bytes = new byte[Math.Max(size, 0)];

            if (size > 0)
            {
                Data.ReadAll(stream, bytes, 0, bytes.Length);
            }
            else if (size < 0)
            {
                throw new InvalidDataException("Invalid parameter size: " + size);
            }
            // The type text follows the value bytes, so the value can only be decoded after this
            // read.
            string calType = ReadWString();

            CalvinType calvinType;
            try
            {
                calvinType = Calvin.ToCalvinType(calType);
            }
            catch (ArgumentException e)
            {
                // An unknown type name surfaces as InvalidDataException, the same exception as
                // other format errors.
                throw new InvalidDataException(e.Message, e);
            }
            // This is not null (so as to not evoke a NullReferenceException) and have an unsupported size.
            if (size < Calvin.GetCalvinSize(calvinType))
            {
                throw new InvalidDataException("Invalid size " + size + " for parameter value type " + calType + ".");
            }

            switch (calvinType)
            {
                case CalvinType.Byte:
                    // Every integer type is stored as a full 32-bit value, as WriteParameter
                    // writes it. Convert throws OverflowException when the value does not fit the
                    // declared width.
                    return new ByteParameter(name, Convert.ToSByte(Calvin.GetCalvinInt(bytes, 0)));
                case CalvinType.UByte:
                    return new UByteParameter(name, Convert.ToByte(Calvin.GetCalvinUInt(bytes, 0)));
                case CalvinType.Short:
                    return new ShortParameter(name, Convert.ToInt16(Calvin.GetCalvinInt(bytes, 0)));
                case CalvinType.UShort:
                    return new UShortParameter(name, Convert.ToUInt16(Calvin.GetCalvinUInt(bytes, 0)));
                case CalvinType.Int:
                    return new IntParameter(name, Calvin.GetCalvinInt(bytes, 0));
                case CalvinType.UInt:
                    return new UIntParameter(name, Calvin.GetCalvinUInt(bytes, 0));
                case CalvinType.Float:
                    return new FloatParameter(name, Calvin.GetCalvinFloat(bytes, 0));
                case CalvinType.String:
                    // The stored size is kept so WriteParameter writes the string back with the
                    // same width.
                    return new StringParameter(name, calvinType, Calvin.GetCalvinStringContents(bytes), size);
                case CalvinType.WString:
                    return new StringParameter(name, calvinType, Calvin.GetCalvinWStringContents(bytes), size);
                default:
                    throw new NotImplementedException("Unrecognized Calvin type: " + calvinType);
            }
        }

        /// <summary>
        /// Reads a Calvin <c>DataHeader</c> from the stream.
        /// </summary>
        /// <returns>An object representing a Calvin data header.</returns>
        protected DataHeader ReadDataHeader()
        {
            string dataTypeIdentifier = ReadString();
            string fileIdentifier = ReadGUID();
            string creationDateTime = ReadDateTime();
            string locale = ReadLocale();

            // Read the local parameters
            int parameterCount = ReadCount("parameter", 12);
            IList<IParameter> parameters = new List<IParameter>(parameterCount);
            for (int c = 0; c < parameterCount; c++)
            {
                parameters.Add(ReadParameter());
            }

            // Read the parent data headers
            int parentCount = ReadCount("parent data header", 24);
            // The smallest parent header is 24 bytes: four empty string lengths and the two
            // counts, each 4 bytes.
            IList<DataHeader> parents = new List<DataHeader>(parentCount);
            for (int c = 0; c < parentCount; c++)
            {
                // Parents are read recursively. Each level must pass the remaining-length check,
                // so nesting cannot exceed what the stream can hold.
                parents.Add(ReadDataHeader());
            }

            return new DataHeader(dataTypeIdentifier, fileIdentifier, creationDateTime, locale, parameters, parents);
        }

        /// <summary>
        /// Reads a Calvin <c>Column</c> from the stream.
        /// </summary>
        /// <returns>An object representing a Calvin column.</returns>
        protected IColumn ReadColumn()
        {
            string name = ReadWString();
            sbyte type = ReadByte();
            // The value is widened to int before Enum.IsDefined, which rejects a boxed value whose
            // type differs from the enum's underlying type.
            if (!Enum.IsDefined(typeof(CalvinType), (int)type))
            {
                throw new InvalidDataException("The value " + type + " does not represent a known Calvin type.");
            }
            CalvinType calvinType = (CalvinType)type;
            int size = ReadInt();
            switch (calvinType)
            {
                case CalvinType.Byte:
                    return new ByteColumn(name, size);
                case CalvinType.UByte:
                    return new UByteColumn(name, size);
                case CalvinType.Short:
                    return new ShortColumn(name, size);
                case CalvinType.UShort:
                    return new UShortColumn(name, size);
                case CalvinType.Int:
                    return new IntColumn(name, size);
                case CalvinType.UInt:
                    return new UIntColumn(name, size);
                case CalvinType.Float:
                    return new FloatColumn(name, size);
                case CalvinType.String:
                    return new StringColumn(name, size);
                case CalvinType.WString:
                    return new WStringColumn(name, size);
                default:
                    throw new NotImplementedException("Unrecognized column Calvin type: " + calvinType);
            }
        }

        /// <summary>
        /// Gets the data groups in a Calvin data file.
        /// </summary>
        /// <returns>An object representing all Calvin data the file contains.</returns>
        public CalvinData GetCalvinData()
        {
            // Rereads from offset 0 into a fresh list, so the processor's own DataGroupInfos,
            // which cursors use, is not changed. The stream is left where the read ended.
            IList<DataGroupInfo> dataGroupInfos = new List<DataGroupInfo>();
            stream.Position = 0;
            return ReadCalvinData(dataGroupInfos);
        }

        /// <summary>
        /// Reads a Calvin file's data from the stream.
        /// </summary>
        /// <returns>An object representing all Calvin data the file contains.</returns>
        protected CalvinData ReadCalvinData()
        {
            return ReadCalvinData(DataGroupInfos);
        }

        public static bool IsCalvinFormat(Stream file)
        {
            // make sure we can read it
            if (!file.CanRead)
            {
                throw new IOException("Unable to read file");
            }
            int result;
            // Only the first byte is compared, and the caller's position is restored afterwards;
            // the stream must be seekable.
            long curPos = file.Position;
            file.Position = 0;
            if (file.ReadByte() == Calvin.MAGIC_NUMBER)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            // put back
            file.Position = curPos;
            return (result == 1);
        }

        /// <summary>
        /// Reads a Calvin file's data from the stream.
        /// </summary>
        /// <param name="dataGroupInfos">The list that receives the data group information read.</param>
        /// <param name="readDataHeader">Indicates whether or not the data header is read.</param>
        /// <returns>An object representing all Calvin data the file contains.</returns>
        protected CalvinData ReadCalvinData(IList<DataGroupInfo> dataGroupInfos, bool readDataHeader = true)
        {
            // Field order: magic number, format version, group count, first group offset, then the
            // optional data header.
            byte magicNumber = ReadUByte();
            if (magicNumber != Calvin.MAGIC_NUMBER)
            {
                throw new InvalidDataException("Not a Calvin file; expected magic number " + Calvin.MAGIC_NUMBER + ", found " + magicNumber + ".");
            }
            byte version = ReadUByte();
            if (version != Calvin.FILE_FORMAT)
            {
                throw new InvalidDataException("Calvin data has unrecognized file format version: " + version + "; expected " + Calvin.FILE_FORMAT);
            }
            int dataGroupCount = ReadInt();
            uint nextDataGroupOffset = ReadUInt();

            DataHeader dataHeader = readDataHeader ? ReadDataHeader() : _NULL_HEADER;

            long streamLength = stream.Length;

            IList<DataGroup> dataGroups = new List<DataGroup>();
            // The list is cleared so that a repeated read replaces the entries rather than adding
            // duplicates.
            dataGroupInfos.Clear();
            for (int groupIndex = 0; groupIndex < dataGroupCount; groupIndex++)
            {
                // Groups are reached through the offset chain, not assumed to follow one another
                // in the file.
                uint dataGroupOffset = nextDataGroupOffset;
                // Precondition: dataGroupOffset < stream.Length
                stream.Position = dataGroupOffset;
                nextDataGroupOffset = ReadUInt();
                uint dataSetOffset = ReadUInt();
                int dataSetCount = ReadInt();
                // The smallest data set header is 24 bytes, six 4-byte fields. This bound uses the
                // whole stream length.
                if (dataSetCount < 0 || (long)dataSetCount * 24 > streamLength)
                {
                    throw new InvalidDataException("Invalid data set count: " + dataSetCount);
                }
                string groupName = ReadWString();
                DataGroupInfo dataGroupInfo = new DataGroupInfo(this, groupName, dataGroupOffset);
                dataGroupInfos.Add(dataGroupInfo);
                IList<DataSet> dataSets = new List<DataSet>(dataSetCount);
                for (int setIndex = 0; setIndex < dataSetCount; setIndex++)
                {
                    uint dataSetStartOffset = dataSetOffset;
                    //Precondition: dataSetStartOffset < stream.Length
                    stream.Position = dataSetStartOffset;

                    uint nextDataSetOffset = ReadUInt();
                    dataSetOffset = ReadUInt();
                    string setName = ReadWString();
                    // The smallest parameter is 12 bytes: three 4-byte length fields (name, value
                    // size, type) with empty contents.
                    int parameterCount = ReadCount("parameter", 12);
                    IList<IParameter> parameters = new List<IParameter>(parameterCount);
                    for (int paramIndex = 0; paramIndex < parameterCount; paramIndex++)
                    {
                        parameters.Add(ReadParameter());
                    }
                    uint columnCount = ReadUInt();

                    // Until C# supports 64-bit integers in lists, we only support 32-bit column counts.
                    if (columnCount > int.MaxValue)
                    {
                        throw new InvalidDataException("Data set " + groupName + "/" + setName + " has unsupported column count of " + columnCount + "; largest column count supported is " +
                          int.MaxValue + ".");
                    }
                    // The smallest column is 9 bytes: an empty name's length, the type byte and
                    // the size.
                    if ((long)columnCount * 9 > stream.Length - stream.Position)
                    {
                        throw new InvalidDataException("Invalid column count: " + columnCount);
                    }
                    IList<IColumn> columns = new List<IColumn>((int)columnCount);

                    for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                    {
                        columns.Add(ReadColumn());
                    }
                    // Taken before the row count is read, so this is the file position of the row
                    // count field; DataSetInfo.RowCount rewrites the count there.
                    long positionDataSize = stream.Position;
                    uint rowCount = ReadUInt();
                    DataSetInfo dataSetInfo = new DataSetInfo(this, setName, dataSetStartOffset,
                      nextDataSetOffset, rowCount, (uint)positionDataSize, parameters, columns);

                    dataGroupInfo.DataSetInfos.Add(dataSetInfo);
                    DataSet dataSet = new DataSet(setName, parameters, columns);
                    dataSets.Add(dataSet);
                }
                DataGroup dataGroup = new DataGroup(groupName, dataSets);
                dataGroups.Add(dataGroup);
            }
            return new CalvinData(dataHeader, dataGroups);
        }

        public T[] ReadColumnValues<T>(string dataGroupName, string dataSetName, Column<T> column)
        {
            return ReadColumnValues(dataGroupName, dataSetName, 0, GetDataSetRowCount(dataGroupName, dataSetName), column);
        }

        public T[] ReadColumnValues<T>(string dataGroupName, string dataSetName, uint rowStart, uint rowEnd, Column<T> column)
        {
            // rowEnd is exclusive. Example: rowStart 2 and rowEnd 5 give an array of 3 values, for
            // rows 2, 3 and 4.
            return ReadColumnValues(dataGroupName, dataSetName, rowStart, rowEnd, column, new T[rowEnd - rowStart]);
        }

        public T[] ReadColumnValues<T>(string dataGroupName, string dataSetName, uint rowStart, uint rowEnd, Column<T> column, T[] values)
        {
            IDictionary<IColumn, Array> resultMap = new Dictionary<IColumn, Array>(1);
            // The caller's array is filled in place and must hold at least rowEnd - rowStart
            // elements of the column's element type.
            resultMap[column] = values;
            ReadColumnValues(dataGroupName, dataSetName, rowStart, rowEnd, resultMap);
            return values;
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName)
        {
            return ReadColumnValues(dataGroupName, dataSetName, 0, GetDataSetRowCount(dataGroupName, dataSetName));
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName, IEnumerable<IColumn> columns)
        {
            // Copied to an array so the call goes through the params overload.
            return ReadColumnValues(dataGroupName, dataSetName, new List<IColumn>(columns).ToArray());
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName, params IColumn[] columns)
        {
            return ReadColumnValues(dataGroupName, dataSetName, 0, GetDataSetRowCount(dataGroupName, dataSetName), columns);
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName, uint rowStart, uint rowEnd)
        {
            return ReadColumnValues(dataGroupName, dataSetName, rowStart, rowEnd, GetDataSetInfo(dataGroupName, dataSetName).Columns);
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName, uint rowStart, uint rowEnd, IEnumerable<IColumn> columns)
        {
            return ReadColumnValues(dataGroupName, dataSetName, rowStart, rowEnd, new List<IColumn>(columns).ToArray());
        }

        public IDictionary<IColumn, Array> ReadColumnValues(
          string dataGroupName, string dataSetName, uint rowStart, uint rowEnd, params IColumn[] columns)
        {
            DataSetInfo dataSetInfo = GetDataSetInfo(dataGroupName, dataSetName);
            uint rowCount = rowEnd - rowStart;
            IDictionary<IColumn, Array> resultMap = new Dictionary<IColumn, Array>(columns.Length);
            for (int c = columns.Length - 1; c >= 0; c--)
            {
                IColumn column = columns[c];
                Array result = null;
                foreach (IColumn candidate in dataSetInfo.Columns)
                {
                    if (column.Equals(candidate))
                    {
                        // String and WString columns both produce string arrays; the other types
                        // map to the matching C# numeric array.
                        switch (column.Type)
                        {
                            case CalvinType.Byte:
                                result = new sbyte[rowCount];
                                break;
                            case CalvinType.UByte:
                                result = new byte[rowCount];
                                break;
                            case CalvinType.Short:
                                result = new short[rowCount];
                                break;
                            case CalvinType.UShort:
                                result = new ushort[rowCount];
                                break;
                            case CalvinType.Int:
                                result = new int[rowCount];
                                break;
                            case CalvinType.UInt:
                                result = new uint[rowCount];
                                break;
                            case CalvinType.Float:
                                result = new float[rowCount];
                                break;
                            case CalvinType.String:
                            case CalvinType.WString:
                                result = new string[rowCount];
                                break;
                            default:
                                throw new NotImplementedException("Unrecognized column Calvin type: " + column.Type);
                        }
                        break;
                    }
                }
                if (result == null)
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
                // A column listed twice yields one array in the map.
                resultMap[column] = result;
            }
            return ReadColumnValues(dataGroupName, dataSetName, rowStart, rowEnd, resultMap);
        }

        public IDictionary<IColumn, Array> ReadColumnValues(string dataGroupName, string dataSetName, uint rowStart, uint rowEnd, IDictionary<IColumn, Array> columnValueMap)
        {
            DataSetInfo dataSetInfo = GetDataSetInfo(dataGroupName, dataSetName);
            // Every requested column is checked before the cursor opens, so an unknown column
            // fails with nothing read.
            foreach (KeyValuePair<IColumn, Array> kvp in columnValueMap)
            {
                IColumn column = kvp.Key;
                bool found = false;
                foreach (IColumn candidate in dataSetInfo.Columns)
                {
                    if (column.Equals(candidate))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
            }
            uint rowCount = rowEnd - rowStart;
            // The buffer covers the whole range so the rows are read in one load. It is at least 1
            // because the cursor rejects a zero buffer row count. The cursor is read-only, so
            // disposing it writes nothing.
            using (IDataSetCursor dataSetCursor = OpenDataSet(dataGroupName, dataSetName, Math.Max(rowCount, 1), true))
            {
                for (uint row = 0; row < rowCount; row++)
                {
                    dataSetCursor.Row = rowStart + row;
                    foreach (KeyValuePair<IColumn, Array> kvp in columnValueMap)
                    {
                        IColumn column = kvp.Key;
                        Array result = kvp.Value;
                        // Each cast relies on the column's Type matching its generic Column<T>,
                        // and on the supplied array having the element type for that Type.
                        switch (column.Type)
                        {
                            case CalvinType.Byte:
                                ((sbyte[])result)[row] = dataSetCursor.GetColumnValue((Column<sbyte>)column);
                                break;
                            case CalvinType.UByte:
                                ((byte[])result)[row] = dataSetCursor.GetColumnValue((Column<byte>)column);
                                break;
                            case CalvinType.Short:
                                ((short[])result)[row] = dataSetCursor.GetColumnValue((Column<short>)column);
                                break;
                            case CalvinType.UShort:
                                ((ushort[])result)[row] = dataSetCursor.GetColumnValue((Column<ushort>)column);
                                break;
                            case CalvinType.Int:
                                ((int[])result)[row] = dataSetCursor.GetColumnValue((Column<int>)column);
                                break;
                            case CalvinType.UInt:
                                ((uint[])result)[row] = dataSetCursor.GetColumnValue((Column<uint>)column);
                                break;
                            case CalvinType.Float:
                                ((float[])result)[row] = dataSetCursor.GetColumnValue((Column<float>)column);
                                break;
                            case CalvinType.String:
                                ((string[])result)[row] = dataSetCursor.GetColumnValue((Column<string>)column);
                                break;
                            case CalvinType.WString:
                                ((string[])result)[row] = dataSetCursor.GetColumnValue((Column<string>)column);
                                break;
                            default:
                                throw new NotImplementedException("Unrecognized column Calvin type: " + column.Type);
                        }
                    }
                }
            }
            return columnValueMap;
        }

        /// <summary>
        /// Writes a <em>SIGNED</em> Calvin <c>Byte</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>sbyte</c> value.</param>
        protected void WriteByte(sbyte value)
        {
            Calvin.SetCalvinByte(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 1);
        }

        /// <summary>
        /// Writes an <em>UNSIGNED</em> Calvin <c>Byte</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>byte</c> value.</param>
        protected void WriteUByte(byte value)
        {
            Calvin.SetCalvinUByte(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 1);
        }

        /// <summary>
        /// Writes a <em>SIGNED</em> Calvin <c>Short</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>short</c> value.</param>
        protected void WriteShort(short value)
        {
            Calvin.SetCalvinShort(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 2);
        }

        /// <summary>
        /// Writes an <em>UNSIGNED</em> Calvin <c>Short</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>ushort</c> value.</param>
        protected void WriteUShort(ushort value)
        {
            Calvin.SetCalvinUShort(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 2);
        }

        /// <summary>
        /// Writes a <em>SIGNED</em> Calvin <c>Int</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>int</c> value.</param>
        protected void WriteInt(int value)
        {
            Calvin.SetCalvinInt(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 4);
        }

        /// <summary>
        /// Writes an <em>UNSIGNED</em> Calvin <c>Int</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>uint</c> value.</param>
        protected void WriteUInt(uint value)
        {
            Calvin.SetCalvinUInt(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 4);
        }

        /// <summary>
        /// Writes a Calvin <c>Float</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>float</c> value.</param>
        protected void WriteFloat(float value)
        {
            Calvin.SetCalvinFloat(primitiveValueBuffer, value);
            stream.Write(primitiveValueBuffer, 0, 4);
        }

        /// <summary>
        /// Writes a Calvin <c>String</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>string</c> value.</param>
        protected void WriteString(string value)
        {
            // The length is written as the byte count, one byte per character, which ReadString
            // reads back. value must not be null.
            WriteInt(value.Length);
            byte[] bytes = new byte[value.Length];

            Calvin.SetCalvinStringContents(bytes, value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes a Calvin <c>WString</c> value to the stream.
        /// </summary>
        /// <param name="value">A C# <c>string</c> value.</param>
        protected void WriteWString(string value)
        {
            // The length counts characters, and two bytes follow for each.
            WriteInt(value.Length);
            byte[] bytes = new byte[value.Length * 2];
            Calvin.SetCalvinWStringContents(bytes, value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes a Calvin <c>GUID</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>string</c> value.</param>
        protected void WriteGUID(string value)
        {
            WriteString(value);
        }

        /// <summary>
        /// Writes a Calvin <c>DateTime</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>string</c> value.</param>
        protected void WriteDateTime(string value)
        {
            WriteWString(value);
        }

        /// <summary>
        /// Writes a Calvin <c>Locale</c> to the stream.
        /// </summary>
        /// <param name="value">A C# <c>string</c> value.</param>
        protected void WriteLocale(string value)
        {
            WriteWString(value);
        }

        /// <summary>
        /// Writes a Calvin <c>Parameter</c> to the stream.
        /// </summary>
        /// <param name="parameter">The parameter to write.</param>
        protected void WriteParameter(IParameter parameter)
        {
            WriteWString(parameter.Name);
            CalvinType calvinType = parameter.Type;
            int size;
            switch (calvinType)
            {
                case CalvinType.String:
                case CalvinType.WString:
                    // String sizes come from the parameter, so the stored width read by
                    // ReadParameter is written back unchanged.
                    size = ((StringParameter)parameter).Size;
                    break;
                default:
                    // Non-string values always get a 16-byte value area. The new array is
                    // zero-filled, so bytes past the encoded value stay zero.
                    size = 16;
                    break;
            }
            WriteInt(size);
            byte[] bytes = new byte[size];

            switch (calvinType)
            {
                case CalvinType.Byte:
                case CalvinType.Short:
                case CalvinType.Int:
                    // Signed types are widened to 32 bits and unsigned types to 32-bit unsigned,
                    // the form ReadParameter decodes.
                    Calvin.SetCalvinInt(bytes, Convert.ToInt32(parameter.ValueObject));
                    break;
                case CalvinType.UByte:
                case CalvinType.UShort:
                case CalvinType.UInt:
                    Calvin.SetCalvinUInt(bytes, Convert.ToUInt32(parameter.ValueObject));
                    break;
                case CalvinType.Float:
                    Calvin.SetCalvinFloat(bytes, ((Parameter<float>)parameter).Value);
                    break;
                case CalvinType.String:
                    Calvin.SetCalvinStringContents(bytes, ((Parameter<string>)parameter).Value);
                    break;
                case CalvinType.WString:
                    Calvin.SetCalvinWStringContents(bytes, ((Parameter<string>)parameter).Value);
                    break;
                default:
                    throw new NotImplementedException("Unrecognized Calvin type: " + calvinType);
            }

            stream.Write(bytes, 0, bytes.Length);

            // The type text goes after the value, in the order ReadParameter expects.
            WriteWString(Calvin.ToMIMEType(calvinType));
        }

        /// <summary>
        /// Writes a Calvin <c>DataHeader</c> to the stream.
        /// </summary>
        /// <param name="dataHeader">The data header to write.</param>
        protected void WriteDataHeader(DataHeader dataHeader)
        {
            // Field order mirrors ReadDataHeader, with parents written recursively after the
            // parameters.
            WriteString(dataHeader.DataTypeIdentifier);
            WriteGUID(dataHeader.FileIdentifier);
            WriteDateTime(dataHeader.CreationDateTime);
            WriteLocale(dataHeader.Locale);

            WriteInt(dataHeader.Parameters.Count);
            foreach (IParameter parameter in dataHeader.Parameters)
            {
                WriteParameter(parameter);
            }

            WriteInt(dataHeader.ParentDataHeaders.Count);
            foreach (DataHeader parent in dataHeader.ParentDataHeaders)
            {
                WriteDataHeader(parent);
            }
        }

        /// <summary>
        /// Writes a Calvin <c>Column</c> to the stream.
        /// </summary>
        /// <param name="column">The column to write.</param>
        protected void WriteColumn(IColumn column)
        {
            WriteWString(column.Name);
            // The type is stored as one signed byte, which ReadColumn reads back with ReadByte.
            WriteByte((sbyte)column.Type);
            WriteInt(column.Size);
        }

        /// <summary>
        /// Writes a data group header to the stream.
        /// </summary>
        /// <remarks>
        /// The next data group offset and the data set offset are written as 0 and are corrected later
        /// when the headers are updated.
        /// </remarks>
        /// <param name="name">The name of the new data group.</param>
        /// <param name="dataSetCount">The number of data sets in the new data group.</param>
        /// <returns>A new DataGroupInfo for the specified data group.</returns>
        protected DataGroupInfo WriteDataGroupHeader(string name, int dataSetCount)
        {
            // Layout: next group offset, first data set offset, data set count, name.
            // DataGroupInfo derives the offset and count positions from this start.
            long dataGroupPosition = stream.Position;
            // Next data group offset
            WriteUInt(0);

            // Data set offset
            WriteUInt(0);

            // Data set count
            WriteInt(dataSetCount);

            // Name
            WriteWString(name);

            if (dataGroupPosition > uint.MaxValue)
            {
                throw new InvalidDataException("New data group header's position " + dataGroupPosition + "; is past the largest supported position of " + uint.MaxValue + ".");
            }

            return new DataGroupInfo(this, name, (uint)dataGroupPosition);
        }

        /// <summary>
        /// Writes a data set header to the stream.
        /// </summary>
        /// <remarks>
        /// Certain fields will have to be correct at a future time.  The next data set offset, the data offset,
        /// and the row count can all be initialized.
        /// </remarks>
        /// <param name="name">The name of the new data set.</param>
        /// <param name="parameters">The parameters of the new data set.</param>
        /// <param name="columns">The columns of the new data set.</param>
        /// <param name="rowCount">The initial row count of the new data set.</param>
        /// <returns>A new DataSetInfo for the specified data set.</returns>
        protected DataSetInfo WriteDataSetHeader(string name, IEnumerable<IParameter> parameters, IEnumerable<IColumn> columns, uint rowCount)
        {
            // Layout: data offset, next data set offset, name, parameters, column count, columns,
            // row count. The data offset is filled in below; UpdateInfos sets the next offset.
            long dataSetPosition = stream.Position;
            // Data offset
            WriteUInt(0);

            // Next data set offset
            WriteUInt(0);

            // Set name
            WriteWString(name);

            // Parameters
            int parameterCount = (parameters is ICollection<IParameter>
              ? ((ICollection<IParameter>)parameters).Count : new List<IParameter>(parameters).Count);
            // A sequence that is not a collection is enumerated twice, once to count and once to
            // write, so it must yield the same items both times.
            WriteInt(parameterCount);
            foreach (IParameter parameter in parameters)
            {
                WriteParameter(parameter);
            }

            // Columns
            int columnCount = (columns is ICollection<IColumn>
              ? ((ICollection<IColumn>)columns).Count : new List<IColumn>(columns).Count);
            WriteUInt((uint)columnCount);

            foreach (IColumn column in columns)
            {
                WriteColumn(column);
            }

            // Row count
            long rowCountPosition = stream.Position;
            // The position of the row count is kept so DataSetInfo.RowCount can rewrite it later.
            WriteUInt(rowCount);

            // Return to fill in the data offset of this data set
            long endDataSetPosition = stream.Position;
            // The rows start right after this header, so the header's end is its data offset.
            // Example: a header written from 500 to 620 stores 620 at 500, and row 0 begins at
            // 620.
            stream.Position = dataSetPosition;
            if (endDataSetPosition > uint.MaxValue)
            {
                throw new InvalidDataException("Data set " + name + " has unsupported offset of " + endDataSetPosition +
                  "; largest offset supported is " + uint.MaxValue + ".");
            }
            WriteUInt((uint)endDataSetPosition);
            // Back to the header's end, where the rows will be appended.
            stream.Position = endDataSetPosition;

            // The check above covers both casts, since the header's start and its row count field
            // lie before its end.
            return new DataSetInfo(this, name, (uint)dataSetPosition, (uint)endDataSetPosition, rowCount, (uint)rowCountPosition,
              parameters, columns);
        }

        /// <summary>
        /// Retrieves a data group information based on its name.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group whose information is required.</param>
        /// <returns>The data group information requested.</returns>
        protected DataGroupInfo GetDataGroupInfo(string dataGroupName)
        {
            foreach (DataGroupInfo dataGroupInfo in DataGroupInfos)
            {
                // Names are compared ordinally; if two groups share a name, the first in the list
                // wins.
                if (dataGroupInfo.Name == dataGroupName)
                {
                    return dataGroupInfo;
                }
            }

            throw new ArgumentException("Unknown data group: " + dataGroupName);
        }

        /// <summary>
        /// Retrieves a data set information based on its name.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set whose information is required.</param>
        /// <returns>The data set information requested.</returns>
        protected DataSetInfo GetDataSetInfo(string dataGroupName, string dataSetName)
        {
            DataGroupInfo dataGroupInfo;
            return GetDataSetInfo(dataGroupName, dataSetName, out dataGroupInfo);
        }

        /// <summary>
        /// Retrieves a data set information based on its name.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set whose information is required.</param>
        /// <param name="dataGroupInfo">The data group information for the group containing the set.</param>
        /// <returns>The data set information requested.</returns>
        protected DataSetInfo GetDataSetInfo(string dataGroupName, string dataSetName, out DataGroupInfo dataGroupInfo)
        {
            dataGroupInfo = GetDataGroupInfo(dataGroupName);
            foreach (DataSetInfo dataSetInfo in dataGroupInfo.DataSetInfos)
            {
                if (dataSetInfo.Name == dataSetName)
                    return dataSetInfo;
            }
            throw new ArgumentException("Unknown data set: " + dataGroupName + "/" + dataSetName);
        }

        /// <summary>
        /// Indicates whether or not a group with the given name is present.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group.</param>
        /// <returns><c>true</c> if the data group is present; <c>false</c> otherwise.</returns>
        public bool HasDataGroup(string dataGroupName)
        {
            foreach (DataGroupInfo dataGroupInfo in DataGroupInfos)
            {
                if (dataGroupInfo.Name == dataGroupName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Indicates whether or not a set with the given name is present in a specified data group.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <returns><c>true</c> if the data group and data set are present; <c>false</c> otherwise.</returns>
        public bool HasDataSet(string dataGroupName, string dataSetName)
        {
            if (!HasDataGroup(dataGroupName))
            {
                return false;
            }
            DataGroupInfo dataGroupInfo = GetDataGroupInfo(dataGroupName);
            foreach (DataSetInfo dataSetInfo in dataGroupInfo.DataSetInfos)
            {
                if (dataSetInfo.Name == dataSetName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves the number of rows in a data set.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <returns>The number of rows in the data set.</returns>
        public uint GetDataSetRowCount(string dataGroupName, string dataSetName)
        {
            return GetDataSetInfo(dataGroupName, dataSetName).RowCount;
        }

        /// <summary>
        /// Opens a data set for read-only access.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <param name="bufferRowCount">The number of rows to hold in the cursor's buffer at any given time.  Defaults to 1.</param>
        /// <param name="readOnly">read only open, defaults to false = read and write mode</param>
        /// <returns>
        /// A cursor which can retrieve rows that are cached in a buffer of the main memory.
        /// </returns>
        public IDataSetCursor OpenDataSet(string dataGroupName, string dataSetName, uint bufferRowCount, bool readOnly)
        {
            // Always opens a non-appendable cursor.
            return OpenDataSet(dataGroupName, dataSetName, false, bufferRowCount, readOnly);
        }

        /// <summary>
        /// Opens a data set for read or read/write access.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <param name="appendable">Indicates whether or not a new row will be appended to the data set.</param>
        /// <param name="bufferRowCount">The number of rows to hold in the cursor's buffer at any given time.  Defaults to 1.</param>
        /// <param name="readOnly"> determines if cursor is write enabled</param>
        /// <returns>
        /// A cursor which can retrieve and/or modify rows that are cached in a buffer of the main memory.
        /// </returns>
        /// <remarks>
        /// Only one appendable cursor should be open for a given data set at any given time.  Furthermore,
        /// this cursor must be open from the time a row is appended until the time that the app is exited.
        /// Failure to heed this warning can result in Calvin files that can no longer be read by the
        /// CopyDataSet method.
        /// 
        /// Appendable cursors are also singleton cursors.  Only one may be open at any given time for
        /// <u>all</u> data sets.  Failure to heed this warning will result in an exception being thrown
        /// for each additonal appendable cursor that is open.
        /// </remarks>
        public IDataSetCursor OpenDataSet(string dataGroupName, string dataSetName, bool appendable = false, uint bufferRowCount = 1, bool readOnly = false)
        {
            DataGroupInfo dataGroupInfo;
            DataSetInfo dataSetInfo = GetDataSetInfo(dataGroupName, dataSetName, out dataGroupInfo);
            return OpenDataSet(dataGroupInfo, dataSetInfo, appendable, bufferRowCount, readOnly);
        }
        
        protected IDataSetCursor OpenDataSet(DataGroupInfo dataGroupInfo, DataSetInfo dataSetInfo, bool appendable, uint bufferRowCount, bool readOnly)
        {
            IDataSetCursor cursor;
            if (appendable)
            {
                if (appendableCursor != null)
                {
                    throw new InvalidOperationException("Only one appendable cursor can be open at any time.");
                }
                // Rows are appended by writing past DataEndOffset, which extends the data in place
                // only when this set's rows are the last bytes of the stream. Otherwise the set is
                // rebuilt at the end of the file: a new header is written, every row is copied,
                // and the new info takes the old one's slot.
                if (dataSetInfo.DataEndOffset != stream.Length)
                {
                    DataSetInfo newDataSetInfo;
                    // The new set gets a buffer large enough for every existing row, at least one.
                    // CreateDataSet registers the returned cursor as the processor's appendable
                    // cursor.
                    IDataSetCursor newCursor = CreateDataSet(dataGroupInfo.Name,
                        dataSetInfo.Name, dataSetInfo.Parameters, dataSetInfo.Columns, Math.Max(dataSetInfo.RowCount, 1),
                        out newDataSetInfo);
                    using (IDataSetCursor oldCursor = new DataSetCursor(this, dataGroupInfo, dataSetInfo,
                        Math.Max(dataSetInfo.RowCount, 1), false, readOnly))
                    {
                        oldCursor.Copy(newCursor);
                    }
                    // CreateDataSet added the new info at the end of the group's list. It is taken
                    // out and put in the old info's slot, so the set keeps its place in the chain
                    // order. The old header and rows stay in the file, unreferenced.
                    dataGroupInfo.DataSetInfos.Remove(newDataSetInfo);
                    dataGroupInfo.DataSetInfos[dataGroupInfo.DataSetInfos.IndexOf(dataSetInfo)] = newDataSetInfo;
                    // Rewrites the offsets in the file so the chain leads to the new header
                    // instead of the old one.
                    UpdateInfos();
                    // After Copy the new cursor sits on the last copied row. SetRow(-1) commits
                    // that row and saves the buffer, so the copied rows reach the stream. The new
                    // row count reaches the file only when this cursor is closed.
                    newCursor.Reset();
                    return newCursor;
                }
            }
            cursor = new DataSetCursor(this, dataGroupInfo, dataSetInfo, bufferRowCount, appendable, readOnly);
            return cursor;
        }

        /// <summary>
        /// Creates a new data group.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group.</param>
        public void CreateDataGroup(string dataGroupName)
        {
            DataGroupInfo dataGroupInfo;
            CreateDataGroup(dataGroupName, out dataGroupInfo);
        }

        /// <summary>
        /// Creates a new data group.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group.</param>
        /// <param name="dataGroupInfo">The data group information for the created data group.</param>
        protected void CreateDataGroup(string dataGroupName, out DataGroupInfo dataGroupInfo)
        {
            // New group headers always go at the end of the stream.
            stream.Position = stream.Length;
            dataGroupInfo = WriteDataGroupHeader(dataGroupName, 0);
            DataGroupInfos.Add(dataGroupInfo);
            // Links the new group into the chain and updates the group count in the file.
            UpdateInfos();
        }

        /// <summary>
        /// Creates a new data set with the specified parameters and columns, appending it to the current data.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group that will contain the data set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <param name="parameters">The parameters of the data set.</param>
        /// <param name="columns">The columns of the data set.</param>
        /// <param name="bufferRowCount">The number of rows to hold in the cursor's buffer at any given time.  Defaults to 1.</param>
        /// <returns>
        /// A cursor which can retrieve and/or modify rows that are cached in a buffer of the main memory.
        /// </returns>
        /// <remarks>
        /// No performance advantage is gained by using a larger <c>bufferRowCount</c>; this method takes no rows as input.
        /// </remarks>
        public IDataSetCursor CreateDataSet(string dataGroupName, string dataSetName, IEnumerable<IParameter> parameters,
            IEnumerable<IColumn> columns, uint bufferRowCount = 1)
        {
            DataSetInfo dataSetInfo;
            return CreateDataSet(dataGroupName, dataSetName, parameters, columns, bufferRowCount, out dataSetInfo);
        }

        /// <summary>
        /// Creates a new data set with the specified parameters and columns, appending it to the current data.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group that will contain the data set.</param>
        /// <param name="dataSetName">The name of the data set.</param>
        /// <param name="parameters">The parameters of the data set.</param>
        /// <param name="columns">The columns of the data set.</param>
        /// <param name="bufferRowCount">The number of rows to hold in the cursor's buffer at any given time.  Defaults to 1.</param>
        /// <param name="dataSetInfo">The data set information for the created data set.</param>
        /// <returns>
        /// A cursor which can retrieve and/or modify rows that are cached in a buffer of the main memory.
        /// </returns>
        protected IDataSetCursor CreateDataSet(string dataGroupName, string dataSetName, IEnumerable<IParameter> parameters,
            IEnumerable<IColumn> columns, uint bufferRowCount, out DataSetInfo dataSetInfo)
        {
            // The cursor created below is appendable. Checking here fails before any header bytes
            // are written; the DataSetCursor constructor would throw only after they were.
            if (appendableCursor != null)
            {
                throw new InvalidOperationException("Only one appendable cursor can be open at any time.");
            }
            stream.Position = stream.Length;
            if (stream.Position > uint.MaxValue)
            {
                throw new InvalidDataException("New data set's position " + stream.Position + "; is past the largest supported position of " + uint.MaxValue + ".");
            }

            DataGroupInfo dataGroupInfo = null;
            foreach (DataGroupInfo candidate in DataGroupInfos)
            {
                if (candidate.Name == dataGroupName)
                {
                    dataGroupInfo = candidate;
                    break;
                }
            }
            // A missing group is created on the fly, with its header written just before the data
            // set's.
            if (dataGroupInfo == null)
            {
                dataGroupInfo = WriteDataGroupHeader(dataGroupName, 0);
                DataGroupInfos.Add(dataGroupInfo);
            }
            // The set starts with no rows. The returned cursor's appends raise the count, and
            // Close writes it to the file.
            dataSetInfo = WriteDataSetHeader(dataSetName, parameters, columns, 0);
            dataGroupInfo.DataSetInfos.Add(dataSetInfo);

            // Links the new set, and any new group, into the chains in the file.
            UpdateInfos();
            IDataSetCursor cursor = new DataSetCursor(this, dataGroupInfo, dataSetInfo, bufferRowCount, true, false);
            return cursor;
        }

        /// <summary>
        /// Removes a data set from the Calvin file.
        /// </summary>
        /// <param name="dataGroupName">The name of the data group containing the data set.</param>
        /// <param name="dataSetName">The name of the data set to be removed.</param>
        /// <remarks>
        /// No other changes are made to the Calvin file other than the headers.
        /// </remarks>
        public void RemoveDataSet(string dataGroupName, string dataSetName)
        {
            DataGroupInfo dataGroupInfo;
            DataSetInfo dataSetInfo = GetDataSetInfo(dataGroupName, dataSetName, out dataGroupInfo);
            dataGroupInfo.DataSetInfos.Remove(dataSetInfo);
            // Only unlinks the set: its header and rows stay in the file, which does not shrink.
            UpdateInfos();
        }

        /// <summary>
        /// Updates the headers in the file to reflect the data cached in memory.
        /// </summary>
        protected void UpdateInfos()
        {
            // The caller's position is restored at the end.
            long pos = stream.Position;
            IEnumerator<DataGroupInfo> dataGroupInfoIter = DataGroupInfos.GetEnumerator();
            // The chain order in the file follows the order of DataGroupInfos and of each group's
            // DataSetInfos.
            DataGroupInfo dataGroupInfo = dataGroupInfoIter.MoveNext() ? dataGroupInfoIter.Current : null;
            //First Calvin version/format.
            stream.Position = 2 * Calvin.GetCalvinSize(CalvinType.UByte);
            // DataGroup count
            WriteInt(DataGroupInfos.Count);
            // First DataGroup offset
            WriteUInt(dataGroupInfo != null ? dataGroupInfo.Position : 0);
            // Each header's next offset points at the following list entry, and the last gets 0,
            // which ends the chain. A group without data sets gets 0 as its first set offset.
            while (dataGroupInfo != null)
            {
                DataGroupInfo nextDataGroupInfo = dataGroupInfoIter.MoveNext() ? dataGroupInfoIter.Current : null;
                IEnumerator<DataSetInfo> dataSetInfoIter = dataGroupInfo.DataSetInfos.GetEnumerator();
                DataSetInfo dataSetInfo = dataSetInfoIter.MoveNext() ? dataSetInfoIter.Current : null;
                // Next DataGroup offset
                stream.Position = dataGroupInfo.Position;
                WriteUInt(nextDataGroupInfo != null ? nextDataGroupInfo.Position : 0);
                // First DataSet offset
                WriteUInt(dataSetInfo != null ? dataSetInfo.Position : 0);
                // DataSet count
                WriteInt(dataGroupInfo.DataSetInfos.Count);
                while (dataSetInfo != null)
                {
                    DataSetInfo nextDataSetInfo = dataSetInfoIter.MoveNext() ? dataSetInfoIter.Current : null;
                    // A data set header starts with its data offset and then its next offset, the
                    // order WriteDataSetHeader uses.
                    stream.Position = dataSetInfo.Position;

                    // Data offset
                    WriteUInt(dataSetInfo.DataOffset);
                    // Next DataSet offset
                    WriteUInt(nextDataSetInfo != null ? nextDataSetInfo.Position : 0);
                    dataSetInfo = nextDataSetInfo;
                }
                dataGroupInfo = nextDataGroupInfo;
            }
            stream.Position = pos;
        }

        /// <summary>
        /// Copies content of the given data groups from sourceCalvinProcessor to destCalvinProcessor.
        /// </summary>
        /// <param name="sourceDataGroupName">The name of the data group to copy.</param>
        /// <param name="destCalvinProcessor">The processor receiving the data sets.</param>
        public void CopyDataSets(string sourceDataGroupName, CalvinProcessor destCalvinProcessor)
        {
            CopyDataSets(sourceDataGroupName, destCalvinProcessor, sourceDataGroupName);
        }

        public void CopyDataSets(string sourceDataGroupName, CalvinProcessor destCalvinProcessor, string destDataGroupName)
        {
            DataGroupInfo sourceDataGroupInfo = GetDataGroupInfo(sourceDataGroupName);
            foreach (DataSetInfo sourceDataSetInfo in sourceDataGroupInfo.DataSetInfos)
            {
                // The source buffer holds every row, at least one, so the set is read in one load;
                // the destination uses the same count.
                uint rowCount = Math.Max(sourceDataSetInfo.RowCount, 1);
                // The source is opened read-only. CreateDataSet fails if the destination processor
                // already has an appendable cursor open.
                using (IDataSetCursor sourceCursor = OpenDataSet(sourceDataGroupInfo, sourceDataSetInfo, false, rowCount, true))
                using (IDataSetCursor destCursor = destCalvinProcessor.CreateDataSet(
                  destDataGroupName, sourceDataSetInfo.Name,
                  sourceDataSetInfo.Parameters, sourceDataSetInfo.Columns,
                  rowCount))
                {
                    // The destination cursor is disposed first, which saves its rows and writes
                    // its row count.
                    sourceCursor.Copy(destCursor);
                }
            }
        }

        /// <summary>
        /// Copies a given data set's contents from <c>sourceCalvinProcessor</c> to <c>destCalvinProcessor</c>.
        /// </summary>
        /// <param name="sourceDataGroupName">The name of the data group containing the data set.</param>
        /// <param name="sourceDataSetName">The name of the data set to copy.</param>
        /// <param name="destCalvinProcessor">The processor receiving the data set.</param>
        public void CopyDataSet(string sourceDataGroupName, string sourceDataSetName, CalvinProcessor destCalvinProcessor)
        {
            CopyDataSet(sourceDataGroupName, sourceDataSetName, destCalvinProcessor, sourceDataGroupName);
        }

        public void CopyDataSet(string sourceDataGroupName, string sourceDataSetName, CalvinProcessor destCalvinProcessor, string destDataGroupName)
        {
            CopyDataSet(sourceDataGroupName, sourceDataSetName, destCalvinProcessor, destDataGroupName, sourceDataSetName);
        }


        public void CopyDataSet(string sourceDataGroupName, string sourceDataSetName, CalvinProcessor destCalvinProcessor, string destDataGroupName, string destDataSetName)
        {
            DataGroupInfo sourceDataGroupInfo;
            DataSetInfo sourceDataSetInfo = GetDataSetInfo(sourceDataGroupName, sourceDataSetName, out sourceDataGroupInfo);
            uint rowCount = Math.Max(sourceDataSetInfo.RowCount, 1);
            using (IDataSetCursor sourceCursor = OpenDataSet(sourceDataGroupInfo, sourceDataSetInfo, false, rowCount, true))
            using (IDataSetCursor destCursor = destCalvinProcessor.CreateDataSet(
              destDataGroupName, destDataSetName,
              sourceDataSetInfo.Parameters, sourceDataSetInfo.Columns,
              rowCount))
            {
                sourceCursor.Copy(destCursor);
            }
        }

        /// <summary>
        /// Copies all data groups, including all data sets, from sourceCalvinProcessor to destCalvinProcessor.
        /// </summary>
        /// <param name="destCalvinProcessor">The processor receiving the data groups.</param>
        public void CopyDataGroups(CalvinProcessor destCalvinProcessor)
        {
            foreach (DataGroupInfo sourceDataGroupInfo in DataGroupInfos)
            {
                // Groups are created up front so that groups without data sets also exist in the
                // destination; CopyDataSets creates a group only when it has a set to copy.
                if (!destCalvinProcessor.HasDataGroup(sourceDataGroupInfo.Name))
                {
                    destCalvinProcessor.CreateDataGroup(sourceDataGroupInfo.Name);
                }
                CopyDataSets(sourceDataGroupInfo.Name, destCalvinProcessor);
            }
        }

        /// <summary>
        /// Contains metadata about a Calvin data group.
        /// </summary>
        protected class DataGroupInfo
        {
            /// <summary>
            /// The Calvin processor using the info.
            /// </summary>
            private readonly CalvinProcessor calvinProcessor;

            /// <summary>
            /// The name of the data group.
            /// </summary>
            public readonly string Name;

            /// <summary>
            /// The offset that contains the position of the start of the data group.
            /// </summary>
            public readonly uint Position;

            /// <summary>
            /// The position in the file of the data set offset.
            /// </summary>
            /// <remarks>
            /// This value can be used to update the data set offset.
            /// </remarks>
            public uint DataSetOffsetPosition
            {
                get
                {
                    // The first data set offset follows the next group offset. Example: a group at
                    // 1000 keeps its first set offset at 1004 and its set count at 1008.
                    return (uint)((long)Position + Calvin.GetCalvinSize(CalvinType.UInt));
                }
            }

            /// <summary>
            /// The position in the file of the data set count.
            /// </summary>
            /// <remarks>
            /// This value can be used to update the data set count.
            /// </remarks>
            public uint DataSetCountPosition
            {
                get
                {
                    return (uint)((long)DataSetOffsetPosition + Calvin.GetCalvinSize(CalvinType.UInt));
                }
            }

            /// <summary>
            /// List order decides chain order when UpdateInfos rewrites the headers.
            /// </summary>
            public readonly IList<DataSetInfo> DataSetInfos = new List<DataSetInfo>();

            public DataGroupInfo(CalvinProcessor calvinProcessor, string name, uint position)
            {
                this.calvinProcessor = calvinProcessor;
                Name = name;
                Position = position;
            }
        } // DataGroupInfo

        /// <summary>
        /// Contains metadata about a Calvin data set.
        /// </summary>
        protected class DataSetInfo
        {
            /// <summary>
            /// The Calvin processor using the info.
            /// </summary>
            private readonly CalvinProcessor calvinProcessor;

            /// <summary>
            /// The name of the data set.
            /// </summary>
            public readonly string Name;

            /// <summary>
            /// The offset that contains the position of the start of the data set.
            /// </summary>
            public readonly uint Position;

            /// <summary>
            /// The position in the file where <c>NextDataSetOffset</c> is stored.
            /// </summary>
            /// <remarks>
            /// This value can be used to update the next data set's offset in the header.
            /// </remarks>
            public uint NextDataSetOffsetPosition
            {
                get
                {
                    // Example: a set header at 500 keeps its next set offset at 504.
                    return (uint)((long)Position + Calvin.GetCalvinSize(CalvinType.UInt));
                }
            }

            /// <summary>
            /// The offset that contains the position of the data of the data set.
            /// </summary>
            public readonly uint DataOffset;

            /// <summary>
            /// The end of the data offset for the data set.
            /// </summary>
            public uint DataEndOffset
            {
                get
                {
                    // Example: data at 620 with 9-byte rows and 10 rows ends at 710.
                    return (uint)((long)DataOffset + RowSize * (long)RowCount);
                }
            }

            /// <summary>
            /// Returns the offset in the file at which the data offset can be found.
            /// </summary>
            private uint DataOffsetPosition
            {
                get
                {
                    // The data offset is the header's first field.
                    return Position;
                }
            }

            /// <summary>
            /// The row count of the data set.
            /// </summary>
            private uint rowCount;

            /// <summary>
            /// Returns the offset in the file at which the row count can be found.
            /// </summary>
            private uint rowCountPosition;

            /// <summary>
            /// The parameters of the data set.
            /// </summary>
            public readonly IList<IParameter> Parameters;

            /// <summary>
            /// The columns of the data set.
            /// </summary>
            public readonly IList<IColumn> Columns;

            /// <summary>
            /// The size of each row in bytes.
            /// </summary>
            public readonly int RowSize;

            /// <summary>
            /// The offsets of each column within the row.
            /// </summary>
            /// <remarks>
            /// Useful for quickly accessing a row in a buffer
            /// without having to compute the offset each time.
            /// </remarks>
            public readonly IDictionary<IColumn, int> ColumnOffsets;

            /// <summary>
            /// Returns the number of rows in the data set.
            /// </summary>
            public uint RowCount
            {
                get
                {
                    return rowCount;
                }
                set
                {
                    // An unchanged count writes nothing. A new count is written to the file at
                    // once, and the stream position is restored.
                    if (rowCount != value)
                    {
                        rowCount = value;
                        long pos = calvinProcessor.stream.Position;
                        calvinProcessor.stream.Position = rowCountPosition;
                        calvinProcessor.WriteUInt(rowCount);
                        calvinProcessor.stream.Position = pos;
                    }
                }
            }

            public DataSetInfo(CalvinProcessor calvinProcessor, string name, uint position, uint dataOffset,
              uint rowCount, uint rowCountPosition, IEnumerable<IParameter> parameters, IEnumerable<IColumn> columns)
            {
                this.calvinProcessor = calvinProcessor;
                Name = name;
                Position = position;
                DataOffset = dataOffset;
                this.rowCount = rowCount;
                this.rowCountPosition = rowCountPosition;
                // Parameters and columns are copied, so later changes to the caller's collections
                // do not reach this info.
                Parameters = new List<IParameter>(parameters);
                Columns = new List<IColumn>(columns).AsReadOnly();
                ColumnOffsets = new Dictionary<IColumn, int>(Columns.Count);
                int offset = 0;
                foreach (IColumn column in Columns)
                {
                    // Offsets accumulate column sizes. Example: sizes 4, 1 and 4 give offsets 0, 4
                    // and 5 and a row size of 9.
                    ColumnOffsets[column] = offset;
                    offset += column.Size;
                }
                RowSize = offset;
            }
        } // DataSetInfo

        /// <summary>
        /// A cursor used to access data in a data set.
        /// </summary>
        private class DataSetCursor : IDataSetCursor
        {

            /// <summary>
            /// The Calvin processor using the cursor.
            /// </summary>
            protected readonly CalvinProcessor calvinProcessor;

            /// <summary>
            /// The data set information for this cursor.
            /// </summary>
            private readonly DataSetInfo dataSetInfo;

            /// <summary>
            /// The stream of the Calvin processor using the cursor.
            /// </summary>
            protected readonly Stream stream;

            /// <summary>
            /// The buffer for the cursor.
            /// </summary>
            /// <remarks>
            /// Write/read operations read from/to buffers.  Upon reaching the end of a buffer, a cursor
            /// either flushes the buffer to the permanent data for write/append cursors or reads the next
            /// buffer to reflect the data.
            /// </remarks>
            protected byte[] buffer;

            /// <summary>
            /// The row in the data set the buffer begins at.
            /// </summary>
            private uint bufferRowIndex;

            /// <summary>
            /// The number of rows the buffer holds.
            /// </summary>
            private readonly uint bufferRowCount;

            /// <summary>
            /// Indicates which rows are dirty and need to be transferred to the underlying stream.
            /// </summary>
            /// <remarks>
            /// This field is irrelevant to cursors that are read only instead of writeable.
            /// </remarks>
            private bool[] rowDirty;

            /// <summary>
            /// Indicates which rows have committed changes and therefore can be transferred to the underlying stream.
            /// </summary>
            /// <remarks>
            /// This field is irrelevant to cursors that are read only instead of writeable.
            /// </remarks>
            private bool[] rowCommit;

            /// <summary>
            /// Indicates the current row being cached.
            /// </summary>
            private long row;

            #region Public properties

            /// <value>
            /// The columns in the data set being accessed.
            /// </value>
            public IList<IColumn> Columns
            {
                get
                {
                    return dataSetInfo.Columns;
                }
            }

            /// <summary>
            /// The buffer size of the cursor.
            /// </summary>
            public int BufferSize { get; private set; }

            /// <summary>
            /// Indicates whether this cursor is read only.
            /// </summary>
            readonly private bool _readOnly;

            ///The current 0-based row in the data set.
            public long Row
            {
                get
                {
                    return row;
                }
                set
                {
                    // Assigning the current row does nothing and skips the range check.
                    if (value == Row)
                    {
                        return;
                    }
                    if (value < 0 || value > RowCount - 1)
                    {
                        throw new ArgumentOutOfRangeException("Invalid row: " + value);
                    }
                    SetRow(value);

                }
            }

            /// <summary>
            /// Moves the cursor to the given row, saving and loading the buffer as needed.
            /// A value of -1 resets the cursor to before the first row.
            /// </summary>
            /// <param name="value">The row to move to, or -1 to reset the cursor.</param>
            protected void SetRow(long value)
            {
                if (value == Row)
                {
                    return;
                }
                if (value < -1)
                {
                    throw new ArgumentOutOfRangeException("Invalid row: " + value);
                }
                if (Row >= 0)
                {
                    // Leaving a row commits it, so edits made on it become eligible for the save
                    // below.
                    Commit();
                }
                uint newBufferRowIndex;
                // The buffer changes when resetting, when no row was current before,
                // or when the new row lies outside the current buffer.
                bool bufferChanges;
                if (value == -1)
                //Reseting, starting over with cursor
                {
                    newBufferRowIndex = 0;
                    bufferChanges = true;
                }
                else //value >= 0
                {
                    // Buffers start at multiples of bufferRowCount. Example: with 4 rows per
                    // buffer, row 10 lives in the buffer starting at row 8, at slot 2.
                    newBufferRowIndex = (uint)(value / bufferRowCount) * bufferRowCount;
                    // When no row was current the buffer holds nothing valid, so it is loaded even
                    // if the start index is unchanged.
                    bufferChanges = Row < 0 || newBufferRowIndex != bufferRowIndex;
                }
                if (bufferChanges)
                {
                    if (Row >= 0)
                    {
                        // Only a buffer that was loaded for a current row can hold edits worth
                        // saving.
                        SaveBuffer();
                    }

                    bufferRowIndex = newBufferRowIndex;
                }
                row = value;
                // A reset leaves the buffer unloaded; the next move to a row loads it.
                if (bufferChanges && value >= 0)
                {
                    LoadBuffer();
                }
            }

            /// <summary>
            /// The number of rows in the data set.
            /// </summary>
            public uint RowCount { get; private set; }

            /// <summary>
            /// Indicates where or not the cursor is open.
            /// </summary>
            public bool IsOpen { get; protected set; }

            /// <summary>
            /// Returns <c>true</c> if a new row can be appended using this cursor.
            /// </summary>
            public bool IsAppendable { get; private set; }
            #endregion
            public DataSetCursor(CalvinProcessor calvinProcessor, DataGroupInfo dataGroupInfo,
              DataSetInfo dataSetInfo, uint bufferRowCount, bool appendable, bool readOnly)
            {
                // At most one appendable cursor exists per processor. It is registered at the end
                // of this constructor and cleared by Close.
                if (appendable && calvinProcessor.appendableCursor != null)
                {
                    throw new InvalidOperationException("Only one appendable cursor can be open at any time.");
                }
                this.calvinProcessor = calvinProcessor;
                this.dataSetInfo = dataSetInfo;
                stream = calvinProcessor.stream;
                _readOnly = readOnly;
                if (bufferRowCount < 1)
                {
                    throw new ArgumentOutOfRangeException("bufferRowCount", bufferRowCount, "Buffer row count cannot be less than 1.");
                }
                this.bufferRowCount = bufferRowCount;
                RowCount = dataSetInfo.RowCount;
                IsAppendable = appendable;
                // In C#, int times uint is evaluated as long, so the product cannot wrap before
                // this check. Example: 9-byte rows and 1000 buffered rows give 9000 bytes.
                long size = dataSetInfo.RowSize * bufferRowCount;
                if (size > int.MaxValue)
                {
                    throw new ArgumentException("A row size of " + dataSetInfo.RowSize + " for " + bufferRowCount + " rows results in a buffer larger than " + int.MaxValue);
                }
                this.BufferSize = (int)size;
                // A pooled buffer can be longer than requested, so every offset is computed from
                // RowSize, never from buffer.Length.
                this.buffer = CalvinProcessor.GetBuffer(BufferSize);
                this.rowDirty = new bool[bufferRowCount];
                this.rowCommit = new bool[bufferRowCount];
                // Starts before the first row, so the first NextRow moves to row 0 and loads the
                // first buffer.
                row = -1;
                IsOpen = true;
                if (appendable)
                {
                    calvinProcessor.appendableCursor = this;
                }
            }

            /// <summary>
            /// Releases the buffer when the cursor is collected.
            /// </summary>
            ~DataSetCursor()
            {
                // IsOpen is cleared first because ReleaseBuffer throws while the cursor is open.
                // Only Close saves rows and clears the processor's appendable cursor; this just
                // returns the buffer.
                IsOpen = false;
                ReleaseBuffer();
            }


            /// <summary>
            /// Loads the buffer with a set of rows.
            /// </summary>
            /// <remarks>
            /// This method is always called when <c>bufferRowIndex</c> is updated.
            /// </remarks>
            /// <exception cref="ArgumentOutOfRangeException">Thrown if the buffer stream cannot be loaded.</exception>
            private void LoadBuffer()
            {
                // The last buffer may be partial. Example: with 10 rows and 4 per buffer, the
                // buffer starting at row 8 loads only rows 8 and 9. When appending at RowCount,
                // nothing is read.
                uint nextBufferRowIndex = Math.Min(bufferRowIndex + bufferRowCount, RowCount);
                long pos = dataSetInfo.DataOffset + dataSetInfo.RowSize * bufferRowIndex;
                int rowCount = (int)(nextBufferRowIndex - bufferRowIndex);
                if (rowCount > 0)
                {
                    int bytesToCopy = dataSetInfo.RowSize * rowCount;
                    calvinProcessor.stream.Position = pos;
                    Data.ReadAll(stream, buffer, 0, bytesToCopy);
                }
                // Clearing the flags ties them to the rows just loaded; read-only cursors never
                // set them.
                if (!_readOnly)
                {
                    //this is not done for a read cursor operation, hence the conditional logic
                    for (int c = 0; c < bufferRowCount; c++)
                    {
                        rowDirty[c] = false;
                        rowCommit[c] = false;
                    }
                }
            }

            /// <summary>
            /// Saves all dirty, committed rows in the buffer to the underlying stream.
            /// </summary>
            /// <exception cref="IOException">Thrown if the dirty, committed data cannot be written to the stream.</exception>
            private void SaveBuffer()
            { // not done for read cursor ops.
                if (_readOnly)
                    return;

                // advance forward
                int c = 0;
                // Finds the first and last rows that are both dirty and committed, and writes
                // everything between them in one call. Example: with flags set on buffer rows 1
                // and 3, rows 1 to 3 are written, so row 2 is rewritten from the buffer whatever
                // its flags.
                for (; c < bufferRowCount; c++)
                {
                    if (rowDirty[c] && rowCommit[c])
                    {
                        break;
                    }
                }
                // No row is both dirty and committed, so nothing is written.
                if (c == bufferRowCount)
                {
                    return;
                }

                // backward
                int d = (int)bufferRowCount - 1;
                for (; d > c; d--)
                {
                    if (rowDirty[d] && rowCommit[d])
                    {
                        break;
                    }
                }

                int rowCount = d - c + 1;
                stream.Position = dataSetInfo.DataOffset + dataSetInfo.RowSize * (bufferRowIndex + c);
                stream.Write(buffer, dataSetInfo.RowSize * c, dataSetInfo.RowSize * rowCount);
                // All flags are cleared. This includes rows outside the written span that were
                // dirty but never committed; a later save writes their edits only if they are
                // marked dirty and committed again.
                for (int e = 0; e < bufferRowCount; e++)
                {
                    rowDirty[e] = false;
                    rowCommit[e] = false;
                }
            }

            /// <summary>
            /// Resets the current row back to the beggining of the cursor.
            /// </summary>
            public void Reset()
            {
                SetRow(-1);
            }

            /// <summary>
            /// Determines if the data set has another row.
            /// </summary>
            /// <returns><c>true</c> if the data set has at least one more row; <c>false</c> otherwise.</returns>
            public bool HasNextRow()
            {
                // RowCount is unsigned, so the zero check keeps RowCount - 1 from wrapping to its
                // largest value.
                return (RowCount > 0) && (Row < RowCount - 1);
            }

            /// <summary>
            /// Attempts to advance to and cache the next row.
            /// </summary>
            /// <returns><c>true</c> if the data set had another row; <c>false</c> otherwise.</returns>
            public bool NextRow()
            {
                if (!HasNextRow())
                {
                    return false;
                }
                Row++;
                return true;
            }

            /// <summary>
            /// Appends a new row to the end of the data set using this cursor.
            /// </summary>
            /// <param name="initialize">
            /// determines if the new row is initialized.
            /// </param>
            /// <returns>The current row, which will be the new row just created.</returns>
            /// <remarks>
            /// Only one appendable cursor should be open for a given data set at any given time.  Furthermore,
            /// this cursor must be open from the time a row is appended until the time that the app is exited.
            /// Failure to heed this warning can result in Calvin files that can no longer be read by the
            /// CopyDataSet method.
            /// </remarks>
            public long AppendRow(bool initialize = true)
            {
                if (!IsAppendable)
                {
                    throw new InvalidOperationException("Cannot append a row using a non-appendable cursor.");
                }
                // SetRow is called directly because the new row, RowCount, is one past the last
                // valid row, and the Row setter would reject it. If that row begins a new buffer,
                // LoadBuffer reads nothing for it.
                SetRow(RowCount);
                // The count is kept in the cursor; Close writes it to the file through
                // DataSetInfo.RowCount.
                RowCount++;
                if (initialize)
                {
                    // Zeroes only the new row's bytes within the buffer. Without initialization
                    // the row keeps whatever the buffer held before.
                    int size = dataSetInfo.RowSize;
                    int pos = (int)(Row - bufferRowIndex) * size;
                    int max = pos + size;
                    for (; pos < max; pos++)
                    {
                        buffer[pos] = 0;
                    }
                }
                // The new row is dirty but not yet committed. It is committed when the cursor
                // moves on or closes.
                Dirty();
                return Row;
            }

            /// <summary>
            /// Retrieves the value associated with the given column in the current row.
            /// </summary>
            /// <typeparam name="T">The C# value type associated with the column.</typeparam>
            /// <param name="column">The column whose value is being retrieved.</param>
            /// <returns>The value.</returns>
            /// <exception cref="InvalidOperationException">Thrown if the cursor has not yet retrieved a row using the <c>NextRow()</c> method.</exception>
            public T GetColumnValue<T>(Column<T> column)
            {
                if (!IsOpen)
                {
                    throw new InvalidOperationException("The cursor is not open.");
                }
                if (Row < 0)
                {
                    throw new InvalidOperationException("Cannot retrieve column value before retrieving a row.");
                }
                int offset;
                if (!dataSetInfo.ColumnOffsets.TryGetValue(column, out offset))
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
                // The value's position in the buffer is the current row's slot times the row size,
                // plus the column's offset within the row.
                long pos = (Row - bufferRowIndex) * dataSetInfo.RowSize + offset;
                return column.GetValue(buffer, (int)pos);
            }

            // condition: only called after offset is known from CP.
            public T GetColumnValue_Fast<T>(Column<T> column, int columnOffset)
            {
                // Skips the open, current-row and column checks of GetColumnValue, so columnOffset
                // must come from GetColumnOffset for this data set.
                long pos = (Row - bufferRowIndex) * dataSetInfo.RowSize + columnOffset;
                return column.GetValue(buffer, (int)pos);
            }

            /// <summary>
            /// Retrieves the offset for the value associated with the given column in the current row.
            /// </summary>
            /// <param name="column">The column whose offset is being retrieved.</param>
            /// <exception cref="ArgumentException">Thrown if the column is not part of the data set.</exception>
            public int GetColumnOffset(IColumn column)
            {
                int offset;
                if (!dataSetInfo.ColumnOffsets.TryGetValue(column, out offset))
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
                return offset;
            }

            /// <summary>
            /// Retrieves the value associated with the given column in the current row.
            /// </summary>
            /// <param name="column">The column whose value is being retrieved.</param>
            /// <returns>The value corresponding to the Calvin type for the column.</returns>
            /// <exception cref="InvalidOperationException">Thrown if the cursor has not yet retrieved a row using the <c>NextRow()</c> method.</exception>
            public object GetColumnValueObject(IColumn column)
            {
                if (!IsOpen)
                {
                    throw new InvalidOperationException("The cursor is not open.");
                }
                if (Row < 0)
                {
                    throw new InvalidOperationException("Cannot retrieve column value before retrieving a row.");
                }
                int offset;
                if (!dataSetInfo.ColumnOffsets.TryGetValue(column, out offset))
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
                long pos = (Row - bufferRowIndex) * dataSetInfo.RowSize + offset;
                return column.GetValueObject(buffer, (int)pos);
            }

            /// <summary>
            /// Sets the value associated with the given column in the current row.
            /// </summary>
            /// <typeparam name="T">The C# value type associated with the column.</typeparam>
            /// <param name="column">The column whose value is being set.</param>
            /// <param name="value">The value to save.</param>
            /// <exception cref="InvalidOperationException">Thrown if the cursor has not yet retrieved a row using the <c>NextRow()</c> method.</exception>
            public void SetColumnValue<T>(Column<T> column, T value)
            {
                if (!IsOpen)
                {
                    throw new InvalidOperationException("The cursor is not open.");
                }
                if (Row < 0)
                {
                    throw new InvalidOperationException("No rows have been started with a call to NextRow().");
                }
                int offset;
                if (!dataSetInfo.ColumnOffsets.TryGetValue(column, out offset))
                {
                    throw new ArgumentException("Unknown column " + column.Name);
                }
                long pos = (Row - bufferRowIndex) * dataSetInfo.RowSize + offset;
                column.SetValue(buffer, (int)pos, value);
                Dirty();
            }

            /// <summary>
            /// Marks the current set of rows as dirty.
            /// </summary>
            /// <remarks>
            /// Ordinarily <c>SetColumnValue</c> methods will dirty the rows.  However, if one were retrieving
            /// a reference (with an associated method not yet implemented) then this method would need to be called
            /// to indicate that changes to the returned reference require the buffer to be flushed.
            /// </remarks>
            /// <exception cref="InvalidOperationException">Thrown if the cursor has not yet retrieved a row using the <c>NextRow()</c> method.</exception>
            public void Dirty()
            {
                if (_readOnly) throw new InvalidOperationException("Cannot modify a read-only data set.");

                if (!IsOpen)
                {
                    throw new InvalidOperationException("The cursor is not open.");
                }
                if (Row < 0)
                {
                    throw new InvalidOperationException("No rows have been started with a call to NextRow().");
                }
                // Index of the current row within the buffer; Commit uses the same index.
                rowDirty[Row - bufferRowIndex] = true;
            }

            /// <summary>
            /// Commits modified rows so that they will be written with the next flush.
            /// </summary>
            /// <exception cref="InvalidOperationException">Thrown if the cursor has not yet retrieved a row using the <c>NextRow()</c> method.</exception>
            public void Commit()
            {
                // A read-only cursor returns silently rather than throwing, because SetRow and
                // Close call Commit on every cursor that has a current row.
                if (_readOnly) return;
                if (!IsOpen)
                {
                    throw new InvalidOperationException("The cursor is not open.");
                }
                if (Row < 0)
                {
                    throw new InvalidOperationException("No rows have been started with a call to NextRow().");
                }
                rowCommit[Row - bufferRowIndex] = true;
            }

            /// <summary>
            /// Closes the cursor and flushes cached data to long term storage.
            /// </summary>
            public void Close()
            {
                if (IsOpen)
                {
                    if (Row >= 0)
                    {
                        // The current row is committed so its edits are part of the save below.
                        Commit();
                    }
                    SaveBuffer();
                    if (IsAppendable)
                    {
                        // Only appendable cursors change the row count; the setter writes it into
                        // the data set header at once.
                        dataSetInfo.RowCount = RowCount;
                    }
                    // Must be cleared before ReleaseBuffer, which refuses to run while the cursor
                    // is open. A second Close does nothing.
                    IsOpen = false;
                    if (IsAppendable)
                    {
                        calvinProcessor.appendableCursor = null;
                    }
                    ReleaseBuffer();
                }
            }

            protected void ReleaseBuffer()
            {
                if (IsOpen)
                {
                    throw new InvalidOperationException("Cannot release buffer while cursor is still open.");
                }

                if (buffer != null)
                {
                    CalvinProcessor.ReturnBuffer(buffer);
                    buffer = null;
                }
            }

            /// <summary>
            /// Closes the cursor and flushes cached data to long term storage.
            /// </summary>
            public virtual void Dispose()
            {
                try
                {
                    Close();
                }
                finally
                {
                    // Runs even if Close throws, for example on a failed write, so the buffer
                    // still goes back to the pool.
                    IsOpen = false;
                    ReleaseBuffer();
                }
            }

            public void ReleasePooledBuffer()
            {
                // A non-null buffer means the cursor still holds it. Only a pooled buffer whose
                // length is exactly BufferSize is removed.
                if (buffer != null)
                {
                    throw new InvalidOperationException("Cannot release a pooled buffer of an open cursor.");
                }
                CalvinProcessor.ReleasePooledBuffer(BufferSize);
            }

            /// <summary>
            /// Copies the current contents of the cursor to the destination cursor.
            /// </summary>
            /// <remarks>
            /// The current buffer contents of the destination should be reset (i.e., open a new cursor) if
            /// this method is to produce the expected results.
            /// </remarks>
            /// <param name="cursor">The destation cursor.</param>
            public void Copy(IDataSetCursor cursor)
            {
                if (cursor is DataSetCursor)
                {
                    DataSetCursor dataSetCursor = (DataSetCursor)cursor;

                    // Verfiy that the columns are the same
                    if (dataSetInfo.Columns.Count != dataSetCursor.dataSetInfo.Columns.Count)
                    {
                        throw new ArgumentException("Cursor has different number of columns.");
                    }
                    for (int c = 0; c < dataSetInfo.Columns.Count; c++)
                    {
                        IColumn column1 = dataSetInfo.Columns[c];
                        IColumn column2 = dataSetCursor.dataSetInfo.Columns[c];
                        if (column1.Type != column2.Type)
                        {
                            throw new ArgumentException("Column " + c + " has different types: " +
                              Calvin.ToMIMEType(column1.Type) + " and " + Calvin.ToMIMEType(column2.Type) + ".");
                        }
                        if (column1.Size != column2.Size)
                        {
                            throw new ArgumentException("Column " + c + " has different sizes: " +
                              column1.Size + " and " + column2.Size + ".");
                        }
                    }

                    // Resetting commits the source's current row and restarts from the first row.
                    Reset();
                    while (NextRow())
                    {
                        // The appended row is left uninitialized because the whole row is
                        // overwritten below; AppendRow has already marked it dirty.
                        dataSetCursor.AppendRow(false);
                        int bufferRowSize = dataSetInfo.RowSize;
                        int offset = (int)((Row - bufferRowIndex) * bufferRowSize);
                        int dataSetOffset = (int)((dataSetCursor.Row - dataSetCursor.bufferRowIndex) * bufferRowSize);
                        // Both data sets have identical column types and sizes, so their rows are
                        // the same size and a raw byte copy of one row is enough. Example: with
                        // 12-byte rows, source row 5 in a buffer starting at row 4 and destination
                        // row 0 copy bytes 12 to 23 into bytes 0 to 11.
                        Array.Copy(buffer, offset, dataSetCursor.buffer, dataSetOffset, bufferRowSize);
                    }
                }
                else
                {
                    throw new NotImplementedException("Generalized copy logic not yet implemented.");
                }
            }
        } // DataSetCursor

    } // class CalvinProcessor

} // namespace Zensaro.Data.Calvin
