namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A setting of an XMP profile as the BIOS reports it, scaled by 10^-Precision.
    /// </summary>
    public class XmpDisplayValue
    {
        public uint ControlId { get; set; }

        public uint Precision { get; set; }

        public uint DisplayValue { get; set; }
    }
}
