using System;
using System.Collections;
using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Container of data table columns and associated parameters.
    /// </summary>
    public class DataSet
    {
        // preserves order of columns
        private IList<IColumn> columns;

        // must use ordinal string comparer since columns names are case-sensitive
        private IDictionary<string, IColumn> columnMap;

        /// <summary>
        /// Gets all the parameters contained within this data set.
        /// </summary>
        public ParameterCollection Parameters { get; private set; }

        /// <summary>
        /// Gets all the columns contained within this data set, which can
        /// be accessed by index, name, or enumeration.
        /// </summary>
        public ColumnAccessor Columns { get; private set; }

        /// <summary>
        /// Gets the name of this data set.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Represents column definitions which can be accessed by index, name, or enumeration.
        /// </summary>
        public class ColumnAccessor : IEnumerable<IColumn>
        {
            private readonly DataSet dataSet;

            /// <summary>
            /// Initializes this collection with the given data set containing
            /// the columns definitions of this collection.
            /// </summary>
            /// <param name="dataSet"> the data set. </param>
            /// <exception cref="ArgumentNullException"> if data set is <c>null</c>. </exception>
            public ColumnAccessor(DataSet dataSet)
            {
                if (dataSet == null)
                    throw new ArgumentNullException("Data set cannot be null.");
                this.dataSet = dataSet;
            }

            /// <summary>
            /// Gets the number of column definitions in this collection.
            /// </summary>
            public int Count { get { return dataSet.columns.Count; } }

            /// <summary>
            /// Enumerates all the columns contained in this data set. Their
            /// order is the same as the order in which they were specified
            /// when the data set was created.
            /// </summary>
            /// <returns> The <see cref="IEnumerator{IColumn}">enumerator</see> for the column definitions. </returns>
            public IEnumerator<IColumn> GetEnumerator()
            {
                return dataSet.columns.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return dataSet.columns.GetEnumerator();
            }

            /// <summary>
            /// Gets the column specified by the given index.
            /// </summary>
            /// <param name="index"> index of column. </param>
            /// <returns> The <see cref="IColumn">column</see>. </returns>
            public IColumn this[int index]
            {
                get { return dataSet.columns[index]; }
            }

            /// <summary>
            /// Gets the column specified by the given column name.
            /// </summary>
            /// <param name="columnName"> name of column. </param>
            /// <returns> The <see cref="IColumn">column</see>. </returns>
            /// <exception cref="ArgumentNullException"> if column name is <c>null</c>. </exception>
            /// <exception cref="KeyNotFoundException"> if no column with the given name exists. </exception>
            public IColumn this[string columnName]
            {
                get
                {
                    if (columnName == null)
                        throw new ArgumentNullException("Column name cannot be null.");
                    // The lookup is ordinal, so names are case-sensitive, and an unknown name
                    // throws KeyNotFoundException.
                    return dataSet.columnMap[columnName];
                }
            }

            /// <summary>
            /// Attempts to retrieve the column with the given name.
            /// </summary>
            /// <param name="columnName"> the column name. </param>
            /// <param name="column"> the column, if found. </param>
            /// <returns> true if the column was found; false otherwise. </returns>
            /// <exception cref="ArgumentNullException"> if the given name is <c>null</c>. </exception>
            public bool TryGet(string columnName, out IColumn column)
            {
                if (columnName == null)
                    throw new ArgumentNullException("Column name cannot be null.");
                return dataSet.columnMap.TryGetValue(columnName, out column);
            }
        }

        /// <summary>
        /// Constructs a new data set with the given name and column definitions.
        /// </summary>
        /// <param name="name"> name of data set. </param>
        /// <param name="columns"> columns defined for this data set. </param>
        public DataSet(string name, params IColumn[] columns)
            : this(name, (IEnumerable<IColumn>)columns)
        {
        }

        /// <summary>
        /// Constructs a new data set with the given name and column definitions.
        /// </summary>
        /// <param name="name"> name of data set. </param>
        /// <param name="columns"> columns defined for this data set. </param>
        public DataSet(string name, IEnumerable<IColumn> columns)
            : this(name, new IParameter[0], columns)
        {
        }

        /// <summary>
        /// Constructs a new data set with the given data.
        /// </summary>
        /// <param name="name"> name of data set. </param>
        /// <param name="parameters"> initial parameters contained within this data set. </param>
        /// <param name="columns"> columns defined for this data set. </param>
        public DataSet(string name, IEnumerable<IParameter> parameters, IEnumerable<IColumn> columns)
        {
            if (name == null)
                throw new ArgumentNullException("Name cannot be null.");
            Name = name;
            if (parameters == null)
                throw new ArgumentNullException("Parameters cannot be null.");
            Parameters = new ParameterCollection(parameters);
            if (columns == null)
                throw new ArgumentNullException("Columns cannot be null.");
            this.columns = new List<IColumn>();
            this.columnMap = new Dictionary<string, IColumn>();
            // Each column is added to both the list and the map, so the two stay in step from the
            // start.
            foreach (IColumn c in columns)
            {
                this.columns.Add(c);
                // A duplicate name keeps both entries in the list, but the map holds only the last
                // one, so name lookup and index lookup can return different columns.
                this.columnMap[c.Name] = c;
            }
            // Created after both collections exist, because the accessor reads them directly.
            Columns = new ColumnAccessor(this);
        }

        /// <summary>
        /// Indicates whether the current data set is equal to another object of the same type.
        /// </summary>
        /// <param name="obj"> An object to compare with this data set. </param>
        /// <returns> true if the current object is equal to the other parameter; otherwise, false. </returns>
        public override bool Equals(object obj)
        {
            // Equality uses the name only, not the columns or the parameters.
            return obj is DataSet && this.Name == ((DataSet)obj).Name;
        }

        /// <summary>
        /// Serves as a hash function for data set groups.
        /// </summary>
        /// <returns> A hash code for the current data set. </returns>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
