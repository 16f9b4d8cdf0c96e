namespace Zensaro.Data.Calvin {
    /// <summary>
    /// Singleton which converts between little- and big-endian formats.
    /// </summary>
    public class LittleToBigEndianConverter : CalvinBitConverter {
        /// <summary>
        /// Created on first use without locking, so two threads racing on first access may each get
        /// a separate instance.
        /// </summary>
        private static LittleToBigEndianConverter instance;

        /// <summary>
        /// Gets the singleton instance of this class.
        /// </summary>
        public static LittleToBigEndianConverter Instance {
            get {
                if (instance == null)
                    instance = new LittleToBigEndianConverter();
                return instance;
            }
        }

        /// <summary>
        /// Creates a converter from little-endian input to big-endian output.
        /// </summary>
        public LittleToBigEndianConverter() {
            // Converts int values to big-endian bytes, matching the length prefixes that
            // CalvinStringConverter writes.
            this.InputEndian = Endian.Little;
            this.OutputEndian = Endian.Big;
        }

        /// <summary>
        /// The private setter hides the base property, so callers cannot change the direction of
        /// this converter.
        /// </summary>
        new public Endian InputEndian {
            get { return base.InputEndian; }
            private set { base.InputEndian = value; }
        }

        new public Endian OutputEndian {
            get { return base.OutputEndian; }
            private set { base.OutputEndian = value; }
        }
    }
}
