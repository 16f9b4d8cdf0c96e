using System;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Defines a parameter (i.e. name and type) and object representation of its value.
    /// </summary>
    public abstract class Parameter : IParameter
    {
        private readonly string name;
        private readonly CalvinType type;

        /// <summary>
        /// Gets the name of this parameter.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the Calvin data type of this parameter.
        /// </summary>
        public CalvinType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Gets the value as an object.
        /// </summary>
        public abstract object ValueObject { get; }
        
        /// <summary>
        /// Gets the <c>string</c> representation of the parameter value.
        /// </summary>
        /// <returns> <c>string</c> representation of parameter value. </returns>
        public string ValueString
        {
            // Throws NullReferenceException when the value is null, such as a StringParameter
            // built with a null value.
            get { return ValueObject.ToString(); }
        }

        /// <summary>
        /// Constructs a parameter with the given name and Calvin type.
        /// </summary>
        /// <param name="name"> name of parameter. </param>
        /// <param name="type"> Calvin data type of parameter. </param>
        /// <exception cref="ArgumentNullException"> if the name is <c>null</c>. </exception>
        public Parameter(string name, CalvinType type)
        {
            if (name == null)
                throw new ArgumentNullException("Name cannot be null.");
            this.name = name;
            this.type = type;
        }

        /// <summary>
        /// Gets the <c>string</c> representation of this parameter.
        /// This is called automatically by methods in <c>System.IO</c>, such as <c>WriteLine</c>.
        /// </summary>
        /// <returns> <c>string</c> representation of this parameter. </returns>
        public override string ToString()
        {
            return ToString(':');
        }

        /// <summary>
        /// Gets the <c>string</c> representation of this parameter.
        /// This is called automatically by methods in <c>System.IO</c>, such as <c>WriteLine</c>.
        /// </summary>
        /// <param name="delimiter"> Character used to delimit the parameter name and value. </param>
        /// <returns> <c>string</c> representation of this parameter. </returns>
        public string ToString(char delimiter)
        {
            // Produces text like "name:value" with the default delimiter.
            return this.Name + delimiter + this.ValueString;
        }
    }

    /// <summary>
    /// Defines a parameter (i.e. name and type) and typed value.
    /// </summary>
    /// <typeparam name="T"> data type associated with Calvin data type. </typeparam>
    public abstract class Parameter<T> : Parameter
    {
        /// <summary>
        /// Gets the typed value.
        /// </summary>
        public abstract T Value { get; }

        public override object ValueObject
        {
            get { return Value; }
        }

        /// <summary>
        /// Constructs a parameter with the given name and Calvin type.
        /// </summary>
        /// <param name="name"> name of parameter. </param>
        /// <param name="type"> Calvin data type of parameter. </param>
        /// <exception cref="ArgumentNullException"> if the name is <c>null</c> </exception>
        /// <exception cref="ArgumentException"> if the given Calvin type isn't compatible with T. </exception>
        public Parameter(string name, CalvinType type) : base(name, type)
        {
            // Rejects a mismatch between the Calvin type and T when the parameter is built.
            if (Calvin.ToType(type) != typeof(T))
                throw new ArgumentException("Calvin type " + Calvin.ToMIMEType(type) + " is not compatible with the generic type " + typeof(T));
        }
    }

    /// <summary>
    /// Represents a Calvin byte parameter as a C# <c>sbyte</c>.
    /// </summary>
    public class ByteParameter : Parameter<sbyte>, IIntegerParameter {
        private sbyte value;

        public override sbyte Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            get { return this.Value; }
        }

        public ByteParameter(string name, sbyte value) : base(name, CalvinType.Byte) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin unsigned byte parameter as a C# <c>byte</c>.
    /// </summary>
    public class UByteParameter : Parameter<byte>, IIntegerParameter {
        private byte value;

        public override byte Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            get { return this.Value; }
        }

        public UByteParameter(string name, byte value) : base(name, CalvinType.UByte) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin short parameter as a C# <c>short</c>.
    /// </summary>
    public class ShortParameter : Parameter<short>, IIntegerParameter {
        private short value;

        public override short Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            get { return this.Value; }
        }

        public ShortParameter(string name, short value) : base(name, CalvinType.Short) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin unsigned short parameter as a C# <c>ushort</c>.
    /// </summary>
    public class UShortParameter : Parameter<ushort>, IIntegerParameter {
        private ushort value;

        public override ushort Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            get { return this.Value; }
        }

        public UShortParameter(string name, ushort value) : base(name, CalvinType.UShort) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin integer parameter as a C# <c>int</c>.
    /// </summary>
    public class IntParameter : Parameter<int>, IIntegerParameter {
        private int value;

        public override int Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            get { return this.Value; }
        }

        public IntParameter(string name, int value) : base(name, CalvinType.Int) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin unsigned integer parameter as a C# <c>uint</c>.
    /// </summary>
    public class UIntParameter : Parameter<uint>, IIntegerParameter {
        private uint value;

        public override uint Value {
            get { return value; }
        }

        public double NumberValue {
            get { return this.Value; }
        }

        public long IntegerValue {
            // A uint always fits in a long, so no value is lost here.
            get { return this.Value; }
        }

        public UIntParameter(string name, uint value) : base(name, CalvinType.UInt) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin float parameter as a C# <c>float</c>.
    /// </summary>
    public class FloatParameter : Parameter<float>, INumberParameter {
        private float value;

        public double NumberValue {
            get { return this.Value; }
        }

        public override float Value {
            get { return value; }
        }

        public FloatParameter(string name, float value) : base(name, CalvinType.Float) {
            this.value = value;
        }
    }

    /// <summary>
    /// Represents a Calvin string or wstring parameter as a C# <c>string</c>.
    /// </summary>
    public class StringParameter : Parameter<string> {
        private string value;
        private int size;

        public override string Value {
            get { return value; }
        }

        public int Size {
            get { return size; }
        }

        public StringParameter(string name, CalvinType type, string value) : base(name, type) {
            if (type != CalvinType.String && type != CalvinType.WString)
                throw new ArgumentException("String parameter type must be a string type.");
            this.value = value;
            // Size counts bytes, so "abc" gives 3 for String and 6 for WString. A null value
            // throws here.
            size = (type == CalvinType.String) ? value.Length : value.Length * 2; // wstrings take twice as many chars
        }

        public StringParameter(string name, CalvinType type, string value, int size)
            : base(name, type) {
            if (type != CalvinType.String && type != CalvinType.WString)
                throw new ArgumentException("String parameter type must be a string type.");
            this.value = value;
            // The size is taken as given and is not checked against the value's length.
            this.size = size;
        }
    }
}
