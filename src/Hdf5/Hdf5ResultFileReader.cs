using System;
using System.Collections.Generic;
using System.Data;

using HDF5DotNet;

namespace Zensaro.Data.Hdf5
{
    /// <summary>
    /// Represents of class of utilities to physically read a Hdf5 result file.
    /// </summary>
    public class Hdf5ResultFileReader : Hdf5Reader
    {
        /// <summary>
        /// One DataTable per dataset found under the Dset_IO_HDF5_Gdh group, keyed by table name.
        /// </summary>
        protected DataSet _parameters;   // for [Dset_IO_HDF5_Gdh]
      
        /// <summary>
        /// From the result file: [Dset_IO_HDF5_Gdh], we can obtain several data table. Each
        /// table represent a dataset in the results file. Normally, we are particulary
        /// interested in sfield_PA_setinfo. The parameters in this dataset should be shared 
        /// in caller side's model classes. But the parameter table of [Dset_IO_HDF5_Gdh]
        /// could be lost easily since the caller side does not know alwayes how to deal with it.
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public DataTable GetParameterTable(string groupName)
        {
            if (_parameters != null)
            {
                // Lookup by table name; with several datasets under differently located
                // "_&keyvals", their names come from the parent folder, so two parents with the
                // same name would clash.
                if (_parameters.Tables.Contains(groupName))
                {
                    return _parameters.Tables[groupName];
                }
            }
            return null;
        }

        /// <summary>
        /// We will obtain the whole parameters if we need.
        /// </summary>
        /// <returns></returns>
        public DataSet GetParameterDataSet()
        {
            return _parameters;
        }

        #region - Protected mothods
        /// <summary>
        /// PGF data was saved in a separate group [Header], we know it was totally different from other dataset
        /// in the root group. Here, we just build location path into a dataset as a DataTable.
        /// </summary>
        protected void ReadHeaderParameterFromResultFile()
        {
            _parameters = new DataSet();

            // If the group is absent and HasGroup returns null, ReadResultFileParameters fails on
            // resultFileGroup.Children.
            GroupInfo resultFileGroup = HasGroup("Dset_IO_HDF5_Gdh");

            ReadResultFileParameters(resultFileGroup, ref _parameters);
        }
       
       /// <summary>
       /// If the name is "_&keyvals", then we get a better name by deploy the location string.
       /// </summary>
       /// <param name="location"></param>
       /// <param name="dsName"></param>
       /// <returns></returns>
        protected override string GenerateDataTableName(string location, string dsName) 
        {
            // "_&keyvals" datasets all share one name, so the table is named after its parent
            // folder to keep names distinct inside the DataSet.
            if ("_&keyvals" == dsName)
            {
                return ExtractDsNameInResultFile(location);
            }
            return dsName;
        }

