namespace BravaRex.HardwareAccess
{
    // used to represent a supported value for a bit field, with the value
    // shown to the user and the raw value written to the drive.
    public class AtaSupportedValue
    {
        public decimal DisplayValue { get; set; }
        public ulong WriteValue { get; set; }
        /// <summary>
        /// A read-only value is kept out of the writable set, and a drive holding it makes the
        /// whole control read-only.
        /// </summary>
        public bool ReadOnly { get; set; }
    }
}
