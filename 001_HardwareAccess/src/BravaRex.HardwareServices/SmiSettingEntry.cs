namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A BIOS control and its stored value.
    /// </summary>
    public class SmiSettingEntry
    {
        public uint ControlId { get; set; }

        public uint SettingValue { get; set; }
    }
}
