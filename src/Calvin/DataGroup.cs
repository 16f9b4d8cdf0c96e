using System;
using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Container of data in the same category found in a CDF &amp; CEL file.
    /// </summary>
    public class DataGroup
    {
        /// <summary>
        /// Gets the name of this data group.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets all the data sets contained within this data group.
        /// </summary>
        public DataSetAccessor DataSets { get; private set; }

        /// <summary>
        /// Represents a set of <see cref="DataSet">DataSet</see>s which can be accessed by index
        /// or by name.
        /// </summary>
        public class DataSetAccessor : List<DataSet>
        {
            /// <summary>
            /// Initializes the accessor with the given collection of data sets.
            /// </summary>
            /// <param name="dataSets"> the initial data sets. </param>
            public DataSetAccessor(IEnumerable<DataSet> dataSets) : base(dataSets) { }

            /// <summary>
            /// Gets the data set with the given name.
            /// </summary>
            /// <param name="dataSetName"> the data set name. </param>
            /// <returns> The <see cref="DataSet">DataSet</see>. </returns>
            /// <exception cref="KeyNotFoundException"> if no data set with the given name exists. </exception>
            public DataSet this[string dataSetName]
            {
                // Looks up by name in linear order and throws rather than returning null when
                // nothing matches.
                get
                {
                    DataSet dataSet;
                    // If several sets share a name, the first one in list order is returned.
                    if (!TryGet(dataSetName, out dataSet))
                        throw new KeyNotFoundException("No data set found with name: " + dataSetName);
                    return dataSet;
                }
            }

            /// <summary>
            /// Attempts to retrieve the data set with the given name.
            /// </summary>
            /// <param name="dataSetName"> the data set name. </param>
            /// <param name="dataSet"> the data set, if found. </param>
            /// <returns> true if the data set was found; false otherwise. </returns>
            /// <exception cref="ArgumentNullException"> if the given name is <c>null</c>. </exception>
            public bool TryGet(string dataSetName, out DataSet dataSet)
            {
                // A null name throws, so a data set named null cannot be looked up through this
                // method.
                if (dataSetName == null)
                    throw new ArgumentNullException("Data set name cannot be null.");
                // Linear scan with ordinal comparison. The list does not stop duplicate names from
                // being added.
                foreach (DataSet d in this)
                {
                    if (d.Name == dataSetName)
                    {
                        dataSet = d;
                        return true;
                    }
                }
                dataSet = null;
                return false;
            }

            /// <summary>
            /// Attempts to remove the first data set found with the given name.
            /// </summary>
            /// <param name="dataSetName"> the data set name. </param>
            /// <returns> true if the data set was removed; false otherwise. </returns>
            /// <exception cref="ArgumentNullException"> if the given name is <c>null</c>. </exception>
            public bool Remove(string dataSetName)
            {
                if (dataSetName == null)
                    throw new ArgumentNullException("Data set name cannot be null.");
                foreach (DataSet d in this)
                {
                    // Returning right after Remove keeps the list from changing while the foreach
                    // is still enumerating it.
                    if (d.Name == dataSetName)
                        return Remove(d);
                }
                return false;
            }
        }

        /// <summary>
        /// Constructs a new data group with the given name and no associated data sets.
        /// </summary>
        /// <param name="name"> data group name. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if name is empty. </exception>
        public DataGroup(string name) : this(name, new DataSet[0]) { }

        /// <summary>
        /// Constructs a new data group with the given name and associated data sets.
        /// </summary>
        /// <param name="name"> data group name. </param>
        /// <param name="dataSets"> initial data sets associated with this data group. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if name is empty. </exception>
        public DataGroup(string name, IList<DataSet> dataSets) {
            // Unlike DataSet, a data group also rejects an empty name.
            if (name == null)
                throw new ArgumentNullException("Name cannot be null.");
            if (name.Length == 0)
                throw new ArgumentException("Name cannot be empty.");
            this.Name = name;
            // The given list is copied, so later changes to it do not reach this group.
            DataSets = new DataSetAccessor(dataSets);
        }

        /// <summary>
        /// Indicates whether the current data group is equal to another object of the same type.
        /// </summary>
        /// <param name="obj"> An object to compare with this data group. </param>
        /// <returns> true if the current object is equal to the other parameter; otherwise, false. </returns>
        public override bool Equals(object obj) {
            // Groups are equal when their names match, whatever data sets they hold.
            return obj is DataGroup && this.Name == ((DataGroup)obj).Name;
        }

        /// <summary>
        /// Serves as a hash function for data groups.
        /// </summary>
        /// <returns> A hash code for the current data group. </returns>
        public override int GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
