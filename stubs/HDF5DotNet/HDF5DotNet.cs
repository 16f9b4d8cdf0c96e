// A stand-in for HDF5DotNet, the Windows-only wrapper of the HDF5 library, built on PureHDF.
// It holds only the types and members that Zensaro.Data's HDF5 readers call, and reads the
// files through the NuGet package PureHDF, so it runs wherever .NET runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PureHDF;
using PureHDF.VOL.Native;

namespace HDF5DotNet
{
    public class H5FileId
    {
        internal NativeFile File;
    }

    public class H5GroupId
    {
        internal NativeFile File;
        internal IH5Group Group;
        internal string[] Names;
    }

    public class H5DataSetId
    {
        internal IH5Dataset DataSet;
        // The unmanaged copies of the variable-length strings that read handed out.
        internal readonly List<IntPtr> Strings = new List<IntPtr>();
    }

    public class H5DataSpaceId
    {
        internal long[] Dims;
    }

    /// <summary>
    /// A data type as the caller's memory sees it: a variable-length string is a pointer, and a
    /// compound's members are moved by the change in size of the members before them.
    /// </summary>
    public class H5DataTypeId
    {
        internal H5T.H5TClass Class;
        internal int Size;
        internal bool Signed;
        internal bool VariableString;
        internal readonly List<(string Name, int Offset, H5DataTypeId Type)> Members = new List<(string Name, int Offset, H5DataTypeId Type)>();
    }

    public class H5AttributeId
    {
    }

    public class H5AttributeInfo
    {
    }

    public class H5Array<T>
    {
        internal readonly T[] Data;

        public H5Array(T[] data)
        {
            Data = data;
        }
    }

    public enum H5GType
    {
        UNKNOWN,
        GROUP,
        DATASET,
    }

    public class ObjectInfo
    {
        public H5GType objectType;
    }

    public class TableInfo
    {
        public long nFields;
    }

    public enum H5IndexType
    {
        CRT_ORDER,
    }

    public enum H5IterationOrder
    {
        INCREASING,
    }

    public enum H5IterationResult
    {
        CONTINUE,
    }

    public delegate H5IterationResult H5AIterateCallback(H5AttributeId attributeId, string attributeName, H5AttributeInfo info, object data);

    public static class H5F
    {
        public enum OpenMode
        {
            ACC_RDONLY,
        }

