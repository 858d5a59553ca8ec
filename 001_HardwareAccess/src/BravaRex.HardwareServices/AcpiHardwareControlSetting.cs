namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A value of a BIOS control: what the user sees and what the BIOS stores.
    /// </summary>
    public class AcpiHardwareControlSetting
    {
        public decimal DisplayValue { get; set; }

        public uint HardwareValue { get; set; }
    }
}
