namespace Zensaro.Data.Hdf5
{
    /// <summary>
    /// The kinds of HDF5 files.
    /// </summary>
    public enum Hdf5FileType : int
    {
        /// <summary>
        /// UNKNOWN is 0, the default value of an unset field of this type.
        /// </summary>
        UNKNOWN = 0,
        APT1_REF_MODEL = 1,
        APT1_5_REF_MODEL = 2,
        APT2_REF_MODEL = 3,
        APT2_RESULT = 4,
    }
}
