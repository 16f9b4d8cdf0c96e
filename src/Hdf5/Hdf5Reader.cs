/*
 * Reads an HDF5 file in read-only mode and exposes its datasets as DataTable, typed DataTable or
 * SimpleTable objects. Open caches the whole group tree as GroupInfo nodes through GetGroupInfo,
 * then classifies the file by looking for marker nodes and a root attribute. The file handle, the
 * tree and the file type are shared state that Close resets. Public readers find a node by its
 * short name with the depth-first HasGroup search, open datasets by their stored full path, decode
 * each element with BytesToVal and close every native handle in finally blocks. Subclasses supply
 * parameter lookup and may rename tables or reformat field values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using HDF5DotNet;
using System.Runtime.InteropServices;

namespace Zensaro.Data.Hdf5
{
    /// <summary>
    /// Derived classes must implement InitializeData, RetrieveParameter and GetAllParameters.
    /// Dispose only calls Close, so a using block releases the native file handle.
    /// </summary>
    public abstract class Hdf5Reader:IDisposable
    {
        /// <summary>
        /// Path passed to the last successful Open; Close resets it to empty.
        /// </summary>
        private string _currentFileName = "";
        /// <summary>
        /// Native file handle. Null means no file is open, and the readers check it, or check the
        /// tree, before calling the library.
        /// </summary>
        private H5FileId _h5 = null;
        /// <summary>
        /// Cached tree built once per Open, starting at "/". All name lookups search this tree
        /// instead of the file, so it reflects the file as it was when opened.
        /// </summary>
        private GroupInfo _rootGroup = null;
        /// <summary>
        /// Classification computed by DetectFileType during Open. It is UNKNOWN while closed or
        /// when no marker matched.
        /// </summary>
        protected Hdf5FileType _fileType;

        /// <summary>
        /// Display names indexed by AptDtype_t values: entry i is the name of the enum member whose
        /// value is i, from 0 through 34. DTYPE__DYNAMIC_START (35) has no entry, so indexing with
        /// it would throw IndexOutOfRangeException.
        /// </summary>
        protected string[] AptDtype2string = {"none", "any", "DTYPE__ERROR", "DTYPE__NULL", "bool", "flag",
        "char", "float32", "float64", "int8", "uint8",
        "int16", "uint16", "int32", "uint32", "int64", "uint64",
        "string8", "string16", "datetime" , "vec_float32", "vec_float64",
        "vec_int32" , "vec_string8", "vec_vec_float32", "vec_vec_float64",
        "vec_vec_int32", "vec_vec_string8", "dirname", "filename",
        "dset-object" , "dset-file", "dset-group", "dset-dataset", "bboard" };

        /// <summary>
        /// Numeric codes that line up with the positions in AptDtype2string. Any change here must
        /// be mirrored there to keep that alignment.
        /// </summary>
        protected enum AptDtype_t
        {
	        DTYPE_NONE =  0,
	        DTYPE_ANY =  1,
	        DTYPE__ERROR =  2,
	        DTYPE__NULL =  3,
	        DTYPE_BOOL =  4,
	        DTYPE_FLAG =  5,
	        DTYPE_CHAR =  6,
	        DTYPE_FLOAT32 =  7,
	        DTYPE_FLOAT64 =  8,
	        DTYPE_INT8 =  9,
	        DTYPE_UINT8 =  10,
	        DTYPE_INT16 =  11,
	        DTYPE_UINT16 =  12,
	        DTYPE_INT32 =  13,
	        DTYPE_UINT32 =  14,
	        DTYPE_INT64 =  15,
	        DTYPE_UINT64 =  16,
	        DTYPE_STRING8 =  17,
	        DTYPE_STRING16 =  18,
	        DTYPE_DATETIME =  19, 
	        DTYPE_VEC_FLOAT32 =  20,
	        DTYPE_VEC_FLOAT64 =  21,
	        DTYPE_VEC_INT32 =  22,
	        DTYPE_VEC_STRING8 =  23,
	        DTYPE_VEC_VEC_FLOAT32 =  24,
	        DTYPE_VEC_VEC_FLOAT64 =  25,
	        DTYPE_VEC_VEC_INT32 =  26,
	        DTYPE_VEC_VEC_STRING8 =  27,
	        DTYPE_DIRNAME =  28,
	        DTYPE_FILENAME =  29,
	        DTYPE_DSET_OBJECT =  30, 
	        DTYPE_DSET_FILE =  31,
	        DTYPE_DSET_GROUP =  32,
	        DTYPE_DSET_DATASET =  33,
	        DTYPE_BBOARD =  34,
	        DTYPE__DYNAMIC_START = 35
        };

        protected abstract void InitializeData();

        /// <summary>
        /// Contract used by ContainParameter and GetParameterValue: return true when key is found
        /// for groupName and put its value into value. If value is left null, GetParameterValue
        /// returns null.
        /// </summary>
        protected abstract bool RetrieveParameter(string key, ref object value, string groupName = "");

        public abstract List<KeyValuePair<string, string>> GetAllParameters(string groupName = "");

        /// <summary>
        /// Closes any file that is already open, so calling Open twice does not leak the earlier
        /// handle, then opens the new file read-only. On success the group tree is built before
        /// DetectFileType runs, because detection reads only _rootGroup. Returns whether a handle
        /// was obtained; otherwise _fileType stays UNKNOWN.
        /// </summary>
        public virtual bool Open(string fileName)
        {
            Close();

            _fileType = Hdf5FileType.UNKNOWN;
            _h5 = H5F.open(fileName, H5F.OpenMode.ACC_RDONLY);
            if (_h5!=null)
            {
                _currentFileName = fileName;
                _rootGroup = new GroupInfo();
                GetGroupInfo("/", ref _rootGroup);
                _fileType = DetectFileType();
            }
            return _h5 != null;
        }

        /// <summary>
        /// Same as Open(fileName), but also copies the detected type into fileType. That value is
        /// UNKNOWN when the open produced no handle.
        /// </summary>
        public virtual bool Open(string fileName, ref Hdf5FileType fileType)
        {
            bool flag = Open(fileName);
            fileType = _fileType;
            return flag;
        }

        /// <summary>
        /// Releases the native file handle and clears the cached tree, name and type. Does nothing
        /// when no file is open, so repeated calls, or Dispose after Close, have no further effect.
        /// </summary>
        public virtual void Close()
        {
            if (_h5 != null)
            {
                H5F.close(_h5);
                _h5 = null;
                _rootGroup = null;
                _currentFileName = "";

                _fileType = Hdf5FileType.UNKNOWN;
            }
        }

        /// <summary>
        /// Sets the name of each DataTable or SimpleTable built from a dataset. The default ignores
        /// location and uses the short dataset name. With this default, two datasets of the same
        /// name in different groups would make DataSet.Tables.Add throw DuplicateNameException when
        /// both are read into one DataSet.
        /// </summary>
        protected virtual string GenerateDataTableName(string location, string dsName)
        {
            return dsName;
        }

        /// <summary>
        /// Per-field hook applied by the compound readers that fill untyped DataTable and
        /// SimpleTable rows. The typed reader bypasses it so that values keep their column types.
        /// The default returns val unchanged, including null.
        /// </summary>
        protected virtual object FormatFieldValue(object val, string fieldName, H5T.H5TClass fieldClass)
        {
            return val;
        }


        /// <summary>
        /// Callback for H5A.iterate: appends each attribute name to the ArrayList passed as user
        /// data and tells the library to continue.
        /// </summary>
        private static H5IterationResult GetAttributeName(H5AttributeId attributeId, string attributeName, H5AttributeInfo info, Object attributeNames)
        {
            ((ArrayList)attributeNames).Add(attributeName);
            return H5IterationResult.CONTINUE;
        }

        /// <summary>
        /// Lists the attribute names of the group opened by group.Name, in increasing creation
        /// order. Any exception during open or iteration clears the list, so callers get either all
        /// names or none. The group handle is closed in finally either way.
        /// </summary>
        private ArrayList GetAttributesNames(GroupInfo group)
        {
            H5GroupId objId = null;
            ArrayList attributeNames = new ArrayList();
            try
            {
                objId = H5G.open(_h5, group.Name);
                // Start index for the iteration, passed by ref so the library can report where it
                // stopped.
                long idx = 0;
                H5AIterateCallback cb = new H5AIterateCallback(GetAttributeName);
                H5A.iterate(objId, H5IndexType.CRT_ORDER, H5IterationOrder.INCREASING, ref idx, cb, attributeNames);
            }
            catch
            {
                attributeNames.Clear();
            }
            finally
            {
                if (objId != null)
                {
                    H5G.close(objId);
                }
            }

            return attributeNames;
        }

        /// <summary>
        /// Linear, case-sensitive scan of the attribute names. Each call reopens the group and
        /// lists its attributes again. Returns false both when the attribute is absent and when
        /// listing failed.
        /// </summary>
        protected virtual bool HasAttribute(GroupInfo group, string attributeName)
        {
            ArrayList attributes = GetAttributesNames(group);
            foreach (Object str in attributes)
            {
                if ((string)str == attributeName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches any node in the cached tree by its short name, so a dataset with that name also
        /// counts. Returns false when no file is open, because HasGroup then receives a null root.
        /// </summary>
        public bool ContainsDataGroup(string groupName)
        {
            var grp = HasGroup(_rootGroup, groupName);
            return grp != null;
        }

        /// <summary>
        /// Collects the names of every GROUP node in the tree, starting with the root. The root's
        /// name is "/" because GetNameFromGroupString keeps a lone slash. Returns null rather than
        /// an empty list when no file is open.
        /// </summary>
        public List<string> GetAllDataGroups()
        {
            var grpNames = new List<string>();

            if (_rootGroup != null)
            {
                IterateSubGroupNames(_rootGroup, ref grpNames);
                return grpNames;
            }
            
            return null;
        }

        /// <summary>
        /// Finds parentGroup by short name and returns it together with all GROUP descendants at
        /// every depth, not only its direct children. The found node's own name comes first when it
        /// is a group. Returns null when the name is not in the tree.
        /// </summary>
        public List<string> GetAllSubGroups(string parentGroup)
        {
            var group = HasGroup(parentGroup);
            if (group != null)
            {
                var names = new List<string>();

                IterateSubGroupNames(group, ref names);
                return names;
            }
            return null;
        }

        /// <summary>
        /// Looks only at the direct children of the first node named groupName and reads the
        /// matching dataset alone, without descending further. Returns null when the group, the
        /// child or the table is missing. A group with no objects has null Children.
        /// </summary>
        public DataTable ReadDataTable(string groupName, string dataSetName)
        {
            GroupInfo group = HasGroup(groupName);
            if (group != null && group.Children != null)
            {
                foreach (GroupInfo p in group.Children)
                {
                    if (p.TypeInString == "DATASET" && p.Name == dataSetName)
                    {
                        DataSet ds = new DataSet();
                        // includeChildren is false, so only this dataset's table is produced and
                        // Tables[0] is that table.
                        ReadDataSet(ref ds, p, false);
                        if (ds.Tables.Count > 0)
                        {
                            return ds.Tables[0];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Typed counterpart of ReadDataTable: columns get CLR types from the HDF5 class and size,
        /// and field values are stored raw without FormatFieldValue. A class that
        /// GetTypeFromH5TClass does not map, such as a compound member of ARRAY class, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public DataTable ReadDataTableWithTypes(string groupName, string dataSetName)
        {
            GroupInfo group = HasGroup(groupName);
            if (group == null || group.Children == null)
            {
                return null;
            }

            foreach (GroupInfo p in group.Children)
            {
                if (p.TypeInString != "DATASET" || p.Name != dataSetName)
                {continue;}
                DataSet ds = new DataSet();
                ReadDataSetWithTypes(ref ds, p, false);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the number of elements the readers would turn into rows, computed from the
        /// dataspace shape without reading any data. For a compound dataset each element is one
        /// record. Returns 0 when no file is open or when the dataset is not a direct child of
        /// groupName.
        /// </summary>
        public int GetDataSetTableRowCount(string groupName, string dataSetName)
        {
           

            if (_h5 == null)
            {
                return 0;
            }

            GroupInfo group = HasGroup(groupName);
            if (group != null && group.Children != null)
            {
                foreach (GroupInfo p in group.Children)
                {
                    if (p.TypeInString == "DATASET" && p.Name == dataSetName)
                    {
                        H5DataSetId dsId = null;
                        H5DataSpaceId dsSpaceId = null;
                        try
                        {
                            dsId = H5D.open(_h5, p.Location);
                            dsSpaceId = H5D.getSpace(dsId);

                            // Example: dims {50, 4} gives 200, which matches the 200 rows the
                            // non-compound readers produce for that dataset.
                            long[] dims = H5S.getSimpleExtentDims(dsSpaceId);
                            return (int)(CalculateCnt(dims));
                        }
                        finally
                        {
                            // Handles are closed in reverse order of opening. This block still
                            // runs after the return inside try.
                            if (dsSpaceId != null)
                            {
                                H5S.close(dsSpaceId);
                            }

                            if (dsId != null)
                            {
                                H5D.close(dsId);
                            }
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// SimpleTable version of ReadDataTable, with the same lookup rules and the same null
        /// results.
        /// </summary>
        public SimpleTable ReadDataTableToSimpleTable(string groupName, string dataSetName)
        {
            GroupInfo group = HasGroup(groupName);
            if (group != null && group.Children != null)
            {
                foreach (GroupInfo p in group.Children)
                {
                    if (p.TypeInString == "DATASET" && p.Name == dataSetName)
                    {
                        SimpleTableSet ds = new SimpleTableSet();
                        ReadDataSetToSimpleTableSet(ref ds, p, false);
                        if (ds.Tables.Count > 0)
                        {
                            return ds.Tables[0];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the node named groupName and, when includeChildren is true, every dataset below it
        /// at any depth, all into one DataSet. A group that holds no datasets yields an empty
        /// DataSet; an unknown name yields null.
        /// </summary>
        public DataSet ReadDataSet(string groupName, bool includeChildren = true)
        {
            GroupInfo group = HasGroup(groupName);
            if (group != null)
            {
                DataSet ds = new DataSet();
                ReadDataSet(ref ds, group, includeChildren);
                return ds;
            }
            return null;
        }

        /// <summary>
        /// SimpleTableSet counterpart of ReadDataSet(groupName, includeChildren).
        /// </summary>
        public SimpleTableSet ReadDataSetToSimpleTableSet(string groupName, bool includeChildren = true)
        {
            GroupInfo group = HasGroup(groupName);
            if (group != null)
            {
                SimpleTableSet ds = new SimpleTableSet();
                ReadDataSetToSimpleTableSet(ref ds, group, includeChildren);
                return ds;
            }
            return null;
        }

        /// <summary>
        /// Presence check delegated to RetrieveParameter; the fetched value is discarded.
        /// </summary>
        public bool ContainParameter(string key, string groupName = "")
        {
            object value=null; 
            return RetrieveParameter(key, ref value, groupName);
        }

        /// <summary>
        /// Returns the parameter as text through ToString, or null when RetrieveParameter left
        /// value null, whatever flag it returned.
        /// </summary>
        public string GetParameterValue(string key, string groupName = "")
        {
            object value = null;
            RetrieveParameter(key, ref value, groupName);
            return value ==null? null: value.ToString();
        }

        /// <summary>
        /// Reads a fixed key with an empty groupName. What an empty group means is decided by the
        /// RetrieveParameter override.
        /// </summary>
        public string ArrayType
        {
            get { return GetParameterValue("zensaro-array-type", ""); }
        }

        public string NetAffxVersion
        {
            get { return GetParameterValue("zensaro-algorithm-param-netaffx-build", ""); }
        }

        public string AnnotationFile
        {
            get { return GetParameterValue("zensaro-algorithm-param-option-annotation-file", ""); }
        }

        public Hdf5FileType FileType
        {
            get
            {
                return _fileType;
            }
        }

        /// <summary>
        /// Reads the "uuid" parameter of groupName. Returns null when it is absent.
        /// </summary>
        public string GetUuid(string groupName = "")
        {
            return GetParameterValue("uuid", groupName);
        }

        #region Private function
        /// <summary>
        /// Pre-order walk: adds parentGrp's name before the names of its descendants. DATASET nodes
        /// are not added, but the walk still descends into any node that has children.
        /// </summary>
        private void IterateSubGroupNames(GroupInfo parentGrp, ref List<string> grpNames)
        {
            if (parentGrp.TypeInString == "GROUP")
            {
                grpNames.Add(parentGrp.Name);
            }

            if (parentGrp.Children != null)
            {
                foreach (GroupInfo grp in parentGrp.Children)
                {
                    IterateSubGroupNames(grp, ref grpNames);
                }
            }
        }

 

        /// <summary>
        /// Recursive collector: a DATASET node adds one table named by GenerateDataTableName. With
        /// includeChildren set it then visits each child, so tables appear in tree order.
        /// </summary>
        private void ReadDataSet(ref DataSet ds, GroupInfo grp, bool includeChildren)
        {
            if (grp.TypeInString == "DATASET")
            {
                ds.Tables.Add(ReadDataSet(grp.Location, GenerateDataTableName(grp.Location, grp.Name)));
            }

            if (includeChildren && grp.Children != null)
            {
                foreach (GroupInfo child in grp.Children)
                {
                    ReadDataSet(ref ds, child, includeChildren);
                }
            }
        }

        /// <summary>
        /// Same walk as the DataSet collector above, but it builds typed tables. The early returns
        /// replace the combined condition used there.
        /// </summary>
        private void ReadDataSetWithTypes(ref DataSet ds, GroupInfo grp, bool includeChildren)
        {
            if (grp.TypeInString == "DATASET")
            {
                ds.Tables.Add(ReadDataSetWithTypes(grp.Location, GenerateDataTableName(grp.Location, grp.Name)));
            }

            if (!includeChildren)
            {
                return;
            }

            if (grp.Children == null)
            {
                return;
            }
            foreach (GroupInfo child in grp.Children)
            {
                ReadDataSetWithTypes(ref ds, child, true);
            }
        }

        /// <summary>
        /// Same walk, filling a SimpleTableSet.
        /// </summary>
        private void ReadDataSetToSimpleTableSet(ref SimpleTableSet ds, GroupInfo grp, bool includeChildren)
        {
            if (grp.TypeInString == "DATASET")
            {
                ds.Tables.Add(ReadDataSetToSimpleTable(grp.Location, GenerateDataTableName(grp.Location, grp.Name)));
            }

            if (includeChildren && grp.Children != null)
            {
                foreach (GroupInfo child in grp.Children)
                {
                    ReadDataSetToSimpleTableSet(ref ds, child, includeChildren);
                }
            }
        }

        /// <summary>
        /// Classification order: a node named "CopyNumber" with a child named "Parameters" decides
        /// first. If that child is a dataset the result is APT2_REF_MODEL; otherwise the root's
        /// "hdf5-version" attribute chooses between the two older types. Only when this leaves
        /// UNKNOWN does a node named "Dset_IO_HDF5_Gdh" mark APT2_RESULT. Any other file stays
        /// UNKNOWN.
        /// </summary>
        private Hdf5FileType DetectFileType()
        {
            Hdf5FileType ret = Hdf5FileType.UNKNOWN;

            if (_rootGroup != null)
            {
                GroupInfo cn = HasGroup(_rootGroup, "CopyNumber");
                if (cn != null && cn.Children != null)
                {
                    foreach (GroupInfo p in cn.Children)
                    {
                        if (p.Name == "Parameters")
                        {
                            // TypeInString holds the enum name, for example "DATASET", and ToLower
                            // makes this comparison case-insensitive.
                            if (p.TypeInString.ToLower() == "dataset")
                            {
                                ret = Hdf5FileType.APT2_REF_MODEL;
                            }
                            else
                            {
                                if (HasAttribute(_rootGroup, "hdf5-version"))
                                {
                                    ret = Hdf5FileType.APT1_5_REF_MODEL;
                                }
                                else
                                {
                                    ret = Hdf5FileType.APT1_REF_MODEL;
                                }
                            }
                            // Stops at the first child named "Parameters"; later children are not
                            // examined.
                            break;
                        }
                    }
                }

                if (ret == Hdf5FileType.UNKNOWN)
                {
                    GroupInfo result = HasGroup(_rootGroup, "Dset_IO_HDF5_Gdh");
                    if (result != null)
                    {
                        ret = Hdf5FileType.APT2_RESULT;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Searches the cached tree from the root. Returns null when no file is open.
        /// </summary>
        protected GroupInfo HasGroup(string groupName)
        {
            return HasGroup(_rootGroup, groupName);
        }

        /// <summary>
        /// Depth-first, pre-order search by short Name rather than full path, and the first match
        /// wins. Example: with "/A/x" and "/B/x", searching for "x" returns the node under
        /// whichever of A or B comes first in Children. Datasets match as well as groups.
        /// </summary>
        protected GroupInfo HasGroup(GroupInfo parent, string groupName)
        {
            if (parent != null)
            {
                if (parent.Name == groupName)
                {
                    return parent;
                }

                if (parent.Children != null)
                {
                    foreach(GroupInfo child in parent.Children)
                    {
                        GroupInfo p = HasGroup(child, groupName);
                        if (p != null)
                        {
                            return p;

                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the text after the last slash, or the whole string when there is no slash or the
        /// slash is the last character. Examples: "/A/B" gives "B", "/" gives "/", and "/A/" gives
        /// "/A/".
        /// </summary>
        protected string GetNameFromGroupString(string parentGroup)
        {
            int index = parentGroup.LastIndexOf('/');
            if (index >= 0 && (index < parentGroup.Length - 1))
            {
                return parentGroup.Substring(index + 1);
            }

            return parentGroup;
        }

        /// <summary>
        /// Fills parent from the group at path parentGroup and recursively fills every subgroup,
        /// building the cached tree. Children is created only when the group has objects, so empty
        /// groups and datasets keep null Children, which every walker checks. Datasets are recorded
        /// but not opened. The group handle is closed in finally even if a library call throws, and
        /// the exception still propagates.
        /// </summary>
        protected void GetGroupInfo(string parentGroup, ref GroupInfo parent)
        {
            if (_h5 != null)
            {
                H5GroupId grp = null;
                try
                {
                    grp = H5G.open(_h5, parentGroup);
                    // Looks up the type of the group itself by its own absolute path.
                    ObjectInfo info = H5G.getObjectInfo(grp, parentGroup, true);
                    parent.Name = GetNameFromGroupString(parentGroup);
                    parent.Location = parentGroup;
                    parent.TypeInString = info.objectType.ToString();


                    long numObjs = H5G.getNumObjects(grp);
                    if (numObjs > 0)
                    {
                        parent.Children = new List<GroupInfo>();
                    }
                    for (ulong i=0; i<(ulong)numObjs; i++)
                    {
                        GroupInfo grpInfo = new GroupInfo();
                        grpInfo.Name = H5G.getObjectNameByIndex(grp, i);
                        // Joins paths without doubling the slash: the root "/" plus "x" gives
                        // "/x", while "/x" plus "y" gives "/x/y".
                        if ("/" != parentGroup.Substring(parentGroup.Length - 1, 1))
                        {
                            grpInfo.Location = parentGroup + "/" + grpInfo.Name;
                        }
                        else
                        {
                            grpInfo.Location = parentGroup + grpInfo.Name;
                        }
                        ObjectInfo grpPropInfo = H5G.getObjectInfo(grp, grpInfo.Name, true);
                        grpInfo.TypeInString = grpPropInfo.objectType.ToString();

                        parent.Children.Add(grpInfo);

                        // Only groups are descended into; the recursive call reopens the child by
                        // its full Location.
                        if (grpPropInfo.objectType == H5GType.GROUP)
                        {
                            GetGroupInfo(grpInfo.Location, ref grpInfo);
                        }
                    }

                }
                finally
                {
                    if (grp != null)
                    {
                        H5G.close(grp);
                    }
                }
                
            }
        }

        #region "Read DataSet" section


        /// <summary>
        /// Copies len bytes from src, starting at begin, into dst starting at index 0. dst must
        /// hold at least len bytes. Example: record 2 of a 12-byte record copies src[24..35] into
        /// dst[0..11].
        /// </summary>
        protected void MyCopy(byte[] src, long begin, long len, byte[] dst)
        {
            long j = 0;
            for (long i = begin; i < begin + len; ++i)
            {
                dst[j] = src[i];
                ++j;
            }
        }

        /// <summary>
        /// Decodes one element's raw bytes according to its HDF5 class and byte length. Lengths not
        /// handled below, and the BITFIELD, OPAQUE, COMPOUND, REFERENCE, ENUM, VLEN and ARRAY
        /// classes, give null; any other class throws ArgumentOutOfRangeException. The INTEGER case
        /// may reverse dest in place.
        /// </summary>
        protected object BytesToVal(H5T.H5TClass fieldClass, bool isFieldVariableLength, byte[] dest, string fieldName, H5T.Sign sign, H5T.Order order, int precision)
        {
            object oVal = null;
            switch (fieldClass)
            {
                case H5T.H5TClass.STRING:
                    // A variable-length string element holds a pointer to a NUL-terminated string
                    // in memory filled by the read. The pointer is 8 or 4 bytes wide, depending on
                    // the process. Any other width, or a null pointer, leaves oVal null.
                    if (isFieldVariableLength)
                    {
                        var ptr = System.IntPtr.Zero;
                        if (dest.Length == sizeof(Int64))
                        {
                            ptr = new System.IntPtr(BitConverter.ToInt64(dest, 0));
                        } else if (dest.Length == sizeof(Int32))
                        {
                            ptr = new System.IntPtr(BitConverter.ToInt32(dest, 0));
                        }

                        if (ptr != IntPtr.Zero)
                        {
                            oVal = Marshal.PtrToStringAnsi(ptr);
                        }
                    }
                    else
                    {
                        // Fixed-length strings are decoded as ASCII over the full field width.
                        oVal = System.Text.Encoding.ASCII.GetString(dest);
                    }
                    // Cuts the string at the first NUL padding byte, so "ab\0\0" becomes "ab". A
                    // null oVal skips this step.
                    int indx = oVal == null ? -1 : oVal.ToString().IndexOf('\0');
                    if (indx >= 0)
                    {
                        oVal = oVal.ToString().Substring(0, indx);
                    }
                    break;
                case H5T.H5TClass.TIME:
                    DateTime dtVal;
                    // The bytes are parsed as date text. When parsing fails, dtVal stays
                    // default(DateTime), which is DateTime.MinValue, and that value is returned
                    // rather than null.
                    DateTime.TryParse(System.Text.Encoding.ASCII.GetString(dest), out dtVal);
                    oVal = dtVal;
                    break;
                case H5T.H5TClass.FLOAT:
                    // A 4-byte value becomes float and an 8-byte value becomes double; any other
                    // width stays null.
                    if (dest.Length == sizeof(float))
                    {
                        oVal = BitConverter.ToSingle(dest, 0);
                    }
                    else if (dest.Length == sizeof(double))
                    {
                        oVal = BitConverter.ToDouble(dest, 0);
                    }
                    break;
                case H5T.H5TClass.INTEGER:
                    // Note: HDF5 files produced with Unix formatter (big endian) need to convert to little endian
                    if (BitConverter.IsLittleEndian)
                    {
                        // Here the stored order differs from the host's, so the bytes are reversed
                        // before BitConverter reads them in host order. The non-compound readers
                        // always pass LE, so on a little-endian host their bytes are never
                        // reversed.
                        if (order == H5T.Order.BE)
                        {
                            Array.Reverse(dest);
                        }
                    }
                    else
                    {
                        if (order == H5T.Order.LE)
                        {
                            Array.Reverse(dest);
                        }
                    }

                    // The width picks the CLR type, and Sign.NONE picks the unsigned variant. For
                    // example, the 2 bytes FF FF give 65535 when unsigned and -1 when signed.
                    if (dest.Length == sizeof(UInt64))
                    {
                        oVal = sign == H5T.Sign.NONE ? (object)BitConverter.ToUInt64(dest, 0) : BitConverter.ToInt64(dest, 0);
                    }
                    else if (dest.Length == sizeof(Int32))
                    {
                        oVal = sign == H5T.Sign.NONE ? (object)BitConverter.ToUInt32(dest, 0) : BitConverter.ToInt32(dest, 0);
                    }
                    else if (dest.Length == sizeof(UInt16))
                    {
                        oVal = sign == H5T.Sign.NONE ? (object)BitConverter.ToUInt16(dest, 0) : BitConverter.ToInt16(dest, 0);
                    }
                    else if (dest.Length == sizeof(byte))
                    {
                        // Single bytes are widened: 0xFF gives UInt32 255 when unsigned and Int32
                        // -1 when signed.
                        oVal = sign == H5T.Sign.NONE ? (object)(UInt32)dest[0] : (Int32)(SByte)dest[0];
                    }
                    break;
                case H5T.H5TClass.BITFIELD:
                case H5T.H5TClass.OPAQUE:
                case H5T.H5TClass.COMPOUND:
                case H5T.H5TClass.REFERENCE:
                case H5T.H5TClass.ENUM:
                case H5T.H5TClass.VLEN:
                case H5T.H5TClass.ARRAY:
                    // These classes are recognised but not decoded, so their cells are null.
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            return oVal;
        }

        /// <summary>
        /// Product of all dimensions, which is the element count: {100, 3} gives 300, an empty
        /// array gives 1, and any zero dimension gives 0.
        /// </summary>
        protected long CalculateCnt(long[] dims)
        {
            long cnt = 1;
            for (int i = 0; i < dims.Length; i++)
            {
                cnt = cnt * dims[i];
            }
            return cnt;
        }

        /// <summary>
        /// Metadata of one compound member, read from the dataset type when constructed. FieldID is
        /// an open type handle that the compound readers close after reading. Sign and Order are
        /// read only for INTEGER members and Precision only for FLOAT members; other members keep
        /// ERROR, NONE and 0.
        /// </summary>
        private class CompoundTableField
        {
            public readonly string Name;
            public readonly H5DataTypeId FieldID;
            public readonly H5T.H5TClass Class;
            public readonly H5T.Sign Sign;
            public readonly H5T.Order Order;
            public readonly int Precision;
            public readonly int Size;
            public readonly bool IsVariableString = false;

            public CompoundTableField(H5DataTypeId typeID, int fieldIndex)
            {
                Name = H5T.getMemberName(typeID, fieldIndex);
                FieldID = H5T.getMemberType(typeID, fieldIndex);
                Class = H5T.getMemberClass(typeID, fieldIndex);
                Sign = H5T.Sign.ERROR;
                Order = H5T.Order.NONE;

                if (Class == H5T.H5TClass.INTEGER)
                {
                    Sign = H5T.getSign(FieldID);
                    Order = H5T.get_order(FieldID);
                }
                else if (Class == H5T.H5TClass.FLOAT)
                {
                    Precision = H5T.getPrecision(FieldID);
                }

                Size = H5T.getSize(FieldID);
                IsVariableString = H5T.isVariableString(FieldID);
            }
        }

        /// <summary>
        /// Builds one column per compound member and one row per record. A memory compound type of
        /// typeSize bytes is assembled with each member at its offset in typeId, and the whole
        /// dataset is read into one buffer of spaceSize bytes. Each record is then sliced out and
        /// split into fields. cnt times typeSize must fit within spaceSize.
        /// </summary>
        protected void ReadCompoundTable(ref DataTable dt, string table, H5FileId h5, H5DataSetId dsId, long typeSize, long spaceSize, H5DataTypeId typeId, long cnt)
        {
            TableInfo tableInfo = H5TB.getTableInfo(h5, table);
            // The member count comes from the table API, looked up by the dataset path table,
            // while member details come from typeId; both describe the same dataset.
            long nFields = tableInfo.nFields;
            
             H5DataTypeId compoundTypeID = H5T.create(H5T.CreateClass.COMPOUND, (int)typeSize);
            
            CompoundTableField[] fieldInfo = new CompoundTableField[nFields];
            for (int i = 0; i < nFields; i++)
            {
                int offset = H5T.getMemberOffset(typeId, i);
                var field = new CompoundTableField(typeId, i);
                H5T.insert(compoundTypeID, field.Name, offset, field.FieldID);
                // Added without a type, so the column gets DataTable's default type, string.
                dt.Columns.Add(field.Name);
                fieldInfo[i] = field;
            }

            byte[] ba = new byte[spaceSize];

            H5D.read(dsId, compoundTypeID, new H5Array<byte>(ba));
            // Record rec starts at rec * typeSize in the buffer.
            for (int rec = 0; rec < cnt; rec++)
            {
                byte[] ba2 = new byte[typeSize];
                MyCopy(ba, rec * typeSize, typeSize, ba2);

                // Fields are sliced one after another, each starting where the previous one ended.
                // Example: an int32 member followed by a float64 member in a 12-byte record take
                // bytes 0..3 and 4..11.
                long osPos = 0;
                DataRow dr = dt.NewRow();
                for (int fld = 0; fld < nFields; fld++)
                {
                    CompoundTableField field = fieldInfo[fld];
                    byte[] ba3 = new byte[field.Size];
                    MyCopy(ba2, osPos, field.Size, ba3);
                    osPos = osPos + field.Size;
                    dr[fld] = FormatFieldValue(BytesToVal(field.Class, field.IsVariableString, ba3, field.Name, field.Sign, field.Order, field.Precision), field.Name, field.Class);

                }
                dt.Rows.Add(dr);

            }

            // Member type handles are released only after every row is decoded, because the field
            // metadata is used throughout.
            foreach (CompoundTableField field in fieldInfo)
            {
                H5T.close(field.FieldID);
            }
            H5T.close(compoundTypeID);
        }
        
        /// <summary>
        /// Typed version of ReadCompoundTable. Column types come from GetTypeFromH5TClass, which
        /// throws for member classes it does not map, and decoded values are stored without
        /// FormatFieldValue.
        /// </summary>
        protected void ReadCompoundTableWithTypes(ref DataTable dt, string table, H5FileId h5, H5DataSetId dsId, long typeSize, long spaceSize, H5DataTypeId typeId, long cnt)
        {
            TableInfo tableInfo = H5TB.getTableInfo(h5, table);
            long nFields = tableInfo.nFields;

            H5DataTypeId compoundTypeID = H5T.create(H5T.CreateClass.COMPOUND, (int)typeSize);

            CompoundTableField[] fieldInfo = new CompoundTableField[nFields];
            for (int i = 0; i < nFields; i++)
            {
                int offset = H5T.getMemberOffset(typeId, i);
                var field = new CompoundTableField(typeId, i);
                H5T.insert(compoundTypeID, field.Name, offset, field.FieldID);
                dt.Columns.Add(field.Name, GetTypeFromH5TClass(field.Class, field.Sign, field.Size));
                fieldInfo[i] = field;
            }

            byte[] ba = new byte[spaceSize];

            H5D.read(dsId, compoundTypeID, new H5Array<byte>(ba));
            for (int rec = 0; rec < cnt; rec++)
            {
                byte[] ba2 = new byte[typeSize];
                MyCopy(ba, rec * typeSize, typeSize, ba2);

                long osPos = 0;
                DataRow dr = dt.NewRow();
                for (int fld = 0; fld < nFields; fld++)
                {
                    CompoundTableField field = fieldInfo[fld];
                    byte[] ba3 = new byte[field.Size];
                    MyCopy(ba2, osPos, field.Size, ba3);
                    osPos = osPos + field.Size;
                    dr[fld] = BytesToVal(field.Class, field.IsVariableString, ba3, field.Name, field.Sign, field.Order, field.Precision);

                }
                dt.Rows.Add(dr);

            }

            foreach (CompoundTableField field in fieldInfo)
            {
                H5T.close(field.FieldID);
            }
            H5T.close(compoundTypeID);
        }

        /// <summary>
        /// SimpleTable version of ReadCompoundTable: rows are object arrays from dt.NewRow, filled
        /// by member index, and each value passes through FormatFieldValue.
        /// </summary>
        protected void ReadCompoundTableToSimpleTable(ref SimpleTable dt, string table, H5FileId h5, H5DataSetId dsId, long typeSize, long spaceSize, H5DataTypeId typeId, long cnt)
        {
            TableInfo tableInfo = H5TB.getTableInfo(h5, table);
            long nFields = tableInfo.nFields;
            
             H5DataTypeId compoundTypeID = H5T.create(H5T.CreateClass.COMPOUND, (int)typeSize);
            
            CompoundTableField[] fieldInfo = new CompoundTableField[nFields];
            for (int i = 0; i < nFields; i++)
            {
                int offset = H5T.getMemberOffset(typeId, i);
                var field = new CompoundTableField(typeId, i);
                H5T.insert(compoundTypeID, field.Name, offset, field.FieldID);
                dt.Columns.Add(field.Name);
                fieldInfo[i] = field;
            }

            byte[] ba = new byte[spaceSize];

            H5D.read(dsId, compoundTypeID, new H5Array<byte>(ba));
            for (int rec = 0; rec < cnt; rec++)
            {
                byte[] ba2 = new byte[typeSize];
                MyCopy(ba, rec * typeSize, typeSize, ba2);

                long osPos = 0;
                object[] dr = dt.NewRow();
                for (int fld = 0; fld < nFields; fld++)
                {
                    CompoundTableField field = fieldInfo[fld];
                    byte[] ba3 = new byte[field.Size];
                    MyCopy(ba2, osPos, field.Size, ba3);
                    osPos = osPos + field.Size;
                    dr[fld] = FormatFieldValue(BytesToVal(field.Class, field.IsVariableString, ba3, field.Name, field.Sign, field.Order, field.Precision), field.Name, field.Class);

                }
                dt.Rows.Add(dr);

            }

            foreach (CompoundTableField field in fieldInfo)
            {
                H5T.close(field.FieldID);
            }
            H5T.close(compoundTypeID);
        }

        /// <summary>
        /// Reads the dataset at full path table into a SimpleTable named tableName, or returns null
        /// when no file is open. Compound datasets go to ReadCompoundTableToSimpleTable. Any other
        /// dataset becomes a single column named by the path, with one row per element in storage
        /// order. Library handles are closed in finally, in reverse order of opening.
        /// </summary>
        protected SimpleTable ReadDataSetToSimpleTable(string table, string tableName)
        {
            if (_h5 == null)
            {
                return null;
            }

            SimpleTable dt = new SimpleTable(tableName);

            H5DataSetId dsId = null;
            H5DataTypeId dsTypeId = null;
            H5DataSpaceId dsSpaceId = null;
            H5DataTypeId typeId = null;
            try
            {
                dsId = H5D.open(_h5, table);
                dsTypeId = H5D.getType(dsId);
                dsSpaceId = H5D.getSpace(dsId);

                // Data is read with the native equivalent of the file type, so element sizes and
                // byte order match the host; typeSize below is the native size.
                typeId = H5T.getNativeType(dsTypeId, H5T.Direction.ASCEND);
                H5T.H5TClass typeClass = H5T.getClass(dsTypeId);

                long[] dims = H5S.getSimpleExtentDims(dsSpaceId);
                long cnt = CalculateCnt(dims);

                long typeSize = H5T.getSize(typeId);
                long spaceSize = typeSize * cnt;

                bool isVariableString = H5T.isVariableString(dsTypeId);
                // Sign matters only for integers; every other class uses NONE.
                H5T.Sign sign = typeClass == H5T.H5TClass.INTEGER ? H5T.getSign(dsTypeId) : H5T.Sign.NONE;

                if (typeClass == H5T.H5TClass.COMPOUND)
                {
                    // Passes the file type dsTypeId for member metadata, while typeSize is the
                    // native size.
                    ReadCompoundTableToSimpleTable(ref dt, table, _h5, dsId, typeSize, spaceSize, dsTypeId, cnt);
                }
                else
                {
                    // The single column is named by the dataset's full path, for example
                    // "/grp/values", not by tableName.
                    dt.Columns.Add(table);
                    byte[] ba = new byte[spaceSize];
                    H5D.read(dsId, typeId, new H5Array<byte>(ba));
                    for (int rec = 0; rec < cnt; rec++)
                    {
                        object[] dr = dt.NewRow();
                        byte[] ba2 = new byte[typeSize];
                        MyCopy(ba, rec * typeSize, typeSize, ba2);
                        // Order LE is passed because the buffer already holds native-order values;
                        // on a little-endian host this means no swap.
                        dr[0] = BytesToVal(typeClass, isVariableString, ba2, "", sign, H5T.Order.LE, 0);
                        dt.Rows.Add(dr);
                    }
                }

                return dt;
            }
            finally
            {
                if(typeId != null)
                    H5T.close(typeId);
                if(dsTypeId != null)
                    H5T.close(dsTypeId);
                if (dsSpaceId != null)
                    H5S.close(dsSpaceId);
                if (dsId != null)
                    H5D.close(dsId);
            }
        }

        /// <summary>
        /// DataTable counterpart of ReadDataSetToSimpleTable, with the same steps. Non-compound
        /// values go through BytesToVal alone, while compound members also pass through
        /// FormatFieldValue. The single column is string-typed.
        /// </summary>
        protected DataTable ReadDataSet(string table, string tableName)
        {
            if (_h5 == null)
            {
                return null;
            }

            DataTable dt = new DataTable(tableName);

            H5DataSetId dsId = null;
            H5DataTypeId dsTypeId = null;
            H5DataSpaceId dsSpaceId = null;
            H5DataTypeId typeId = null;
            try
            {
                dsId = H5D.open(_h5, table);
                dsTypeId = H5D.getType(dsId);
                dsSpaceId = H5D.getSpace(dsId);

                typeId = H5T.getNativeType(dsTypeId, H5T.Direction.ASCEND);
                H5T.H5TClass typeClass = H5T.getClass(dsTypeId);

                long[] dims = H5S.getSimpleExtentDims(dsSpaceId);
                long cnt = CalculateCnt(dims);

                long typeSize = H5T.getSize(typeId);
                long spaceSize = typeSize * cnt;

                bool isVariableString = H5T.isVariableString(dsTypeId);
                H5T.Sign sign = typeClass == H5T.H5TClass.INTEGER ? H5T.getSign(dsTypeId) : H5T.Sign.NONE;

                if (typeClass == H5T.H5TClass.COMPOUND)
                {
                    ReadCompoundTable(ref dt, table, _h5, dsId, typeSize, spaceSize, dsTypeId, cnt);
                }
                else
                {
                    dt.Columns.Add(table);
                    byte[] ba = new byte[spaceSize];
                    H5D.read(dsId, typeId, new H5Array<byte>(ba));
                    for (int rec = 0; rec < cnt; rec++)
                    {
                        DataRow dr = dt.NewRow();
                        byte[] ba2 = new byte[typeSize];
                        MyCopy(ba, rec * typeSize, typeSize, ba2);
                        dr[0] = BytesToVal(typeClass, isVariableString, ba2, "", sign, H5T.Order.LE, 0);
                        dt.Rows.Add(dr);
                    }
                }

                return dt;
            }
            finally
            {
                if (typeId != null)
                    H5T.close(typeId);
                if (dsTypeId != null)
                    H5T.close(dsTypeId);
                if (dsSpaceId != null)
                    H5S.close(dsSpaceId);
                if (dsId != null)
                    H5D.close(dsId);
            }
        }

        /// <summary>
        /// Typed DataTable counterpart. The single column's type comes from GetTypeFromH5TClass, so
        /// a non-compound dataset of a class it does not map, such as ENUM, throws before any data
        /// is read.
        /// </summary>
        protected DataTable ReadDataSetWithTypes(string table, string tableName)
        {
            if (_h5 == null)
            {
                return null;
            }

            DataTable dt = new DataTable(tableName);

            H5DataSetId dsId = null;
            H5DataTypeId dsTypeId = null;
            H5DataSpaceId dsSpaceId = null;
            H5DataTypeId typeId = null;
            try
            {
                dsId = H5D.open(_h5, table);
                dsTypeId = H5D.getType(dsId);
                dsSpaceId = H5D.getSpace(dsId);

                typeId = H5T.getNativeType(dsTypeId, H5T.Direction.ASCEND);
                H5T.H5TClass typeClass = H5T.getClass(dsTypeId);

                long[] dims = H5S.getSimpleExtentDims(dsSpaceId);
                long cnt = CalculateCnt(dims);

                // Kept as int because GetTypeFromH5TClass takes an int size.
                int typeSize = H5T.getSize(typeId);
                long spaceSize = typeSize * cnt;

                bool isVariableString = H5T.isVariableString(dsTypeId);
                H5T.Sign sign = typeClass == H5T.H5TClass.INTEGER ? H5T.getSign(dsTypeId) : H5T.Sign.NONE;

                if (typeClass == H5T.H5TClass.COMPOUND)
                {
                    ReadCompoundTableWithTypes(ref dt, table, _h5, dsId, typeSize, spaceSize, dsTypeId, cnt);
                }
                else
                {
                    dt.Columns.Add(table, GetTypeFromH5TClass(typeClass, sign, typeSize));
                    byte[] ba = new byte[spaceSize];
                    H5D.read(dsId, typeId, new H5Array<byte>(ba));
                    for (int rec = 0; rec < cnt; rec++)
                    {
                        DataRow dr = dt.NewRow();
                        byte[] ba2 = new byte[typeSize];
                        MyCopy(ba, rec * typeSize, typeSize, ba2);
                        dr[0] = BytesToVal(typeClass, isVariableString, ba2, "", sign, H5T.Order.LE, 0);
                        dt.Rows.Add(dr);
                    }
                }

                return dt;
            }
            finally
            {
                if (typeId != null)
                    H5T.close(typeId);
                if (dsTypeId != null)
                    H5T.close(dsTypeId);
                if (dsSpaceId != null)
                    H5S.close(dsSpaceId);
                if (dsId != null)
                    H5D.close(dsId);
            }
        }

        #endregion
        
        /// <summary>
        /// Maps an HDF5 class, sign and byte size to a column type for the typed readers. STRING,
        /// TIME, FLOAT and INTEGER are mapped; every other class throws
        /// ArgumentOutOfRangeException. FLOAT uses float only for size 4 and double otherwise.
        /// INTEGER sizes 8, 4, 2 and 1 map to the matching width, unsigned when sign is NONE, and
        /// any other size falls back to Int64.
        /// </summary>
        private Type GetTypeFromH5TClass(H5T.H5TClass fieldClass, H5T.Sign sign, int size)
        {
            Type type;
            switch (fieldClass)
            {
                case H5T.H5TClass.STRING:
                    type = typeof(string);
                    break;
                case H5T.H5TClass.TIME:
                    type = typeof(DateTime);
                    break;
                case H5T.H5TClass.FLOAT:
                    type = size == 4 ? typeof(float) : typeof(double);
                    break;
                case H5T.H5TClass.INTEGER:
                    switch (size)
                    {
                        case sizeof(ulong):
                            type = sign == H5T.Sign.NONE ? typeof(System.UInt64) : typeof(System.Int64);
                            break;
                        case sizeof(int):
                            type = sign == H5T.Sign.NONE ? typeof(System.UInt32) : typeof(System.Int32);
                            break;
                        case sizeof(ushort):
                            type = sign == H5T.Sign.NONE ? typeof(System.UInt16) : typeof(System.Int16);
                            break;
                        case sizeof(byte):
                            type = sign == H5T.Sign.NONE ? typeof(System.Byte) : typeof(System.SByte);
                            break;
                        default:
                            type = typeof(System.Int64);
                            break;
                    }
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
            return type;
        }

       
       

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Delegates to Close, so disposing twice, or disposing a closed reader, does nothing
        /// further.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
        #endregion

    }
}
