namespace BravaRex.Common
{
    /// <summary>
    /// One setting of an XMP profile as the BIOS reports it: a raw value and its number of decimal places.
    /// </summary>
    public class XmpControlData
    {
        public uint ControlId { get; set; }

        public uint Precision { get; set; }

        public uint Value { get; set; }

        public decimal FormattedValue { get; set; }
    }
}
