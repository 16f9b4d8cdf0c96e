using System;

namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// Describes a parameter consisting of a string name and type, and a value.
    /// </summary>
    public interface IParameter
    {
        /// <summary>
        /// Gets the parameter name.
        /// </summary>
        /// <value>The parameter name.</value>
        String Name { get; }

        /// <summary>
        /// Gets the parameter type.
        /// </summary>
        /// <value>The parameter type.</value>
        CalvinType Type { get; }

        /// <summary>
        /// Gets the parameter value object.
        /// </summary>
        /// <value>The parameter value object.</value>
        Object ValueObject { get; }

        /// <summary>
        /// Gets the parameter value as a string.
        /// </summary>
        /// <value>The parameter value string.</value>
        String ValueString { get; }

        /// <summary>
        /// Returns the string representation of the parameter value suitable for use in style file (APT
        /// 1.1 and later).
        /// </summary>
        /// <returns>The string representation of the parameter value suitable for use in style file
        /// (APT 1.1 and later).</returns>
        string ToString();

        /// <summary>
        /// Returns the string representation of the parameter with delimiter specified for value in an 
        /// array value. Used for style file (APT 1.1 and later).
        /// </summary>
        /// <param name="delimiter">The character used to delimit values in array value.</param>
        /// <returns>The value string of this parameter according to the specified delimiter.</returns>
        String ToString(char delimiter);
    }

    /// <summary>
    /// Describes a parameter with floating point (i.e. real) value.
    /// </summary>
    public interface INumberParameter : IParameter
    {
        /// <summary>
        /// Gets the value of a number parameter.
        /// </summary>
        /// <value>The value of this number parameter.</value>
        Double NumberValue { get; }
    }

    /// <summary>
    /// Describes a parameter with integer value.
    /// </summary>
    public interface IIntegerParameter : INumberParameter, IParameter
    {
        /// <summary>
        /// Gets the value of a integer parameter.
        /// </summary>
        /// <value>The value of this integer parameter.</value>
        Int64 IntegerValue { get; }
    }
}
