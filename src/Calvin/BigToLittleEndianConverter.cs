/*
 * Fixes a converter's input byte order to big-endian and its output order to little-endian. The
 * constructor sets both, and the properties re-declared with new make their setters private to
 * this class.
 */
namespace Zensaro.Data.Calvin
{
    public class BigToLittleEndianConverter : CalvinBitConverter
    {
        public BigToLittleEndianConverter()
        {
            InputEndian = Endian.Big;
            OutputEndian = Endian.Little;
        }

        private static BigToLittleEndianConverter instance;
        /// <summary>
        /// Created on the first get, then the same object is returned on every later get.
        /// </summary>
        public static BigToLittleEndianConverter Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BigToLittleEndianConverter();
                }
                return instance;
            }
        }
        
        public new Endian InputEndian
        {
            get { return base.InputEndian; }
            private set { base.InputEndian = value; }
        }
        
        public new Endian OutputEndian
        {
            get { return base.OutputEndian; }
            private set { base.OutputEndian = value; }
        }
    }
}
