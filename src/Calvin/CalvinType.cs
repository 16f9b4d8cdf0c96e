namespace Zensaro.Data.Calvin
{
    /// <summary>
    /// The value types of the Calvin file format.
    /// </summary>
    public enum CalvinType : int
    {
        /// <summary>
        /// Byte and Short are signed, UByte and UShort unsigned; String holds 8-bit text and
        /// WString 16-bit.
        /// </summary>
        Byte = 0,
        UByte = 1,
        Short = 2,
        UShort = 3,
        Int = 4,
        UInt = 5,
        Float = 6,
        String = 7,
        WString = 8,
    }
}
