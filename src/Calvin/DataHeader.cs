using System;
using System.Collections.Generic;
using System.Threading;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Container of metadata in a Calvin data file.
    /// </summary>
    public class DataHeader
    {
        /// <summary>
        /// Gets the data type of this data header.
        /// For instance, in a CDF and CEL file, this would be the GUID indicating the file type.
        /// </summary>
        public string DataTypeIdentifier { get; private set; }

        /// <summary>
        /// Gets or sets the unique GUID of this file.
        /// </summary>
        public string FileIdentifier { get; set; }

        /// <summary>
        /// Gets the creation time of this data header formatted according to the
        /// ISO 8601 Calvin standard.
        /// </summary>
        public string CreationDateTime { get; private set; }

        /// <summary>
        /// Gets the name of the locale used by this data header.
        /// </summary>
        public string Locale { get; private set; }

        /// <summary>
        /// Gets all the parameters contained within this data header.
        /// </summary>
        public ParameterCollection Parameters { get; private set; }

        /// <summary>
        /// Gets the metadata of data structures which directly precede this data header.
        /// </summary>
        public ParentDataHeaderAccessor ParentDataHeaders { get; private set; }

        /// <summary>
        /// Gets the metadata of this data header and precending data headers in sequential order.
        /// </summary>
        public DataHeaderLevelAccessor DataHeaderLevels { get; private set; }

        /// <summary>
        /// Represents a set of <see cref="DataHeader">DataHeader</see>s which can be accessed by index.
        /// </summary>
        public class ParentDataHeaderAccessor : List<DataHeader>
        {
            /// <summary>
            /// Initializes the accessor with the given collection of data headers.
            /// </summary>
            /// <param name="dataHeaders"> the initial data headers. </param>
            public ParentDataHeaderAccessor(IEnumerable<DataHeader> dataHeaders) : base(dataHeaders) { }

            /// <summary>
            /// Gets the data header with the given data type identifier.
            /// </summary>
            /// <param name="dataTypeIdentifier"> the data type identifier. </param>
            /// <returns> The <see cref="DataHeader">DataHeader</see>. </returns>
            /// <exception cref="KeyNotFoundException"> if no data header with the given name exists. </exception>
            public DataHeader this[string dataTypeIdentifier]
            {
                // Looks only at direct parents, not deeper ancestors.
                get
                {
                    DataHeader dataHeader;
                    if (!TryGetDataHeader(dataTypeIdentifier, out dataHeader))
                        throw new KeyNotFoundException("No direct parent data header found with data type identifier: " + dataTypeIdentifier);
                    return dataHeader;
                }
            }

            /// <summary>
            /// Attempts to retrieve the data header with the given data type identifier.
            /// </summary>
            /// <param name="dataTypeIdentifier"> the data type identifier. </param>
            /// <param name="dataHeader"> the data header, if found. </param>
            /// <returns> true if the data header was found; false otherwise. </returns>
            /// <exception cref="ArgumentNullException"> if the given data type identifier is <c>null</c>. </exception>
            public bool TryGetDataHeader(string dataTypeIdentifier, out DataHeader dataHeader)
            {
                if (dataTypeIdentifier == null)
                    throw new ArgumentNullException("Data type identifier cannot be null.");
                foreach (DataHeader h in this)
                {
                    // The first parent with a matching identifier wins, so duplicates are
                    // shadowed.
                    if (h.DataTypeIdentifier == dataTypeIdentifier)
                    {
                        dataHeader = h;
                        return true;
                    }
                }
                dataHeader = null;
                return false;
            }

            /// <summary>
            /// Attempts to remove the first data header found with the given data type identifier.
            /// </summary>
            /// <param name="dataTypeIdentifier"> the data type identifier. </param>
            /// <returns> true if the data header was removed; false otherwise. </returns>
            /// <exception cref="ArgumentNullException"> if the given data type identifier is <c>null</c>. </exception>
            public bool Remove(string dataTypeIdentifier)
            {
                if (dataTypeIdentifier == null)
                    throw new ArgumentNullException("Data type identifier cannot be null.");
                foreach (DataHeader h in this)
                {
                    // Returning at once stops the list from changing while the foreach is still
                    // enumerating it.
                    if (h.DataTypeIdentifier == dataTypeIdentifier)
                        return Remove(h);
                }
                return false;
            }

        }

        /// <summary>
        /// Represents the metadata of a data header and precending data headers in sequential order.
        /// </summary>
        public class DataHeaderLevelAccessor
        {
            private readonly DataHeader header;

            /// <summary>
            /// Initializes the accessor with the given data header.
            /// </summary>
            /// <param name="header"> the data header. </param>
            /// <exception cref="ArgumentNullException"> if data header is <c>null</c>. </exception>
            public DataHeaderLevelAccessor(DataHeader header)
            {
                if (header == null)
                    throw new ArgumentNullException("Data header cannot be null.");
                this.header = header;
            }

            /// <summary>
            /// Gets the n<sup>th</sup> data header.
            /// </summary>
            /// <param name="index"> index of data header to retrieve. </param>
            /// <returns> The <see cref="DataHeader">DataHeader</see>. </returns>
            public DataHeader this[int index]
            {
                get
                {
                    // Level 0 is this header itself, and each higher level follows the first
                    // parent only.
                    if (index == 0)
                        return header;
                    // Follows the chain of first parents, so for index 2 it returns the first
                    // parent's first parent. It throws if the chain ends early.
                    return header.ParentDataHeaders[0].DataHeaderLevels[index - 1];
                }
            }

            /// <summary>
            /// Gets the data header with the given data type identifier.
            /// </summary>
            /// <param name="dataTypeIdentifier"> data type identifier of data header to get. </param>
            /// <returns> The <see cref="DataHeader">DataHeader</see>. </returns>
            /// <exception cref="KeyNotFoundException"> if no data header with the given name exists. </exception>
            public DataHeader this[string dataTypeIdentifier]
            {
                get
                {
                    // Climbs only through first parents and checks this header before its
                    // ancestors; headers in other parent branches are never searched.
                    if (header.DataTypeIdentifier == dataTypeIdentifier)
                        return header;
                    else if (header.ParentDataHeaders.Count == 0)
                        throw new KeyNotFoundException("No data header found in hierarchy with data type identifier: " + dataTypeIdentifier);
                    return header.ParentDataHeaders[0].DataHeaderLevels[dataTypeIdentifier];
                }
            }
        }

        /// <summary>
        /// Constructs a new data header with the given data type identifier and default file identifier,
        /// creation datetime, and locale.
        /// </summary>
        /// <param name="dataTypeIdentifier"> data type identifier of this data header. </param>
        /// <exception cref="ArgumentNullException"> if data type identifier is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if data type identifier is empty. </exception>
        public DataHeader(string dataTypeIdentifier)
            : this(dataTypeIdentifier, Guid.NewGuid().ToString("D"), DateTime.Now.ToString("O"), Thread.CurrentThread.CurrentCulture.Name)
        {
        }

        /// <summary>
        /// Constructs a new data header with the given data.
        /// </summary>
        /// <param name="dataTypeIdentifier"> data type identifier of this data header. </param>
        /// <param name="fileIdentifier"> unique GUID of this file. The format of this GUID is
        /// specified the System.Guid "D" format specifier. </param>
        /// <param name="creationDateTime"> creation date of this data header according to the
        /// ISO 8601 Calvin standard. </param>
        /// <param name="locale"> locale of this data header. </param>
        /// <exception cref="ArgumentNullException"> if data type identifier is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if data type identifier is empty. </exception>
        public DataHeader(string dataTypeIdentifier, string fileIdentifier, string creationDateTime, string locale)
            : this(dataTypeIdentifier, fileIdentifier, creationDateTime, locale, new IParameter[0], new DataHeader[0]) { }

        /// <summary>
        /// Constructs a new data header with the given data.
        /// </summary>
        /// <param name="dataTypeIdentifier"> data type identifier of this data header. </param>
        /// <param name="fileIdentifier"> unique GUID of this file. The format of this GUID is
        /// specified the System.Guid "D" format specifier. </param>
        /// <param name="creationDateTime"> creation date of this data header according to the
        /// ISO 8601 Calvin standard. </param>
        /// <param name="locale"> locale of this data header. </param>
        /// <param name="parameters"> initial parameters contained within this data header. </param>
        /// <param name="parentDataHeaders"> initial metadata of data structures which directly precede
        /// this data header. </param>
        /// <exception cref="ArgumentNullException"> if data type identifier is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if data type identifier is empty. </exception>
        public DataHeader(string dataTypeIdentifier, string fileIdentifier, string creationDateTime, string locale,
            IEnumerable<IParameter> parameters, IEnumerable<DataHeader> parentDataHeaders)
        {
            if (dataTypeIdentifier == null)
                throw new ArgumentNullException("Data type identifier cannot be null.");
            if (dataTypeIdentifier.Length == 0)
                throw new ArgumentException("Data type identifier cannot be empty.");
            // Only the type identifier must be non-empty; the other strings need only be non-null.
            this.DataTypeIdentifier = dataTypeIdentifier;

            if (fileIdentifier == null)
                throw new ArgumentNullException("File identifier cannot be null.");
            this.FileIdentifier = fileIdentifier;

            if (creationDateTime == null)
                throw new ArgumentNullException("Creation datetime cannot be null.");
            this.CreationDateTime = creationDateTime;

            if (locale == null)
                throw new ArgumentNullException("Locale cannot be null.");
            this.Locale = locale;

            Parameters = new ParameterCollection(parameters);
            // Both collections are copied, so later changes to the inputs do not reach this
            // header.
            ParentDataHeaders = new ParentDataHeaderAccessor(parentDataHeaders);

            // Built last because the level accessor reads this header's ParentDataHeaders when it
            // is indexed.
            DataHeaderLevels = new DataHeaderLevelAccessor(this);
        }
    }
}