        /// <summary>
        /// Gives null for a missing file or one that is not HDF5.
        /// </summary>
        public static H5FileId open(string fileName, OpenMode mode)
        {
            // Any failure gives null here, unlike HDF5DotNet, whose H5F.open throws an exception
            // when the file cannot be opened.
            try
            {
                return new H5FileId { File = H5File.OpenRead(fileName) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void close(H5FileId fileId)
        {
            fileId.File.Dispose();
        }
    }

    public static class H5G
    {
        public static H5GroupId open(H5FileId fileId, string groupName)
        {
            return new H5GroupId { File = fileId.File, Group = fileId.File.Group(groupName) };
        }

        /// <summary>
        /// Closing does nothing in this stub, while HDF5DotNet releases the group's identifier;
        /// H5S.close and H5T.close are empty in the same way.
        /// </summary>
        public static void close(H5GroupId groupId)
        {
        }

        /// <summary>
        /// The name is absolute ("/a/b") or relative to the group.
        /// </summary>
        public static ObjectInfo getObjectInfo(H5GroupId groupId, string objectName, bool followLink)
        {
            IH5Object item = (objectName.StartsWith("/") ? groupId.File : groupId.Group).Get(objectName);
            return new ObjectInfo { objectType = item is IH5Group ? H5GType.GROUP : item is IH5Dataset ? H5GType.DATASET : H5GType.UNKNOWN };
        }

        public static long getNumObjects(H5GroupId groupId)
        {
            return ObjectNames(groupId).Length;
        }

        public static string getObjectNameByIndex(H5GroupId groupId, ulong index)
        {
            return ObjectNames(groupId)[index];
        }

        // HDF5 indexes a group's members by name, in increasing order.
        private static string[] ObjectNames(H5GroupId groupId)
        {
            return groupId.Names ?? (groupId.Names = groupId.Group.Children().Select(child => child.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray());
        }
    }

    public static class H5A
    {
        /// <summary>
        /// indexType and order are ignored and attributes come in the order PureHDF lists them; the
        /// callback's result is not checked, whereas HDF5DotNet stops iterating on a result other
        /// than CONTINUE.
        /// </summary>
        public static void iterate(H5GroupId groupId, H5IndexType indexType, H5IterationOrder order, ref long index, H5AIterateCallback callback, object data)
        {
            foreach (IH5Attribute attribute in groupId.Group.Attributes().Skip((int)index))
            {
                index++;
                callback(new H5AttributeId(), attribute.Name, new H5AttributeInfo(), data);
            }
        }
    }

    public static class H5D
    {
        public static H5DataSetId open(H5FileId fileId, string dataSetName)
        {
            return new H5DataSetId { DataSet = fileId.File.Dataset(dataSetName) };
        }

        public static void close(H5DataSetId dataSetId)
        {
            foreach (IntPtr text in dataSetId.Strings)
            {
                Marshal.FreeHGlobal(text);
            }
            dataSetId.Strings.Clear();
        }

        public static H5DataTypeId getType(H5DataSetId dataSetId)
        {
            return H5T.FromPureHdf(dataSetId.DataSet.Type);
        }

        public static H5DataSpaceId getSpace(H5DataSetId dataSetId)
        {
            return new H5DataSpaceId { Dims = dataSetId.DataSet.Space.Dimensions.Select(dim => (long)dim).ToArray() };
        }

        /// <summary>
        /// Fills the buffer with the records laid out as the memory type describes them: numbers
        /// little-endian, fixed-length strings as their bytes, and each variable-length string as a
        /// pointer to an unmanaged copy of its text, freed when the data set is closed.
        /// </summary>
        public static void read(H5DataSetId dataSetId, H5DataTypeId memTypeId, H5Array<byte> buffer)
        {
            byte[] target = buffer.Data;
            if (memTypeId.Class == H5T.H5TClass.COMPOUND)
            {
                Dictionary<string, object>[] records = dataSetId.DataSet.Read<Dictionary<string, object>[]>();
                for (int i = 0; i < Math.Min(records.Length, target.Length / memTypeId.Size); i++)
                {
                    foreach (var member in memTypeId.Members)
                    {
                        Encode(dataSetId, records[i][member.Name], member.Type, target, i * memTypeId.Size + member.Offset);
                    }
                }
            }
            else if (memTypeId.Class == H5T.H5TClass.STRING)
            {
                string[] texts = dataSetId.DataSet.Read<string[]>();
                for (int i = 0; i < Math.Min(texts.Length, target.Length / memTypeId.Size); i++)
                {
                    Encode(dataSetId, texts[i], memTypeId, target, i * memTypeId.Size);
                }
            }
            else
            {
                byte[] raw = dataSetId.DataSet.Read<byte[]>();
                Array.Copy(raw, target, Math.Min(raw.Length, target.Length));
            }
        }

        private static void Encode(H5DataSetId dataSetId, object value, H5DataTypeId type, byte[] target, int offset)
        {
            byte[] bytes;
            switch (type.Class)
            {
                case H5T.H5TClass.INTEGER:
                    bytes = BitConverter.GetBytes(value is ulong ? (ulong)value : (ulong)Convert.ToInt64(value));
                    break;
                case H5T.H5TClass.FLOAT:
                    bytes = type.Size == sizeof(float) ? BitConverter.GetBytes(Convert.ToSingle(value)) : BitConverter.GetBytes(Convert.ToDouble(value));
                    break;
                case H5T.H5TClass.STRING:
                    if (type.VariableString)
                    {
                        IntPtr text = Marshal.StringToHGlobalAnsi((string)value);
                        dataSetId.Strings.Add(text);
                        bytes = IntPtr.Size == sizeof(long) ? BitConverter.GetBytes(text.ToInt64()) : BitConverter.GetBytes(text.ToInt32());
                    }
                    else
                    {
                        bytes = Encoding.UTF8.GetBytes((string)value);
                    }
                    break;
                default:
                    return;
            }
            Array.Copy(bytes, 0, target, offset, Math.Min(bytes.Length, type.Size));
        }
    }

    public static class H5S
    {
        public static long[] getSimpleExtentDims(H5DataSpaceId spaceId)
        {
            return spaceId.Dims;
        }

        public static void close(H5DataSpaceId spaceId)
        {
        }
    }

    public static class H5TB
    {
        public static TableInfo getTableInfo(H5FileId fileId, string tableName)
        {
            IH5Dataset table = fileId.File.Dataset(tableName);
            return new TableInfo
            {
                nFields = table.Type.Compound.Members.Length,
            };
        }
    }

    public static class H5T
    {
        // The numbers are HDF5's, which PureHDF's H5DataTypeClass shares.
        public enum H5TClass
        {
            INTEGER = 0,
            FLOAT = 1,
            TIME = 2,
            STRING = 3,
            BITFIELD = 4,
            OPAQUE = 5,
            COMPOUND = 6,
            REFERENCE = 7,
            ENUM = 8,
            VLEN = 9,
            ARRAY = 10,
        }

        public enum Sign
        {
            ERROR = -1,
            NONE = 0,
            TWOS_COMPLEMENT = 1,
        }

        public enum Order
        {
            LE,
            BE,
            NONE,
        }

        public enum Direction
        {
            ASCEND,
        }

        public enum CreateClass
        {
            COMPOUND,
        }

        internal static H5DataTypeId FromPureHdf(IH5DataType type)
        {
            H5DataTypeId typeId = new H5DataTypeId { Class = (H5TClass)(int)type.Class, Size = type.Size };
            if (type.Class == H5DataTypeClass.FixedPoint)
            {
                typeId.Signed = type.FixedPoint.IsSigned;
            }
            else if (type.Class == H5DataTypeClass.VariableLength && type.VariableLength.BaseType.Size == 1)
            {
                // A variable-length sequence of one-byte characters is a variable-length string.
                typeId.Class = H5TClass.STRING;
                typeId.VariableString = true;
                typeId.Size = IntPtr.Size;
            }
            else if (type.Class == H5DataTypeClass.Compound)
            {
                int shift = 0;
                foreach (CompoundMember member in type.Compound.Members.OrderBy(member => member.Offset))
                {
                    H5DataTypeId memberType = FromPureHdf(member.Type);
                    typeId.Members.Add((member.Name, member.Offset + shift, memberType));
                    shift += memberType.Size - member.Type.Size;
                }
                typeId.Size += shift;
            }
            return typeId;
        }

        // The types already are as the memory holds them.
        public static H5DataTypeId getNativeType(H5DataTypeId typeId, Direction direction)
        {
            return typeId;
        }

        public static H5TClass getClass(H5DataTypeId typeId)
        {
            return typeId.Class;
        }

        public static int getSize(H5DataTypeId typeId)
        {
            return typeId.Size;
        }

        public static bool isVariableString(H5DataTypeId typeId)
        {
            return typeId.VariableString;
        }

        public static H5DataTypeId create(CreateClass createClass, int size)
        {
            return new H5DataTypeId { Class = H5TClass.COMPOUND, Size = size };
        }

        public static void insert(H5DataTypeId typeId, string name, int offset, H5DataTypeId fieldType)
        {
            typeId.Members.Add((name, offset, fieldType));
        }

        public static int getMemberOffset(H5DataTypeId typeId, int index)
        {
            return typeId.Members[index].Offset;
        }

        public static string getMemberName(H5DataTypeId typeId, int index)
        {
            return typeId.Members[index].Name;
        }

        public static H5DataTypeId getMemberType(H5DataTypeId typeId, int index)
        {
            return typeId.Members[index].Type;
        }

        public static H5TClass getMemberClass(H5DataTypeId typeId, int index)
        {
            return typeId.Members[index].Type.Class;
        }

        public static Sign getSign(H5DataTypeId typeId)
        {
            return typeId.Signed ? Sign.TWOS_COMPLEMENT : Sign.NONE;
        }

        // read lays numbers out little-endian.
        public static Order get_order(H5DataTypeId typeId)
        {
            return Order.LE;
        }

        public static int getPrecision(H5DataTypeId typeId)
        {
            // Every bit of the size counts as precision here, where HDF5DotNet reports the type's
            // significant bits, which can be fewer.
            return typeId.Size * 8;
        }

        public static void close(H5DataTypeId typeId)
        {
        }
    }
}
