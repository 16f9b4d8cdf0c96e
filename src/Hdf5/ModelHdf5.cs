using System.Collections.Generic;


namespace Zensaro.Data.Hdf5
{
    public class GroupInfo
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string TypeInString { get; set; }
        public List<GroupInfo> Children { get; set; }
    }

    /// <summary>
    /// This contains a collection of SimpleTables
    /// </summary>
    public class SimpleTableSet
    {
        public List<SimpleTable> Tables { get; set; }
        public SimpleTableSet()
        {
            Tables = new List<SimpleTable>();
        }
    }

    /// <summary>
    /// Simple table class.
    /// </summary>
    public class SimpleTable
    {
        public List<string> Columns { get; private set; }
        public List<object[]> Rows { get; private set; }
        public string TableName { get; private set; }
        /// <summary>
        /// Starts with no columns and no rows.
        /// </summary>
        public SimpleTable(string tableName)
        {
            Columns = new List<string>();
            Rows = new List<object[]>();
            TableName = tableName;
        }

        /// <summary>
        /// The new row is sized to the current column count, so columns added afterwards leave
        /// older rows shorter. The row is not added to Rows.
        /// </summary>
        public object[] NewRow()
        {
            return new object[Columns.Count];
        }

        public void AddColumn(string name)
        {
            Columns.Add(name);
        }
    }
}
