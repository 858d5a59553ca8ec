namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Reserved values in BIOS control data.
    /// </summary>
    public enum SpecialValues : uint
    {
        /// <summary>The BIOS value meaning "the BIOS chooses" on a control in dynamic mode.</summary>
        Transitional = 0xFFFFFFFE,

        /// <summary>The value count of a control whose values are listed one by one.</summary>
        DiscreteValuesFlag = 0xFFFFFFFF,
    }
}
