using System;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Describes a column.
    /// </summary>
    public interface IColumn
    {
        /// <summary>
        /// Gets the column name.
        /// </summary>
        /// <value>The column name.</value>
        String Name { get; }

        /// <summary>
        /// Gets the column type.
        /// </summary>
        /// <value>The column type.</value>
        CalvinType Type { get; }

        /// <summary>
        /// Gets the size of this column, in bytes.
        /// </summary>
        /// <value>The column size.</value>
        Int32 Size { get; }

        /// <summary>
        /// Gets the value of this column from the given byte array,
        /// as an object.
        /// </summary>
        /// <param name="bytes">An array of bytes, from which to create the object.</param>
        /// <returns>
        /// The column value as an object; otherwise, if the byte array or array offset
        /// are invalid, <c>null</c>.
        /// </returns>
        Object GetValueObject(Byte[] bytes);

        /// <summary>
        /// Gets the value of this column from the given byte array and offset,
        /// as an object.
        /// </summary>
        /// <param name="bytes">An array of bytes, from which to create the object.</param>
        /// <param name="index">The offset into the byte array at which to create the object.</param>
        /// <returns>
        /// The column value as an object; otherwise, if the byte array or array offset
        /// are invalid, <c>null</c>.
        /// </returns>
        Object GetValueObject(Byte[] bytes, Int32 index);
    }
}
