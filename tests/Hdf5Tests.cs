/*
 * Tests the HDF5 readers against small files that PureHDF writes into a temporary folder for each
 * test. Helper methods build four kinds of file. A reference-model file stores its parameters
 * either as a group of string arrays, optionally with a version attribute, or as one compound
 * table. A result file holds key/value compound tables, and a generic file holds strings, a
 * mixed-type compound and nested groups. Each test opens one file with a reader and asserts what
 * the reader returns, including after a failed open, Close or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using PureHDF;
using Xunit;
using Zensaro.Data.Hdf5;

namespace Zensaro.Data.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own folder and file names never clash between tests.
    /// </summary>
    public class Hdf5Tests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("hdf5-tests").FullName;

        public void Dispose()
        {
            // The recursive flag is needed because the folder still holds the written .h5 files,
            // and deleting a non-empty directory without it throws.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Compound row type for the table form of the parameters, with one row per parameter
        /// string.
        /// </summary>
        private struct ParameterRow
        {
            public int Index;
            public string Parameter;
        }

        /// <summary>
        /// The lowercase field names are the column names that the result-reader test expects back
        /// as "key", "val" and "type".
        /// </summary>
        private struct KeyVal
        {
            public string key;
            public string val;
            public int type;
        }

        /// <summary>
        /// Has one field per numeric kind (signed and unsigned, 8 to 64 bits, integer and float)
        /// plus two strings, so that column typing can be checked field by field.
        /// </summary>
        private struct Mixed
        {
            public int count;
            public uint flags;
            public float ratio;
            public double weight;
            public sbyte small;
            public string name;
            /// <summary>
            /// This attribute only takes effect because GenericFile passes a mapper that reads it.
            /// For "name" the mapper returns null.
            /// </summary>
            [H5StringLength(8)]
            public string code;
        }

        /// <summary>
        /// The first array mixes '#'- and '%'-wrapped entries, one entry without '=' and one with
        /// two. The tests expect the wrappers stripped and both malformed entries dropped. Of the 8
        /// entries, 6 parameters remain, and the array type comes from this array, not from the
        /// second array's duplicate key.
        /// </summary>
        private static readonly string[] FirstParameters = { "#zensaro-array-type=GenomeWideSNP_6#", "%uuid=0001%", "gain=2.5", "no-equals", "a=b=c" };
        private static readonly string[] SecondParameters = { "zensaro-array-type=second", "zensaro-algorithm-param-netaffx-build=33", "zensaro-algorithm-param-option-annotation-file=na33.db" };

        /// <summary>
        /// Falls back to default write options when none are given and returns the path for the
        /// reader to open.
        /// </summary>
        private string Write(string name, H5File file, H5WriteOptions options = null)
        {
            string path = Path.Combine(folder, name);
            file.Write(path, options ?? new H5WriteOptions());
            return path;
        }

        /// <summary>
        /// The only difference between the APT1 and APT1.5 layouts is the root version attribute.
        /// The file names differ so both variants can sit in one folder.
        /// </summary>
        private string RefModelWithParameterGroup(bool withVersion)
        {
            H5File file = new H5File
            {
                ["CopyNumber"] = new H5Group { ["Parameters"] = new H5Group { ["a"] = FirstParameters, ["b"] = SecondParameters } },
            };
            if (withVersion)
            {
                file.Attributes["hdf5-version"] = "1.5";
            }
            return Write(withVersion ? "apt15.h5" : "apt1.h5", file);
        }

        private string RefModelWithParameterTable()
        {
            // Joins both arrays into one 8-row table indexed 0 to 7, so that the table layout
            // carries the same parameters and one theory can assert identical values.
            ParameterRow[] rows = FirstParameters.Concat(SecondParameters).Select((p, i) => new ParameterRow { Index = i, Parameter = p }).ToArray();
            return Write("apt2.h5", new H5File { ["CopyNumber"] = new H5Group { ["Parameters"] = rows } });
        }

        private string ResultFile()
        {
            // "name" appears twice. The test expects the lookup scoped to this group to return
            // "last", the later row. Type codes 17 and 7 are expected to come back as "string8"
            // and "float32", while 35 and 40 stay as plain numbers.
            KeyVal[] setInfo =
            {
                new KeyVal { key = "name", val = "first", type = 17 },
                new KeyVal { key = "ratio", val = "0.5", type = 7 },
                new KeyVal { key = "dynamic", val = "d", type = 35 },
                new KeyVal { key = "custom", val = "c", type = 40 },
                new KeyVal { key = "name", val = "last", type = 17 },
            };
            // A second group with its own "name". The test expects an unscoped lookup to return
            // this group's value, and the parameter count to be 5 + 1 = 6, duplicates included.
            KeyVal[] other = { new KeyVal { key = "name", val = "other", type = 17 } };
            return Write("result.h5", new H5File
            {
                ["Dset_IO_HDF5_Gdh"] = new H5Group
                {
                    ["sfield_PA_setinfo"] = new H5Group { ["_&keyvals"] = setInfo },
                    ["other"] = new H5Group { ["_&keyvals"] = other },
                },
            });
        }

        private string GenericFile()
        {
            // The edge values are deliberate. The flags value 4000000000 is above int.MaxValue and
            // so needs a uint column. The weight 1e10 must print as "10000000000". The code
            // "CDEFGH" has 6 characters and fits the 8-character field.
            Mixed[] mixed =
            {
                new Mixed { count = -7, flags = 4000000000, ratio = 0.5f, weight = 2.25, small = -1, name = "alpha", code = "AB" },
                new Mixed { count = 8, flags = 1, ratio = -1.5f, weight = 1e10, small = 100, name = "beta", code = "CDEFGH" },
            };
            // The mapper gives only fields carrying H5StringLength a fixed length, here "code"
            // with 8 characters.
            return Write("generic.h5", new H5File
            {
                ["strings"] = new[] { "x", "yy", "zzz" },
                ["group"] = new H5Group { ["mixed"] = mixed, ["sub"] = new H5Group { ["values"] = new[] { 1, -2, 3 } } },
            }, new H5WriteOptions(FieldStringLengthMapper: field => field.GetCustomAttribute<H5StringLengthAttribute>()?.Length));
        }

        [Theory]
        [InlineData(0, Hdf5FileType.APT1_REF_MODEL)]
        [InlineData(1, Hdf5FileType.APT1_5_REF_MODEL)]
        [InlineData(2, Hdf5FileType.APT2_REF_MODEL)]
        public void RefModelReaderReadsEachLayoutsParameters(int layout, Hdf5FileType expected)
        {
            // Layout 2 picks the table form, and layouts 0 and 1 pick the group form without or
            // with the version attribute.
            string path = layout == 2 ? RefModelWithParameterTable() : RefModelWithParameterGroup(layout == 1);
            Hdf5RefModelReader reader = new Hdf5RefModelReader();
            // Starting at UNKNOWN shows that Open reports the detected type through the ref
            // argument.
            Hdf5FileType type = Hdf5FileType.UNKNOWN;

            Assert.True(reader.Open(path, ref type));
            Assert.Equal(expected, type);
            Assert.Equal(expected, reader.FileType);
            Assert.Equal("GenomeWideSNP_6", reader.ArrayType);
            Assert.Equal("GenomeWideSNP_6", reader.GetParameterValue("zensaro-array-type"));
            Assert.Equal("33", reader.NetAffxVersion);
            Assert.Equal("na33.db", reader.AnnotationFile);
            Assert.Equal("0001", reader.GetUuid());
            Assert.Equal("2.5", reader.GetParameterValue("gain"));
            Assert.True(reader.ContainParameter("gain"));
            Assert.False(reader.ContainParameter("no-equals"));
            // "a=b=c" is not treated as key "a" with value "b=c". The lookup returns null.
            Assert.Null(reader.GetParameterValue("a"));
            Assert.Equal(6, reader.GetAllParameters().Count);

            // After Close, lookups return false or null instead of throwing.
            reader.Close();
            Assert.False(reader.ContainParameter("gain"));
            Assert.Null(reader.GetAllParameters());
        }

        [Fact]
        public void RefModelReaderRefusesResultAndPlainFiles()
        {
            using (Hdf5RefModelReader reader = new Hdf5RefModelReader())
            {
                // Starts at a non-UNKNOWN value so the test can see each refused Open resetting
                // it.
                Hdf5FileType type = Hdf5FileType.APT2_REF_MODEL;
                Assert.False(reader.Open(ResultFile(), ref type));
                Assert.Equal(Hdf5FileType.UNKNOWN, type);
                Assert.False(reader.Open(GenericFile(), ref type));
                Assert.Equal(Hdf5FileType.UNKNOWN, type);
                // A failed Open leaves no parameters behind to look up.
                Assert.Null(reader.GetParameterValue("name"));
            }
        }

        [Fact]
        public void ResultReaderReadsKeyValueTablesNamedAfterTheirGroups()
        {
            using (Hdf5ResultFileReader reader = new Hdf5ResultFileReader())
            {
                // A reference-model file is refused before the result file is accepted by the same
                // reader instance.
                Assert.False(reader.Open(RefModelWithParameterGroup(false)));
                Assert.True(reader.Open(ResultFile()));
                Assert.Equal(Hdf5FileType.APT2_RESULT, reader.FileType);

                DataTable table = reader.GetParameterTable("sfield_PA_setinfo");
                Assert.Equal(new[] { "key", "val", "type" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Traces the five setInfo rows in order: 17 gives "string8", 7 gives "float32", 35
                // and 40 pass through, and 17 gives "string8".
                Assert.Equal(new[] { "string8", "float32", "35", "40", "string8" }, table.Rows.Cast<DataRow>().Select(r => r["type"].ToString()));
                // The expected order puts "other" first, although ResultFile adds
                // "sfield_PA_setinfo" first.
                Assert.Equal(new[] { "other", "sfield_PA_setinfo" }, reader.GetParameterDataSet().Tables.Cast<DataTable>().Select(t => t.TableName));
                Assert.Null(reader.GetParameterTable("missing"));

                // An unscoped lookup finds "other" rather than either value from setinfo.
                Assert.Equal("other", reader.GetParameterValue("name"));
                Assert.Equal("last", reader.GetParameterValue("name", "sfield_PA_setinfo"));
                Assert.Equal("0.5", reader.GetParameterValue("ratio"));
                Assert.True(reader.ContainParameter("name", "other"));
                Assert.False(reader.ContainParameter("absent", "other"));
                Assert.False(reader.ContainParameter("absent"));
                Assert.Equal(6, reader.GetAllParameters().Count);
                Assert.Equal(new KeyValuePair<string, string>("name", "other"), reader.GetAllParameters("other").Single());
            }
        }

        [Fact]
        public void GenericReaderListsGroupsAndReadsDataSets()
        {
            Hdf5GenericFileReader reader = new Hdf5GenericFileReader();
            // The generic reader is expected to overwrite the passed type with UNKNOWN.
            Hdf5FileType type = Hdf5FileType.APT2_RESULT;
            Assert.True(reader.Open(GenericFile(), ref type));
            Assert.Equal(Hdf5FileType.UNKNOWN, type);
            Assert.Equal(Hdf5FileType.UNKNOWN, reader.FileType);

            Assert.True(reader.ContainsDataGroup("sub"));
            Assert.False(reader.ContainsDataGroup("nope"));
            // The root is listed as "/", and nested groups are listed by their own name, including
            // "sub" under "group".
            Assert.Equal(new[] { "/", "group", "sub" }, reader.GetAllDataGroups());
            // The list of subgroups starts with the queried group itself. An unknown group gives
            // null rather than an empty list.
            Assert.Equal(new[] { "group", "sub" }, reader.GetAllSubGroups("group"));
            Assert.Null(reader.GetAllSubGroups("nope"));

            // Datasets at the root are addressed with "/" as the group.
            DataTable strings = reader.ReadDataTable("/", "strings");
            Assert.Equal(new[] { "x", "yy", "zzz" }, strings.Rows.Cast<DataRow>().Select(r => (string)r[0]), StringComparer.Ordinal);
            Assert.Equal(3, reader.GetDataSetTableRowCount("/", "strings"));

            DataTable mixed = reader.ReadDataTable("group", "mixed");
            Assert.Equal(new[] { "count", "flags", "ratio", "weight", "small", "name", "code" }, mixed.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // ReadDataTable turns every value into a string, so 1e10 is expected as "10000000000"
            // and the uint keeps all its digits.
            Assert.Equal(new[] { "-7", "4000000000", "0.5", "2.25", "-1", "alpha", "AB" }, mixed.Rows[0].ItemArray.Cast<string>(), StringComparer.Ordinal);
            Assert.Equal(new[] { "8", "1", "-1.5", "10000000000", "100", "beta", "CDEFGH" }, mixed.Rows[1].ItemArray.Cast<string>(), StringComparer.Ordinal);

            SimpleTable simple = reader.ReadDataTableToSimpleTable("group", "mixed");
            // SimpleTable rows keep the numeric values instead of strings.
            Assert.Equal(new object[] { -7, 4000000000u, 0.5f, 2.25, -1 }, simple.Rows[0].Take(5));
            Assert.Equal(new[] { "alpha", "AB" }, simple.Rows[0].Skip(5).Cast<string>(), StringComparer.Ordinal);
            Assert.Equal("mixed", simple.TableName);

            // By default the search recurses, so "values" inside "sub" is collected along with
            // "mixed".
            Assert.Equal(new[] { "mixed", "values" }, reader.ReadDataSet("group").Tables.Cast<DataTable>().Select(t => t.TableName));
            // With recursion off, "group" yields no tables while the dataset name "mixed" yields
            // exactly one.
            Assert.Empty(reader.ReadDataSet("group", false).Tables);
            Assert.Single(reader.ReadDataSet("mixed", false).Tables);
            // From the root, the nested datasets are expected before the root's own "strings".
            Assert.Equal(new[] { "mixed", "values", "strings" }, reader.ReadDataSetToSimpleTableSet("/").Tables.Select(t => t.TableName));
            Assert.Equal(new object[] { 1, -2, 3 }, reader.ReadDataSetToSimpleTableSet("values", false).Tables.Single().Rows.Select(r => r[0]));
            Assert.Equal(new[] { "1", "-2", "3" }, reader.ReadDataTable("sub", "values").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // Dispose is called directly here so the test can show that a read afterwards returns
            // null.
            reader.Dispose();
            Assert.Null(reader.ReadDataTable("/", "strings"));
        }

        [Fact]
        public void GenericReaderTypesColumnsByClassSignAndSize()
        {
            using (Hdf5GenericFileReader reader = new Hdf5GenericFileReader())
            {
                Assert.True(reader.Open(GenericFile()));
                // Column types follow each field's class, sign and size, and both string fields
                // come back as string.
                DataTable mixed = reader.ReadDataTableWithTypes("group", "mixed");
                Assert.Equal(new[] { typeof(int), typeof(uint), typeof(float), typeof(double), typeof(sbyte), typeof(string), typeof(string) },
                    mixed.Columns.Cast<DataColumn>().Select(c => c.DataType));
                Assert.Equal(new object[] { -7, 4000000000u, 0.5f, 2.25, (sbyte)-1 }, mixed.Rows[0].ItemArray.Take(5));
                Assert.Equal(new[] { "alpha", "AB" }, mixed.Rows[0].ItemArray.Skip(5).Cast<string>(), StringComparer.Ordinal);
                Assert.Equal(new object[] { 1, -2, 3 }, reader.ReadDataTableWithTypes("sub", "values").Rows.Cast<DataRow>().Select(r => r[0]));
            }
        }

        [Fact]
        public void GenericReaderReadsFixedLengthStringDataSets()
        {
            // DefaultStringLength 8 writes these as fixed-length strings. The test expects "one"
            // and "three" back without padding and the empty element still empty.
            string path = Write("fixed.h5", new H5File { ["codes"] = new[] { "one", "three", "" } }, new H5WriteOptions(DefaultStringLength: 8));
            using (Hdf5GenericFileReader reader = new Hdf5GenericFileReader())
            {
                Assert.True(reader.Open(path));
                Assert.Equal(new[] { "one", "three", "" }, reader.ReadDataTable("/", "codes").Rows.Cast<DataRow>().Select(r => (string)r[0]), StringComparer.Ordinal);
                Assert.Equal(new[] { "one", "three", "" }, reader.ReadDataTableToSimpleTable("/", "codes").Rows.Select(r => (string)r[0]), StringComparer.Ordinal);
            }
        }

        [Fact]
        public void GenericReaderCountsEveryElementOfATwoDimensionalDataSet()
        {
            // A 3×2 array. The reader is expected to flatten it in row order into six one-column
            // rows.
            string path = Write("matrix.h5", new H5File { ["matrix"] = new[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } } });
            using (Hdf5GenericFileReader reader = new Hdf5GenericFileReader())
            {
                Assert.True(reader.Open(path));
                Assert.Equal(6, reader.GetDataSetTableRowCount("/", "matrix"));
                Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, reader.ReadDataTable("/", "matrix").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
                Assert.Equal(new object[] { 1, 2, 3, 4, 5, 6 }, reader.ReadDataTableWithTypes("/", "matrix").Rows.Cast<DataRow>().Select(r => r[0]));
                Assert.Equal(new object[] { 1, 2, 3, 4, 5, 6 }, reader.ReadDataTableToSimpleTable("/", "matrix").Rows.Select(r => r[0]));
            }
        }

        [Fact]
        public void OpenRefusesMissingAndNonHdf5Files()
        {
            string text = Path.Combine(folder, "plain.txt");
            // Exists but is not HDF5, so Open must fail on the content and not only on a missing
            // path.
            File.WriteAllText(text, "not an HDF5 file");
            using (Hdf5GenericFileReader reader = new Hdf5GenericFileReader())
            {
                Assert.False(reader.Open(Path.Combine(folder, "missing.h5")));
                Assert.False(reader.Open(text));
                // After failed opens, group listing returns null.
                Assert.Null(reader.GetAllDataGroups());
            }
        }
    }
}
