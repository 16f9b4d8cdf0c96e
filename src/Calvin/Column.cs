using System;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Defines a column (i.e. name and type) and corresponding get/set methods for a table in a data set.
    /// </summary>
    public abstract class Column : IColumn
    {
        /// <summary>
        /// The name is the sole identity used by Equals and GetHashCode in derived columns.
        /// </summary>
        private readonly string name;
        private readonly CalvinType type;
        /// <summary>
        /// The number of bytes this column takes in a row. It may exceed the natural size of the
        /// type, for example to hold a fixed-width string.
        /// </summary>
        private readonly int size;

        /// <summary>
        /// Gets the name of this column.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the Calvin data type of this column.
        /// </summary>
        public CalvinType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Gets the size of this column in bytes.
        /// </summary>
        public int Size
        {
            get { return size; }
        }

        /// <summary>
        /// Gets the value as an object given the data byte array.
        /// </summary>
        public abstract object GetValueObject(byte[] bytes);
        /// <summary>
        /// Reads the boxed value starting at index in a row buffer.
        /// </summary>
        public abstract object GetValueObject(byte[] bytes, int index);

        /// <summary>
        /// Creates a new column with given name and Calvin data type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="type"> Calvin data type of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public Column(string name, CalvinType type, int size)
        {
            // The string passed is used as the parameter name of the exception, not as its
            // message.
            if (name == null)
                throw new ArgumentNullException("Name cannot be null.");
            this.name = name;
            this.type = type;
            // Fields are assigned before the size check, but a failed check still throws, so no
            // half-built column escapes.
            this.size = size;

            // A size equal to the type's natural size is allowed; anything smaller throws.
            if (size < Calvin.GetCalvinSize(type))
                throw new ArgumentException("The column size " + size + " for Calvin type " + Calvin.ToMIMEType(type)
                    + " must be at least " + Calvin.GetCalvinSize(type));
        }
    }

    /// <summary>
    /// Defines a column (i.e. name and type) and corresponding get/set methods for a table in a data set
    /// with an associated C# type.
    /// </summary>
    /// <typeparam name="T"> C# data type associated with Calvin data type. </typeparam>
    public abstract class Column<T> : Column
    {
        /// <summary>
        /// Creates a new column with given name and Calvin data type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="type"> Calvin data type of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if the given Calvin type isn't compatible with T. </exception>
        public Column(string name, CalvinType type, int size)
            : base(name, type, size)
        {
            // Rejects mismatched pairings, such as an int column declared with a Calvin float
            // type, when the column is built.
            if (Calvin.ToType(type) != typeof(T))
                throw new ArgumentException("Calvin type " + Calvin.ToMIMEType(type) + " is not compatible with the generic type " + typeof(T));
        }

        /// <summary>
        /// Creates a new column with given name and Calvin data type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="type"> Calvin data type of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if the given Calvin type is not compatible with T
        /// or if an explicit column size is needed (i.e. the Calvin type is variable length such as String). </exception>
        public Column(string name, CalvinType type)
            : this(name, type, Calvin.GetCalvinSize(type))
        {
            // This check runs after the chained constructor, so string types first pass the size
            // check using their minimum size and only then throw here.
            if (type == CalvinType.String || type == CalvinType.WString)
                throw new ArgumentException("An explicit column size must be specified for Calvin type " + Calvin.ToMIMEType(type));
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public abstract T GetValue(byte[] bytes, int index);

        /// <summary>
        /// Gets the value from the given data byte array at index 0.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <returns> The value. </returns>
        public T GetValue(byte[] bytes)
        {
            // Shorthand for a buffer that holds a single value at its start.
            return GetValue(bytes, 0);
        }

        /// <summary>
        /// Gets the value from the given data byte array given at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value as an object. </returns>
        public override object GetValueObject(byte[] bytes, int index)
        {
            // Boxes value types; use GetValue to avoid the allocation.
            return GetValue(bytes, index);
        }

        /// <summary>
        /// Gets the value from the given data byte array at index 0.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <returns> The value as an object. </returns>
        public override object GetValueObject(byte[] bytes)
        {
            // Reads the boxed value from the start of the buffer.
            return GetValueObject(bytes, 0);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public abstract void SetValue(byte[] bytes, int index, T value);

        /// <summary>
        /// Sets the value in the given data byte array at index 0.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="value"> the value. </param>
        public void SetValue(byte[] bytes, T value)
        {
            // Writes the value at the start of the buffer.
            SetValue(bytes, 0, value);
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// This method returns false if the name is <c>null</c> for either this column
        /// or the other column.
        /// </summary>
        /// <param name="obj"> An object to compare with this object. </param>
        /// <returns> true if the current object is equal to the other parameter; otherwise, false. </returns>
        public override bool Equals(object obj)
        {
            // Only the name is compared, so two columns with the same name but different types or
            // sizes count as equal.
            return obj is IColumn &&
                this.Name == ((IColumn)obj).Name;
        }

        /// <summary>
        /// Serves as a hash function for columns.
        /// </summary>
        /// <returns> A hash code for the current column. </returns>
        public override int GetHashCode()
        {
            // Matches Equals by hashing only the name.
            return this.Name.GetHashCode();
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of byte. Column size is 1 byte.
    /// Values are converted to a <c>sbyte</c> in C#.
    /// </summary>
    public class ByteColumn : Column<sbyte>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public ByteColumn(string name, int size)
            : base(name, CalvinType.Byte, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public ByteColumn(string name)
            : base(name, CalvinType.Byte)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override sbyte GetValue(byte[] bytes, int index)
        {
            // The range given by index and Size must lie inside bytes.
            return Calvin.GetCalvinByte(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, sbyte value)
        {
            Calvin.SetCalvinByte(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of unsigned byte. Column size is 1 byte.
    /// Values are converted to an <c>byte</c> in C#.
    /// </summary>
    public class UByteColumn : Column<byte>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public UByteColumn(string name, int size)
            : base(name, CalvinType.UByte, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public UByteColumn(string name)
            : base(name, CalvinType.UByte)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override byte GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinUByte(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, byte value)
        {
            Calvin.SetCalvinUByte(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of short. Column size is 2 bytes.
    /// Values are converted to a <c>short</c> in C#.
    /// </summary>
    public class ShortColumn : Column<short>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public ShortColumn(string name, int size)
            : base(name, CalvinType.Short, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public ShortColumn(string name)
            : base(name, CalvinType.Short)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override short GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinShort(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, short value)
        {
            Calvin.SetCalvinShort(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of unsigned short. Column size is 2 bytes.
    /// Values are converted to an <c>ushort</c> in C#.
    /// </summary>
    public class UShortColumn : Column<UInt16>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public UShortColumn(string name, int size)
            : base(name, CalvinType.UShort, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public UShortColumn(string name)
            : base(name, CalvinType.UShort)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override ushort GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinUShort(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, ushort value)
        {
            Calvin.SetCalvinUShort(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of integer. Column size is 4 bytes.
    /// Values are converted to an <c>int</c> in C#.
    /// </summary>
    public class IntColumn : Column<int>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public IntColumn(string name, int size)
            : base(name, CalvinType.Int, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public IntColumn(string name)
            : base(name, CalvinType.Int)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override int GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinInt(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, int value)
        {
            Calvin.SetCalvinInt(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of unsigned integer. Column size is 4 bytes.
    /// Values are converted to an <c>uint</c> in C#.
    /// </summary>
    public class UIntColumn : Column<uint>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public UIntColumn(string name, int size)
            : base(name, CalvinType.UInt, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public UIntColumn(string name)
            : base(name, CalvinType.UInt)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override uint GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinUInt(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, uint value)
        {
            Calvin.SetCalvinUInt(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of float. Column size is 4 bytes.
    /// Values are converted to a <c>float</c> in C#.
    /// </summary>
    public class FloatColumn : Column<float>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public FloatColumn(string name, int size)
            : base(name, CalvinType.Float, size)
        {
        }

        /// <summary>
        /// Creates a new column with given name where size equals size of Calvin type.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        public FloatColumn(string name)
            : base(name, CalvinType.Float)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override float GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinFloat(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, float value)
        {
            Calvin.SetCalvinFloat(bytes, index, value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of ASCII string. Column has variable size.
    /// Values are converted to a <c>string</c> in C#.
    /// </summary>
    public class StringColumn : Column<string>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public StringColumn(string name, int size)
            : base(name, CalvinType.String, size)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override string GetValue(byte[] bytes, int index)
        {
            // The caller must give a buffer long enough for this column's Size from index onward.
            return Calvin.GetCalvinString(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, string value)
        {
            // Size holds the 4-byte prefix and one byte a character, so a longer value is cut to fit.
            Calvin.SetCalvinString(bytes, index, value.Length > Size - 4 ? value.Substring(0, Size - 4) : value);
        }
    }

    /// <summary>
    /// Column corresponding to Calvin data type of unicode string. Column has variable size.
    /// Values are converted to a <c>string</c> in C#.
    /// </summary>
    public class WStringColumn : Column<string>
    {
        /// <summary>
        /// Creates a new column with given name and size.
        /// </summary>
        /// <param name="name"> name of column. </param>
        /// <param name="size"> size of column. </param>
        /// <exception cref="ArgumentNullException"> if name is <c>null</c>. </exception>
        /// <exception cref="ArgumentException"> if size is less than required size. </exception>
        public WStringColumn(string name, int size)
            : base(name, CalvinType.WString, size)
        {
        }

        /// <summary>
        /// Gets the value from the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <returns> The value. </returns>
        public override string GetValue(byte[] bytes, int index)
        {
            return Calvin.GetCalvinWString(bytes, index);
        }

        /// <summary>
        /// Sets the value in the given data byte array at the given index.
        /// </summary>
        /// <param name="bytes"> the data byte array. </param>
        /// <param name="index"> the start index. </param>
        /// <param name="value"> the value. </param>
        public override void SetValue(byte[] bytes, int index, string value)
        {
            // A wide string uses two bytes per character after the 4-byte prefix, so a longer value
            // is cut to (Size - 4) / 2 characters.
            Calvin.SetCalvinWString(bytes, index, value.Length > (Size - 4) / 2 ? value.Substring(0, (Size - 4) / 2) : value);
        }
    }
}
