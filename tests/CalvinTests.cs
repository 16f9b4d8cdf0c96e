/*
 * Round-trip tests for the Calvin reading and writing API. WriteSample builds an in-memory file
 * with a header, a parent header, a set holding every column type and a one-column float set. Each
 * test reopens that stream through Open, which rewinds it, and checks headers, column values,
 * cursors, edits, appends, removal, copying or parameter lookup. The later tests check the lower
 * layers on their own: big-endian byte helpers, bit converters, length-prefixed strings, binary
 * readers and writers, and the array and stream helpers. Expected values follow the formulas in
 * WriteSample, so a change there must be carried into AssertSampleRows and the float checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zensaro.Data.Calvin;
using Zensaro.Data.Calvin.BaseFileIO;

namespace Zensaro.Data.Tests
{
    public class CalvinTests
    {
        /// <summary>
        /// Compared with the header's file identifier after writing, after compaction and through
        /// the parameter reader.
        /// </summary>
        private const string FileId = "0f8fad5b-d9cb-469f-a165-70867728950e";
        private static readonly ByteColumn ByteCol = new ByteColumn("byte");
        private static readonly UByteColumn UByteCol = new UByteColumn("ubyte");
        private static readonly ShortColumn ShortCol = new ShortColumn("short");
        private static readonly UShortColumn UShortCol = new UShortColumn("ushort");
        private static readonly IntColumn IntCol = new IntColumn("int");
        private static readonly UIntColumn UIntCol = new UIntColumn("uint");
        private static readonly FloatColumn FloatCol = new FloatColumn("float");
        /// <summary>
        /// The string converter test shows a four-byte length before the characters
        /// (GetAsciiBytes("ab", 5) is 4 + 5 = 9 bytes), so 14 bytes hold ten ASCII characters. The
        /// wide column's 24 bytes hold ten two-byte characters, which is why the edit test expects
        /// cuts at ten characters.
        /// </summary>
        private static readonly StringColumn StringCol = new StringColumn("string", 14);
        private static readonly WStringColumn WStringCol = new WStringColumn("wstring", 24);
        /// <summary>
        /// This order is the column order of set S, so Columns[8] in the reader test is WStringCol.
        /// </summary>
        private static readonly IColumn[] AllColumns = { ByteCol, UByteCol, ShortCol, UShortCol, IntCol, UIntCol, FloatCol, StringCol, WStringCol };

        private static DataHeader Header()
        {
            DataHeader parent = new DataHeader("parent-type");
            parent.Parameters.SetStringParameter("scanner", "S1");
            // The header gets an empty parameter array and one parent; the parameters are added
            // afterwards in the order the first test expects them back.
            DataHeader header = new DataHeader("sample-type", FileId, "2026-12-13T00:00:00Z", "en-US", new IParameter[0], new[] { parent });
            header.Parameters.SetByteParameter("p-byte", -5);
            header.Parameters.SetUByteParameter("p-ubyte", 250);
            header.Parameters.SetShortParameter("p-short", -300);
            header.Parameters.SetUShortParameter("p-ushort", 60000);
            header.Parameters.SetIntParameter("p-int", -70000);
            header.Parameters.SetUIntParameter("p-uint", 4000000000);
            header.Parameters.SetFloatParameter("p-float", 1.5f);
            header.Parameters.SetStringParameter("p-string", "ascii");
            header.Parameters.SetWStringParameter("p-wstring", "wide");
            return header;
        }

        // Group G holds set S (every column type, rows 0..2) and set F (one float column, rows 0..floatRows-1).
        private static MemoryStream WriteSample(int floatRows = 2)
        {
            MemoryStream stream = new MemoryStream();
            CalvinProcessor processor = CalvinProcessor.CreateCalvinData(stream, Header());
            processor.CreateDataGroup("G");
            using (IDataSetCursor cursor = processor.CreateDataSet("G", "S", new IParameter[] { new IntParameter("set-param", 7) }, AllColumns))
            {
                for (int i = 0; i < 3; i++)
                {
                    // Row i stores byte -i, ubyte 200+i, short -1000i, ushort 50000+i, int
                    // -100000i, uint 3000000000+i, float i+0.25, "row"+i and "wide"+i; for i = 2
                    // that is -2, 202, -2000, 50002, -200000, 3000000002 and 2.25.
                    cursor.AppendRow();
                    cursor.SetColumnValue(ByteCol, (sbyte)-i);
                    cursor.SetColumnValue(UByteCol, (byte)(200 + i));
                    cursor.SetColumnValue(ShortCol, (short)(-1000 * i));
                    cursor.SetColumnValue(UShortCol, (ushort)(50000 + i));
                    cursor.SetColumnValue(IntCol, -100000 * i);
                    // 3000000000 is above int.MaxValue, so the uint column is checked with values
                    // an int cannot hold.
                    cursor.SetColumnValue(UIntCol, 3000000000u + (uint)i);
                    cursor.SetColumnValue(FloatCol, i + 0.25f);
                    cursor.SetColumnValue(StringCol, "row" + i);
                    cursor.SetColumnValue(WStringCol, "wide" + i);
                }
            }
            using (IDataSetCursor cursor = processor.CreateDataSet("G", "F", new IParameter[0], new IColumn[] { FloatCol }))
            {
                // With the default of two rows, set F holds 0 and 1, the values most tests expect.
                for (int i = 0; i < floatRows; i++)
                {
                    cursor.AppendRow();
                    cursor.SetColumnValue(FloatCol, i);
                }
            }
            // Rewound so the stream can be read at once; Open rewinds again, because reads and
            // cursors move the position.
            stream.Position = 0;
            return stream;
        }

        private static CalvinProcessor Open(Stream stream, out CalvinData data)
        {
            // Rewinding lets one stream be reopened after edits, so a test sees what was saved to
            // it rather than what a processor holds.
            stream.Position = 0;
            return CalvinProcessor.OpenCalvinData(stream, out data);
        }

        private static void AssertSampleRows(CalvinProcessor processor, string group, string set)
        {
            IDictionary<IColumn, Array> values = processor.ReadColumnValues(group, set);
            Assert.Equal(new sbyte[] { 0, -1, -2 }, values.GetColumnValues(ByteCol));
            Assert.Equal(new byte[] { 200, 201, 202 }, values.GetColumnValues(UByteCol));
            Assert.Equal(new short[] { 0, -1000, -2000 }, values.GetColumnValues(ShortCol));
            Assert.Equal(new ushort[] { 50000, 50001, 50002 }, values.GetColumnValues(UShortCol));
            Assert.Equal(new[] { 0, -100000, -200000 }, values.GetColumnValues(IntCol));
            Assert.Equal(new[] { 3000000000u, 3000000001u, 3000000002u }, values.GetColumnValues(UIntCol));
            Assert.Equal(new[] { 0.25f, 1.25f, 2.25f }, values.GetColumnValues(FloatCol));
            Assert.Equal(new[] { "row0", "row1", "row2" }, values.GetColumnValues(StringCol));
            Assert.Equal(new[] { "wide0", "wide1", "wide2" }, values.GetColumnValues(WStringCol));
        }

        /// <summary>
        /// A fresh processor is opened on each call, so the floats come from the stream's current
        /// bytes.
        /// </summary>
        private static float[] Floats(Stream stream, string group = "G", string set = "F")
        {
            CalvinData data;
            return Open(stream, out data).ReadColumnValues(group, set, FloatCol);
        }

        [Fact]
        public void WrittenFileReadsBackHeaderParametersAndEveryColumnType()
        {
            CalvinData data;
            CalvinProcessor processor = Open(WriteSample(), out data);

            Assert.Equal("sample-type", data.DataHeader.DataTypeIdentifier);
            Assert.Equal(FileId, data.DataHeader.FileIdentifier);
            Assert.Equal("en-US", data.DataHeader.Locale);
            string[] expected = { "p-byte:-5", "p-ubyte:250", "p-short:-300", "p-ushort:60000", "p-int:-70000",
                "p-uint:4000000000", "p-float:1.5", "p-string:ascii", "p-wstring:wide" };
            // Parameters compare as name:value text in insertion order; p-uint reads 4000000000
            // and p-float 1.5, so unsigned and float values keep their types through the file.
            Assert.Equal(expected, data.DataHeader.Parameters.Select(p => p.ToString()));
            Assert.Equal(CalvinType.UShort, data.DataHeader.Parameters["p-ushort"].Type);
            Assert.Equal("S1", data.DataHeader.ParentDataHeaders["parent-type"].Parameters["scanner"].ValueString);
            // ValueObject is boxed, so it equals 7 only if the set parameter reads back as an int.
            Assert.Equal(7, data.DataGroups["G"].DataSets["S"].Parameters["set-param"].ValueObject);
            Assert.Equal(3u, processor.GetDataSetRowCount("G", "S"));
            AssertSampleRows(processor, "G", "S");
        }

        [Fact]
        public void ReaderFindsHeadersGroupsColumnsAndRows()
        {
            CalvinData data;
            CalvinProcessor processor = Open(WriteSample(), out data);

            // Level 0 is the file's own header and level 1 its parent, which is the same object
            // whether found by index or by type identifier.
            Assert.Equal("parent-type", data.DataHeaderLevels[1].DataTypeIdentifier);
            Assert.Same(data.DataHeaderLevels[1], data.DataHeaderLevels["parent-type"]);
            Assert.Same(data.DataHeader, data.DataHeaderLevels[0]);
            Assert.Equal(CalvinType.WString, data.DataGroups["G"].DataSets["S"].Columns["wstring"].Type);
            Assert.Equal(24, data.DataGroups["G"].DataSets["S"].Columns[8].Size);

            // A column list limits the result to those columns: two are asked for, and two come
            // back.
            IDictionary<IColumn, Array> chosen = processor.ReadColumnValues("G", "S", StringCol, IntCol);
            Assert.Equal(2, chosen.Count);
            Assert.Equal(new[] { "row0", "row1", "row2" }, chosen.GetColumnValues(StringCol));
            // Start 1 and end 3 give rows 1 and 2, so the end row is excluded; 1 to 2 below gives
            // row 1 alone, -1000.
            Assert.Equal(new[] { "row1", "row2" }, processor.ReadColumnValues("G", "S", 1, 3, StringCol));
            Assert.Equal(new short[] { -1000 }, processor.ReadColumnValues("G", "S", 1, 2).GetColumnValues(ShortCol));

            // The same overload with 1 and true is read-only in the error test; NextRow advances
            // through all three rows and then returns false, ending the loop.
            using (IDataSetCursor cursor = processor.OpenDataSet("G", "S", 2, true))
            {
                List<string> names = new List<string>();
                List<uint> numbers = new List<uint>();
                while (cursor.NextRow())
                {
                    names.Add((string)cursor.GetColumnValueObject(WStringCol));
                    numbers.Add(cursor.GetColumnValue(UIntCol));
                }
                Assert.Equal(new[] { "wide0", "wide1", "wide2" }, names, StringComparer.Ordinal);
                Assert.Equal(new[] { 3000000000u, 3000000001u, 3000000002u }, numbers);
            }

            Assert.True(processor.HasDataGroup("G"));
            Assert.False(processor.HasDataGroup("H"));
            Assert.True(processor.HasDataSet("G", "F"));
            Assert.False(processor.HasDataSet("G", "X"));
            Assert.False(processor.HasDataSet("H", "F"));
            Assert.Equal(2u, processor.GetDataSetRowCount("G", "F"));
            // Data sets list in creation order, S before F.
            Assert.Equal(new[] { "S", "F" }, processor.GetCalvinData().DataGroups["G"].DataSets.Select(s => s.Name));

            MemoryStream stream = WriteSample();
            // Without the header the test expects the type identifier "null", yet group G and set
            // F still resolve and read back.
            CalvinProcessor noHeader = CalvinProcessor.OpenCalvinData_NoHeader(stream, out data);
            Assert.Equal("null", data.DataHeader.DataTypeIdentifier);
            Assert.Equal(new[] { 0f, 1f }, noHeader.ReadColumnValues("G", "F", FloatCol));
            // The check passes on a stream the processor above has already read, and fails on a
            // two-byte stream.
            Assert.True(CalvinProcessor.IsCalvinFormat(stream));
            Assert.False(CalvinProcessor.IsCalvinFormat(new MemoryStream(new byte[] { 0x89, 0x48 })));
        }

        [Fact]
        public void WritableCursorSavesEditsWithOneRowBuffer()
        {
            MemoryStream stream = WriteSample();
            CalvinData data;
            using (IDataSetCursor cursor = Open(stream, out data).OpenDataSet("G", "F"))
            {
                // OpenDataSet without options gives a writable cursor; setting Row moves it to row
                // 1, and disposing saves the edit, so 1 becomes 9.
                cursor.Row = 1;
                cursor.SetColumnValue(FloatCol, 9f);
            }
            Assert.Equal(new[] { 0f, 9f }, Floats(stream));

            using (IDataSetCursor cursor = Open(stream, out data).OpenDataSet("G", "S"))
            {
                cursor.Row = 0;
                // Text longer than the column holds is cut to ten characters, "longer tha" and
                // "wider than", and rows 1 and 2 stay unchanged.
                cursor.SetColumnValue(StringCol, "longer than ten");
                cursor.SetColumnValue(WStringCol, "wider than ten");
            }
            IDictionary<IColumn, Array> values = Open(stream, out data).ReadColumnValues("G", "S");
            Assert.Equal(new[] { "longer tha", "row1", "row2" }, values.GetColumnValues(StringCol), StringComparer.Ordinal);
            Assert.Equal(new[] { "wider than", "wide1", "wide2" }, values.GetColumnValues(WStringCol), StringComparer.Ordinal);
        }

        [Fact]
        public void WritableCursorSavesEditsInEveryRowOfAMultiRowBuffer()
        {
            MemoryStream stream = WriteSample(7);
            CalvinData data;
            // With four rows buffered, row 0 and row 5 fall in different buffers, so the edit to
            // row 0 must be saved when the cursor moves to row 5 and the row-5 edit on dispose;
            // both show in the result.
            using (IDataSetCursor cursor = Open(stream, out data).OpenDataSet("G", "F", false, 4, false))
            {
                cursor.Row = 0;
                cursor.SetColumnValue(FloatCol, 11f);
                cursor.Row = 5;
                cursor.SetColumnValue(FloatCol, 55f);
            }
            Assert.Equal(new[] { 11f, 1f, 2f, 3f, 4f, 55f, 6f }, Floats(stream));
        }

        [Fact]
        public void AppendableCursorExtendsTheLastDataSet()
        {
            MemoryStream stream = WriteSample();
            CalvinData data;
            // true opens an appendable cursor; F is the last data set, so its new row 2 lands
            // after rows 0 and 1.
            using (IDataSetCursor cursor = Open(stream, out data).OpenDataSet("G", "F", true))
            {
                cursor.AppendRow();
                cursor.SetColumnValue(FloatCol, 2f);
            }
            Assert.Equal(new[] { 0f, 1f, 2f }, Floats(stream));
        }

        [Fact]
        public void AppendableCursorMovesAnEarlierDataSetToTheEndAndCompactShrinksTheFile()
        {
            // A temporary file is needed because CalvinFile.Compact works on a path; the finally
            // block deletes it even when an assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, WriteSample().ToArray());
                using (FileStream stream = File.Open(path, FileMode.Open))
                {
                    CalvinData data;
                    // Appending to S, which is not the last data set, leaves a longer file;
                    // compacting must shrink it again and keep S's four rows, F's rows, the listed
                    // order S then F and the file identifier.
                    using (IDataSetCursor cursor = Open(stream, out data).OpenDataSet("G", "S", true))
                    {
                        cursor.AppendRow();
                        cursor.SetColumnValue(StringCol, "added");
                    }
                }
                long movedLength = new FileInfo(path).Length;

                CalvinFile.Compact(path);

                Assert.True(new FileInfo(path).Length < movedLength);
                using (FileStream stream = File.OpenRead(path))
                {
                    CalvinData data;
                    CalvinProcessor processor = Open(stream, out data);
                    Assert.Equal(new[] { "S", "F" }, data.DataGroups["G"].DataSets.Select(s => s.Name));
                    Assert.Equal(new[] { "row0", "row1", "row2", "added" }, processor.ReadColumnValues("G", "S", StringCol));
                    Assert.Equal(new[] { 0f, 1f }, processor.ReadColumnValues("G", "F", FloatCol));
                    Assert.Equal(FileId, data.DataHeader.FileIdentifier);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RemovedDataSetIsGoneAfterReopen()
        {
            MemoryStream stream = WriteSample();
            CalvinData data;
            // RemoveDataSet works on the stream without a cursor; reopening shows only F left,
            // with its values intact.
            Open(stream, out data).RemoveDataSet("G", "S");
            CalvinProcessor reopened = Open(stream, out data);
            Assert.Equal(new[] { "F" }, data.DataGroups["G"].DataSets.Select(s => s.Name));
            Assert.Equal(new[] { 0f, 1f }, reopened.ReadColumnValues("G", "F", FloatCol));
        }

        [Fact]
        public void CopiesDataSetsAndGroupsIntoAnotherFile()
        {
            CalvinData data;
            CalvinProcessor source = Open(WriteSample(), out data);
            MemoryStream dest = new MemoryStream();
            CalvinProcessor target = CalvinProcessor.CreateCalvinData(dest, new DataHeader("copy"));
            // The copies are made under the same names, renamed to G2/S2, and as every set of G
            // copied into G3; CopyDataGroups then copies the whole file into a second stream.
            source.CopyDataSet("G", "S", target);
            source.CopyDataSet("G", "S", target, "G2", "S2");
            source.CopyDataSets("G", target, "G3");
            MemoryStream whole = new MemoryStream();
            source.CopyDataGroups(CalvinProcessor.CreateCalvinData(whole, new DataHeader("copy")));

            CalvinProcessor copy = Open(dest, out data);
            // Groups list in the order the copies created them.
            Assert.Equal(new[] { "G", "G2", "G3" }, data.DataGroups.Select(g => g.Name));
            Assert.Equal(new[] { "S", "F" }, data.DataGroups["G3"].DataSets.Select(s => s.Name));
            Assert.Equal(7, data.DataGroups["G2"].DataSets["S2"].Parameters["set-param"].ValueObject);
            AssertSampleRows(copy, "G", "S");
            AssertSampleRows(copy, "G2", "S2");
            AssertSampleRows(copy, "G3", "S");
            AssertSampleRows(Open(whole, out data), "G", "S");
            Assert.Equal(new[] { 0f, 1f }, Floats(whole));
        }

        [Fact]
        public void ParameterReaderFindsHeaderAndParentParameters()
        {
            MemoryStream stream = WriteSample();
            IParameter parameter;
            // The identical second lookup checks that searching the same stream again gives the
            // same parameter.
            Assert.True(SpecializedCalvinParameterReader.FindParameter(stream, "p-float", out parameter));
            Assert.Equal(1.5f, parameter.ValueObject);
            Assert.True(SpecializedCalvinParameterReader.FindParameter(stream, "p-float", out parameter));
            Assert.Equal(1.5f, parameter.ValueObject);
            // scanner exists only in the parent header, so the lookup reaches parent parameters
            // too.
            Assert.True(SpecializedCalvinParameterReader.FindParameter(stream, "scanner", out parameter));
            Assert.Equal("S1", parameter.ValueObject);
            // A miss returns false and sets the out parameter to null.
            Assert.False(SpecializedCalvinParameterReader.FindParameter(stream, "absent", out parameter));
            Assert.Null(parameter);

            // A position cached in a longer file lies past the end of a short one.
            DataHeader small = new DataHeader("small");
            small.Parameters.SetFloatParameter("p-float", 2.5f);
            MemoryStream shortFile = new MemoryStream();
            CalvinProcessor.CreateCalvinData(shortFile, small);
            // The long stream is searched first so that whatever position the reader keeps for
            // p-float comes from that file before the short file is searched.
            Assert.True(SpecializedCalvinParameterReader.FindParameter(stream, "p-float", out parameter));
            Assert.True(SpecializedCalvinParameterReader.FindParameter(shortFile, "p-float", out parameter));
            Assert.Equal(2.5f, parameter.ValueObject);

            string fileIdentifier;
            Assert.True(SpecializedCalvinParameterReader.GetFileIdentifier(stream, out fileIdentifier));
            Assert.Equal(FileId, fileIdentifier);
            // A stream of sixteen zero bytes yields false.
            Assert.False(SpecializedCalvinParameterReader.GetFileIdentifier(new MemoryStream(new byte[16]), out fileIdentifier));
        }

        [Fact]
        public void ErrorPathsThrow()
        {
            CalvinData data;
            // Bytes that are not a Calvin file give InvalidDataException, while unknown groups,
            // sets or columns give ArgumentException.
            Assert.Throws<InvalidDataException>(() => CalvinProcessor.OpenCalvinData(new MemoryStream(new byte[] { 1, 2, 3, 4 }), out data));
            CalvinProcessor processor = Open(WriteSample(), out data);
            Assert.Throws<ArgumentException>(() => processor.ReadColumnValues("H", "S"));
            Assert.Throws<ArgumentException>(() => processor.GetDataSetRowCount("G", "X"));
            Assert.Throws<ArgumentException>(() => processor.ReadColumnValues("G", "F", new IntColumn("missing")));
            // After NextRow, both setting a value and appending on a read-only cursor throw
            // InvalidOperationException.
            using (IDataSetCursor readOnly = processor.OpenDataSet("G", "F", 1, true))
            {
                readOnly.NextRow();
                Assert.Throws<InvalidOperationException>(() => readOnly.SetColumnValue(FloatCol, 1f));
                Assert.Throws<InvalidOperationException>(() => readOnly.AppendRow());
            }
            // While one appendable cursor is open, a second one on the same set and any
            // CreateDataSet both throw; the using block closes it before the next checks.
            using (processor.OpenDataSet("G", "F", true))
            {
                Assert.Throws<InvalidOperationException>(() => processor.OpenDataSet("G", "F", true));
                Assert.Throws<InvalidOperationException>(() => processor.CreateDataSet("G", "N", new IParameter[0], AllColumns));
            }
            // An IntColumn size of 2 is too small for an int, and a string parameter declared as
            // Int mismatches its type; both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new IntColumn("small", 2));
            Assert.Throws<ArgumentException>(() => new StringParameter("p", CalvinType.Int, "1"));
            Assert.Throws<ArgumentException>(() => new MismatchedColumn());
        }

        /// <summary>
        /// Declares float storage for an int column, which the Column base constructor rejects, so
        /// its value methods never run.
        /// </summary>
        private class MismatchedColumn : Column<int>
        {
            public MismatchedColumn() : base("mismatch", CalvinType.Float)
            {
            }

            public override int GetValue(byte[] bytes, int index)
            {
                return 0;
            }

            public override void SetValue(byte[] bytes, int index, int value)
            {
            }
        }

        [Fact]
        public void CalvinExtensionMethodsStoreBigEndian()
        {
            byte[] bytes = new byte[16];
            // Calvin values are big-endian: -2 as a short is FF FE, and 0x01020304 lands as
            // 1,2,3,4 at offset 2; GetCalvinShort with no index reads from byte 0, and the same
            // two bytes read unsigned give 0xFFFE, 65534.
            bytes.SetCalvinShort(0, -2);
            bytes.SetCalvinUInt(2, 0x01020304);
            Assert.Equal(new byte[] { 0xFF, 0xFE, 1, 2, 3, 4 }, bytes.Take(6));
            Assert.Equal(-2, bytes.GetCalvinShort());
            Assert.Equal(0x01020304u, bytes.GetCalvinUInt(2));
            Assert.Equal(0xFFFE, bytes.GetCalvinUShort(0));
            bytes.SetCalvinFloat(6, -0.5f);
            Assert.Equal(-0.5f, bytes.GetCalvinFloat(6));
            // Non-ASCII characters check that the one-byte and wide string round trips keep text
            // beyond ASCII.
            bytes.SetCalvinString(0, "Öl");
            Assert.Equal("Öl", bytes.GetCalvinString());
            bytes.SetCalvinWString(4, "日本");
            Assert.Equal("日本", bytes.GetCalvinWString(4));
            // ToMIMEType and ToCalvinType undo each other for Float; an unknown MIME text throws.
            Assert.Equal(CalvinType.Float, CalvinType.Float.ToMIMEType().ToCalvinType());
            Assert.Throws<ArgumentException>(() => "text/unknown".ToCalvinType());
        }

        [Fact]
        public void BitConvertersSwapOnlyWhenEndiannessDiffers()
        {
            // The little-to-big converter writes 0x01020304 as 1,2,3,4, and the big-to-little
            // converter reads it back.
            byte[] big = LittleToBigEndianConverter.Instance.GetBytes(0x01020304);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, big);
            Assert.Equal(0x01020304, BigToLittleEndianConverter.Instance.ToInt32(big, 0));
            Assert.Equal(-1.25, BigToLittleEndianConverter.Instance.ToDouble(LittleToBigEndianConverter.Instance.GetBytes(-1.25), 0));
            // ToNum's index counts values of the type, not bytes: index 1 of shorts starts at byte
            // 2, so bytes 3,4 give 0x0304.
            Assert.Equal(0x0304, BigToLittleEndianConverter.Instance.ToNum<short>(big, 1));
            // The plain CalvinBitConverter matches BitConverter, so it keeps host order.
            Assert.Equal(BitConverter.GetBytes(7L), new CalvinBitConverter().GetBytes(7L));

            Assert.Equal(LittleToBigEndianConverter.Instance.GetBytes(5), LittleToBigEndianConverter.Instance.GetBytes((object)5));
            byte[] target = new byte[4];
            // SetBytes takes a byte offset: 2 puts 0x0102 at bytes 2 and 3 as 1,2; the boxed
            // GetBytes above gives the same bytes as the typed one.
            LittleToBigEndianConverter.Instance.SetBytes(target, 2, (object)(short)0x0102);
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, target);
        }

        [Fact]
        public void StringConverterRoundTripsPrefixedText()
        {
            byte[] wide = CalvinStringConverter.GetBytes("abc");
            // Wide strings carry a four-byte big-endian length, 3 here, then two bytes a
            // character, 0 then 'a'.
            Assert.Equal(new byte[] { 0, 0, 0, 3, 0, (byte)'a' }, wide.Take(6));
            Assert.Equal("abc", CalvinStringConverter.GetString(wide));
            // A larger size pads and a smaller one cuts: "abcdef" in 3 gives "abc", while "ab" in
            // 5 still reads back as "ab".
            Assert.Equal("ab", CalvinStringConverter.GetString(CalvinStringConverter.GetBytes("ab", 5)));
            Assert.Equal("abc", CalvinStringConverter.GetString(CalvinStringConverter.GetBytes("abcdef", 3)));
            Assert.Equal("abc", CalvinStringConverter.GetAsciiString(CalvinStringConverter.GetAsciiBytes("abcdef", 3)));
            byte[] ascii = CalvinStringConverter.GetAsciiBytes("ab", 5);
            // Four length bytes plus five character bytes make 9.
            Assert.Equal(9, ascii.Length);
            Assert.Equal("ab", CalvinStringConverter.GetAsciiString(ascii));
            // RemoveNull keeps only the text before the first NUL.
            Assert.Equal("ab", CalvinStringConverter.RemoveNull("ab\0cd"));
        }

        [Fact]
        public void BinaryWriterAndReaderRoundTrip()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            CalvinBinaryWriter.Write(writer, -7);
            CalvinBinaryWriter.Write(writer, 4000000000u);
            CalvinBinaryWriter.Write(writer, 2.5f);
            CalvinBinaryWriter.WriteString(writer, "name");
            CalvinBinaryWriter.WriteUnicodeString(writer, "wïde");
            CalvinBinaryWriter.Write(writer, new byte[] { 9, 8 });
            // -7 is written as FF FF FF F9, big-endian two's complement.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xF9 }, stream.ToArray().Take(4));

            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            Assert.Equal(-7, CalvinBinaryReader.ReadInt(reader));
            Assert.Equal(4000000000u, CalvinBinaryReader.ReadUInt(reader));
            // ReadValueFloat decodes four raw bytes already taken from the reader, here the 2.5
            // written third.
            Assert.Equal(2.5f, CalvinBinaryReader.ReadValueFloat(reader.ReadBytes(4)));
            Assert.Equal("name", CalvinBinaryReader.ReadString(reader));
            Assert.Equal("wïde", CalvinBinaryReader.ReadUnicodeString(reader));
            Assert.Equal(new byte[] { 9, 8 }, CalvinBinaryReader.ReadValueBytes(reader));
            // The expected swap holds on a little-endian host, where network order reverses all
            // eight bytes.
            Assert.Equal(0x0807060504030201L, CalvinBinaryReader.HostToNetworkOrder(0x0102030405060708L));
        }

        [Fact]
        public void FileOutputAndInputRoundTrip()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            FileOutput.WriteInt8(writer, -3);
            FileOutput.WriteInt16(writer, -300);
            FileOutput.WriteInt32(writer, -70000);
            FileOutput.WriteUInt8(writer, 250);
            FileOutput.WriteUInt16(writer, 60000);
            FileOutput.WriteUInt32(writer, 4000000000);
            FileOutput.WriteFloat(writer, 1.5f);
            // "abc" written with a size of 6 is padded, and the reader still returns "abc".
            FileOutput.WriteString8(writer, "abc", 6);
            FileOutput.WriteString16(writer, "xyz");
            FileOutput.WriteBlob(writer, new byte[] { 1, 2, 3 });
            // A two-byte blob written with size 4 reads back as four bytes, zero-padded, and the
            // blob read returns that length.
            FileOutput.WriteBlob(writer, new byte[] { 1, 2 }, 4);
            // 77 written after the padded fields checks that the reader lands on the right offset
            // after them.
            FileOutput.WriteInt32(writer, 77);
            // The failing write comes after 77, so anything it might leave in the stream is never
            // read.
            Assert.Throws<ApplicationException>(() => FileOutput.WriteString8(writer, "toolong", 2));

            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            Assert.Equal(-3, FileInput.ReadInt8(reader));
            Assert.Equal(-300, FileInput.ReadInt16(reader));
            Assert.Equal(-70000, FileInput.ReadInt32(reader));
            Assert.Equal(250, FileInput.ReadUInt8(reader));
            Assert.Equal(60000, FileInput.ReadUInt16(reader));
            Assert.Equal(4000000000u, FileInput.ReadUInt32(reader));
            Assert.Equal(1.5f, FileInput.ReadFloat(reader));
            Assert.Equal("abc", FileInput.ReadString8(reader));
            Assert.Equal("xyz", FileInput.ReadString16(reader));
            byte[] blob;
            Assert.Equal(3, FileInput.ReadBlob(reader, out blob));
            Assert.Equal(new byte[] { 1, 2, 3 }, blob);
            Assert.Equal(4, FileInput.ReadBlob(reader, out blob));
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, blob);
            Assert.Equal(77, FileInput.ReadInt32(reader));
        }

        [Fact]
        public void DataHelpersReverseReadAndCutStrings()
        {
            byte[] bytes = { 1, 2, 3, 4, 5, 6 };
            // Each group of 2 bytes is swapped in place.
            bytes.ReverseEndianness(2);
            Assert.Equal(new byte[] { 2, 1, 4, 3, 6, 5 }, bytes);
            int[] values = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            // Reverse(4, 5) reverses the five elements from index 4 and leaves 0 to 3 in place.
            values.Reverse(4, 5);
            Assert.Equal(new[] { 0, 1, 2, 3, 8, 7, 6, 5, 4 }, values);
            // FromCString cuts at the first NUL and leaves a string without one unchanged.
            Assert.Equal("ab", "ab\0cd".FromCString());
            Assert.Equal("ab", "ab".FromCString());

            byte[] buffer = new byte[4];
            // ReadAll keeps reading until the count is filled, even from a stream that gives one
            // byte a read; two bytes for a request of four throw EndOfStreamException.
            new TrickleStream(new byte[] { 1, 2, 3, 4 }).ReadAll(buffer, 0, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer);
            Assert.Throws<EndOfStreamException>(() => new TrickleStream(new byte[] { 1, 2 }).ReadAll(buffer, 0, 4));
        }

        // Hands out one byte a read, as a slow stream may.
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] bytes) : base(bytes)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Caps each read at one byte, so any caller must loop to fill a larger request.
                return base.Read(buffer, offset, Math.Min(count, 1));
            }
        }
    }
}