        /// <summary>
        /// Hdf5ResultFileReader class. This ojbect was responsible for handling the [Dset_IO_HDF5_Gdh]
        /// from the result file. This object is suppose to return with a group of parameter-table for the 
        /// top results group.
        /// 
        /// This object should not have anything to do with the model class. So we suggest to add the conversion here.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="fieldName"></param>
        /// <param name="fieldClass"></param>
        /// <returns></returns>
        protected override object FormatFieldValue(object val, string fieldName, H5T.H5TClass fieldClass )
        {
            if (val == null)
            {
                return val;
            }
            else if (H5T.H5TClass.INTEGER == fieldClass && "type" == fieldName )
            {
                // Only an integer field named exactly "type" is mapped to a type name; every other
                // value is returned unchanged.
                short type = 0;
                if (Int16.TryParse(val.ToString(), out type) )
                {
                    // Values outside 0..34 stay numeric, so a "type" column may hold a mix of
                    // names and numbers.
                    if (type >= 0 && type < AptDtype2string.Length)
                    {
                        return (AptDtype2string[type] );
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// If the name is "_&keyvals", then we try to extract a better name into its parent
        /// hdf5 fold.
        /// </summary>
        /// <param name="dsName"></param>
        /// <returns></returns>
        protected string ExtractDsNameInResultFile(string dsName)
        {
            // Example: "/Dset_IO_HDF5_Gdh/sfield_PA_setinfo/_&keyvals" becomes
            // "/Dset_IO_HDF5_Gdh/sfield_PA_setinfo" and then "sfield_PA_setinfo".
            dsName = dsName.Replace("/_&keyvals", "");
            int i = dsName.LastIndexOf('/');
            // A path ending in '/' or holding no '/' is returned whole instead of as an empty
            // name.
            if (i >= 0 && i < dsName.Length - 1)
            {
                return dsName.Substring(i + 1);
            }

            return dsName;
        }
       
        /// <summary>
        /// If it's a dataset, read it through hdf5 library. Otherwise, it's a group, go rercursive.
        /// </summary>
        protected void ReadResultFileParameters(GroupInfo resultFileGroup, ref DataSet dataForResultFile)
        {
            // Depth-first walk; tables are added in file order, which decides which duplicate key
            // RetrieveParameter finds first when no group is given.
            foreach (GroupInfo gi in resultFileGroup.Children)
            {
                if (gi.TypeInString.ToLower() == "dataset")
                {
                    DataTable dt = null;
                    if ("_&keyvals" == gi.Name)
                    {
                        dt = ReadDataSet(gi.Location, ExtractDsNameInResultFile(gi.Location));
                    }
                    else
                    {
                        dt = ReadDataSet(gi.Location, gi.Name);
                    }
                    if (dt != null)
                    {
                        // DataTableCollection.Add throws DuplicateNameException if two datasets
                        // produce the same table name.
                        dataForResultFile.Tables.Add(dt);
                    }
                }
                else if (gi.TypeInString.ToLower() == "group")
                {
                    ReadResultFileParameters(gi, ref dataForResultFile);
                }
            }
        }
        #endregion

        #region - Overriden Methods
        /// <summary>
        /// Implement your own InitializeData method in your own object
        /// </summary>
        protected override void InitializeData()
        {
            ReadHeaderParameterFromResultFile();
        }

        /// <summary>
        /// Close the hdf5 file.
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (_parameters != null)
            {
                _parameters.Clear();
                _parameters = null;
            }
        }

        /// <summary>
        /// Open a Hdf5 file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public override bool Open(string fileName)
        {
            bool flag = base.Open(fileName);
            if (flag)
            {
                // Only APT2 result files are accepted; reference models belong to
                // Hdf5RefModelReader.
                if (Hdf5FileType.APT2_RESULT != _fileType)
                {
                    base.Close();
                    flag = false;
                }
                else
                {
                    InitializeData();
                }
            }
            return flag;
        }

        /// <summary>
        /// Lookup a certain parameter from the hdf5 file. Use itme to
        /// represent the geometry file in future versions. 
        /// It will return a bool value to indicate whether we have the 
        /// parameter in the file. It has out parameter value to return 
        /// the result.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected override bool RetrieveParameter(string key, ref object value, string groupName = "")
        {
            value = null;

            DataTable dt = null;
            // With a group name, the last matching row wins, and true is returned only when a row
            // matched.
            if (!String.IsNullOrEmpty(groupName))
            {
                dt = GetParameterTable(groupName);
                if ( dt != null)
                {
                    if ( dt.Columns.Contains("key") && dt.Columns.Contains("val") )
                    {
                        foreach (DataRow dr in dt.Rows )
                        {
                            if (dr["key"].ToString() == key)
                            {
                                value = dr["val"];
                            }
                        }
                    }
                    return value != null;
                }
            }
            else
            {
                // Without a group name, all tables are searched and the first match wins.
                foreach (DataTable dataForTable in _parameters.Tables)
                {
                    if (dataForTable.Columns.Contains("key") && dataForTable.Columns.Contains("val"))
                    {

                        foreach (DataRow dr in dataForTable.Rows)
                        {
                            if (dr["key"].ToString() == key)
                            {
                                value = dr["val"];
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// ResultFile is supposed to have multiple group on list of parameter in different
        /// catolog. We provide this method to extracte all parameter from the file for given
        /// group.
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public override List<KeyValuePair<string, string>> GetAllParameters(string groupName = "")
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

            if (String.IsNullOrEmpty(groupName))
            {
                // Only tables that have both "key" and "val" columns are included; other datasets
                // are skipped.
                foreach (DataTable dataForTable in _parameters.Tables)
                {
                    if (dataForTable.Columns.Contains("key") && dataForTable.Columns.Contains("val"))
                    {

                        foreach (DataRow dr in dataForTable.Rows)
                        {
                            // DataRow cells hold DBNull rather than null, so DBNull becomes ""
                            // here through ToString.
                            string key = dr["key"] != null ? dr["key"].ToString() : "";
                            string val = dr["val"] != null ? dr["val"].ToString() : "";
                            parameters.Add(new KeyValuePair<string, string>(key, val));
                        }
                    }
                }
            }
            else
            {
                DataTable dt = GetParameterTable(groupName);
                // As in the ungrouped branch, a table without "key" and "val" columns is skipped.
                if (dt != null && dt.Columns.Contains("key") && dt.Columns.Contains("val"))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        string key = dr["key"] != null ? dr["key"].ToString() : "";
                        string val = dr["val"] != null ? dr["val"].ToString() : "";
                        parameters.Add(new KeyValuePair<string, string>(key, val));
                    }
                }
            }
            return parameters;
        }

        #endregion
    }
}
