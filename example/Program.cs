/*
 * Prints the contents of one Calvin or HDF5 file named on the command line. Main opens the path,
 * and if the stream passes the Calvin check it prints the header, its parameters and parent
 * headers, then the rows of every data set. Otherwise the path goes to the generic HDF5 reader.
 * For a known file type that reader's output also includes the file's parameters, and it always
 * lists every table found under the root. Exit code 2 means wrong usage, 1 a file that neither
 * reader accepts, and 0 success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zensaro.Data.Calvin;
using Zensaro.Data.Hdf5;

namespace Zensaro.Data.Example
{
    /// <summary>
    /// Prints what Zensaro.Data reads from a Calvin or an HDF5 file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
                return 2;
            }

            // The existence check keeps File.OpenRead from throwing on a missing path; such a path
            // skips the Calvin check and goes straight to the HDF5 attempt.
            if (File.Exists(args[0]))
            {
                // The stream is disposed when this block ends, so a file that is not Calvin is
                // closed before the HDF5 reader opens it again by name.
                using (FileStream stream = File.OpenRead(args[0]))
                {
                    if (CalvinProcessor.IsCalvinFormat(stream))
                    {
                        PrintCalvin(stream);
                        return 0;
                    }
                }
            }

            using (Hdf5GenericFileReader reader = new Hdf5GenericFileReader())
            {
                if (!reader.Open(args[0]))
                {
                    Console.WriteLine(args[0] + " is neither a Calvin file nor an HDF5 file.");
                    return 1;
                }
                PrintHdf5(args[0], reader);
            }
            return 0;
        }

        private static void PrintCalvin(Stream stream)
        {
            CalvinData data;
            // OpenCalvinData fills data with the headers and the group layout, while the returned
            // processor reads row values from the same stream, which stays open because
            // PrintCalvin runs inside Main's using block.
            CalvinProcessor processor = CalvinProcessor.OpenCalvinData(stream, out data);
            Console.WriteLine("Data type: " + data.DataHeader.DataTypeIdentifier);
            Console.WriteLine("File identifier: " + data.DataHeader.FileIdentifier);
            foreach (IParameter parameter in data.DataHeader.Parameters)
            {
                Console.WriteLine("  " + parameter);
            }
            foreach (DataHeader parent in data.DataHeader.ParentDataHeaders)
            {
                Console.WriteLine("Parent header: " + parent.DataTypeIdentifier);
            }

            foreach (DataGroup group in data.DataGroups)
            {
                foreach (DataSet set in group.DataSets)
                {
                    uint rowCount = processor.GetDataSetRowCount(group.Name, set.Name);
                    Console.WriteLine("Data set " + group.Name + "/" + set.Name + ": " + rowCount + " rows");
                    // Without a column list every column of the set comes back, each as an array
                    // of row values keyed by its column, so each cell is found by column and row
                    // index.
                    IDictionary<IColumn, Array> values = processor.ReadColumnValues(group.Name, set.Name);
                    Console.WriteLine("  " + string.Join("\t", set.Columns.Select(column => column.Name)));
                    for (int row = 0; row < rowCount; row++)
                    {
                        Console.WriteLine("  " + string.Join("\t", set.Columns.Select(column => values[column].GetValue(row))));
                    }
                }
            }
        }

        private static void PrintHdf5(string fileName, Hdf5GenericFileReader reader)
        {
            Console.WriteLine("HDF5 file type: " + reader.FileType);
            Hdf5Reader parameterReader = null;
            // APT2_RESULT files get the result reader and any other recognised type the
            // reference-model reader; an UNKNOWN type prints no parameters, only tables.
            if (reader.FileType == Hdf5FileType.APT2_RESULT)
            {
                parameterReader = new Hdf5ResultFileReader();
            }
            else if (reader.FileType != Hdf5FileType.UNKNOWN)
            {
                parameterReader = new Hdf5RefModelReader();
            }
            if (parameterReader != null)
            {
                // The using statement disposes the parameter reader, a second handle on the same
                // file, before the tables are read through the generic reader.
                using (parameterReader)
                {
                    parameterReader.Open(fileName);
                    foreach (KeyValuePair<string, string> parameter in parameterReader.GetAllParameters())
                    {
                        Console.WriteLine("  " + parameter.Key + "=" + parameter.Value);
                    }
                }
            }

            foreach (SimpleTable table in reader.ReadDataSetToSimpleTableSet("/").Tables)
            {
                Console.WriteLine("Data set " + table.TableName + ": " + table.Rows.Count + " rows");
                Console.WriteLine("  " + string.Join("\t", table.Columns));
                foreach (object[] row in table.Rows)
                {
                    Console.WriteLine("  " + string.Join("\t", row));
                }
            }
        }
    }
}
