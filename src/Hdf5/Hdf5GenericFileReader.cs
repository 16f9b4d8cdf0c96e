using System.Collections.Generic;
using System.Data;

namespace Zensaro.Data.Hdf5
{
    public class Hdf5GenericFileReader : Hdf5Reader
    {
        #region Protected Methods

        protected override void InitializeData()
        {
            // Do nothing
        }

        #endregion

        #region Public Methods

        public override void Close()
        {
            base.Close();
        }

        public override bool Open(string fileName, ref Hdf5FileType fileType)
        {
            // The type is set to UNKNOWN before opening, so it stays UNKNOWN even when opening
            // fails.
            fileType = Hdf5FileType.UNKNOWN;
            return Open(fileName);
        }

        public override bool Open(string fileName)
        {
            bool success = base.Open(fileName);
            if (success)
            {
                // Data setup runs only after the base open succeeds.
                InitializeData();
            }
            return success;
        }

        #endregion

        #region Public methods

        protected override bool RetrieveParameter(string key, ref object value, string groupName = "")
        {
            return false;
        }

        public override List<KeyValuePair<string, string>> GetAllParameters(string groupName = "")
        {
            return null;
        }

        protected void ParseReferenceModelFileParameterTable(DataTable dt, int col, ref List<KeyValuePair<string, string>> parameters)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (dr[col] == null)
                {
                    continue;
                }

                // Leading and trailing '#' and '%' characters are stripped, but spaces around the
                // key and value are kept.
                string[] keyvalue = dr[col].ToString().Trim(new char[] { '#', '%' }).Split('=');

                // Text with no '=' or with more than one '=' is skipped rather than treated as an
                // error.
                if (keyvalue.Length == 2)
                {
                    // Entries are appended, so repeated keys all stay in the list.
                    parameters.Add(new KeyValuePair<string, string>(keyvalue[0], keyvalue[1]));
                }
            }
        }

        #endregion
    }
}
