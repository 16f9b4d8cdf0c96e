using System.Collections.Generic;
using System.Data;

namespace Zensaro.Data.Hdf5
{
    /// <summary>
    /// Class which implemented specifically for the reference model file.
    /// </summary>
    public class Hdf5RefModelReader : Hdf5Reader
    {
        /// <summary>
        /// Filled by InitializeData on open and set to null by Close, so lookups after Close find
        /// nothing.
        /// </summary>
        protected List<KeyValuePair<string, string>> _parameters;

        #region - Overwritten Methods
        /// <summary>
        /// Initialize the data to read when it is opened.
        /// </summary>
        protected override void InitializeData()
        {

            // APT1 and APT1.5 reference models share one layout; any other type leaves _parameters
            // as it was, so Open relies on the type check that follows.
            if (Hdf5FileType.APT1_REF_MODEL == _fileType || Hdf5FileType.APT1_5_REF_MODEL == _fileType )
            {
                ReadHeaderParameterFromApt1();
            }
            else if (Hdf5FileType.APT2_REF_MODEL == _fileType )
            {
                ReadHeaderParameterFromApt2();
            }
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
        /// At the same time open a file and obtain its type.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileType"></param>
        /// <returns></returns>
        public override bool Open(string fileName, ref Hdf5FileType fileType)
        {
            // Reset first so a failed open reports UNKNOWN rather than whatever the caller passed
            // in.
            fileType = Hdf5FileType.UNKNOWN;
            bool flag = Open(fileName);
            fileType = _fileType;
            return flag;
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
                // Data is read before the type check, so a rejected file is still parsed once
                // before it is closed.
                InitializeData();
                // Result files are handled by Hdf5ResultFileReader; this reader refuses them and
                // any unrecognized file.
                if (Hdf5FileType.UNKNOWN == _fileType || Hdf5FileType.APT2_RESULT == _fileType)
                {
                    base.Close();
                    flag = false;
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

            if ( _parameters != null )
            {
                // Linear scan that returns the first match, so a key repeated across datasets
                // resolves to its earliest entry.
                foreach (KeyValuePair<string, string> kp in _parameters )
                {
                    if (kp.Key == key)
                    {
                        value = kp.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// InventrysD file does not have grouped parameters. So we just return all parameters
        /// ignoreing groupName.
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public override List<KeyValuePair<string, string>> GetAllParameters(string groupName = "" )
        {
            // Returns the live list, not a copy; callers that modify it change what
            // RetrieveParameter sees, and it is null after Close.
            return _parameters;
        }

        #endregion

        #region - Protected methods relateded to InventrsyD
        /// <summary>
        /// If the gtype file is AtR1 format, special handles has to be implemnted 
        /// to change it into a standard format.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="col"></param>
        /// <param name="parameters"></param>
        protected void ParseReferenceModelFileParameterTable(DataTable dt, int col, ref List<KeyValuePair<string, string>> parameters )
        {
            // Each cell is expected to hold "key=value", possibly wrapped in '#' or '%' marks.
            foreach (DataRow dr in dt.Rows )
            {
                if (dr[col] != null)
                {
                    char[] delimiterChars = { '#', '%' };
                    // Trim removes only leading and trailing marks. For example "#gain=2.5%" gives
                    // key "gain" and value "2.5".
                    string[] keys = dr[col].ToString().Trim(delimiterChars).Split(new char[] { '=' });
                    // Cells with no '=' or with more than one '=' (such as "a=b=c") are dropped
                    // silently, as are cells whose value itself holds '='.
                    if (keys.Length == 2)
                    {
                        parameters.Add(new KeyValuePair<string, string>(keys[0], keys[1]));
                    }
                }
            }
        }

        /// <summary>
        /// Parse the parameter for apt1; this is to import @gtype and @vendor from hdf5 to
        /// the gType base class.
        /// </summary>
        protected void ReadHeaderParameterFromApt1()
        {
            _parameters = new List<KeyValuePair<string, string>>();

            // In APT1 files "Parameters" is a group, and every dataset under it contributes rows
            // from its first column.
            GroupInfo rootGroup = HasGroup("Parameters");
            if (rootGroup != null && rootGroup.Children != null)
            {
                foreach (GroupInfo gi in rootGroup.Children)
                {
                    if (gi.TypeInString.ToLower() == "dataset")
                    {
                        DataTable dt = ReadDataSet(gi.Location, gi.Name);
                        ParseReferenceModelFileParameterTable(dt, 0, ref _parameters);
                    }
                }
            }
        }

        /// <summary>
        /// Parse the parameter for InventrsyD; this is to import @gtype and @vendor from hdf5 to
        /// the gType base class.
        /// </summary>
        protected void ReadHeaderParameterFromApt2()
        {
            _parameters = new List<KeyValuePair<string, string>>();

            GroupInfo rootGroup = HasGroup("Parameters");
            // In APT2 files "Parameters" is itself a single dataset; only its "Parameter" column
            // is parsed, and a missing column yields an empty list.
            if (rootGroup != null && rootGroup.TypeInString.ToLower() == "dataset")
            {
                DataTable dt = ReadDataSet(rootGroup.Location, rootGroup.Name);
                int col = dt.Columns.IndexOf("Parameter");
                if (col >= 0)
                {
                    ParseReferenceModelFileParameterTable(dt, col, ref _parameters);
                }
            }
        }
        #endregion
    }
}
