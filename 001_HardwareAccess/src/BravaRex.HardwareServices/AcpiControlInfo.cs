namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A control as the BIOS describes it. A continuous control has ValueCount evenly spaced values
    /// from the minimum to the maximum; a discrete one has ValueCount = <see cref="SpecialValues.DiscreteValuesFlag"/>
    /// and lists its values separately. Display values are signed and scaled by 10^-Precision.
    /// </summary>
    public class AcpiControlInfo
    {
        public uint Id { get; set; }

        /// <summary>
        /// <see cref="ControlFlags"/> bits.
        /// </summary>
        public uint Flags { get; set; }

        public uint Precision { get; set; }

        public uint ValueCount { get; set; }

        public uint DefaultValue { get; set; }

        public uint MinimumBiosValue { get; set; }

        public uint MaximumBiosValue { get; set; }

        public uint MinimumDisplayValue { get; set; }

        public uint MaximumDisplayValue { get; set; }
    }
}
