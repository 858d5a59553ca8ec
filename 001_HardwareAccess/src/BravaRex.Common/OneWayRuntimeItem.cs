namespace BravaRex.Common
{
    /// <summary>
    /// A control whose run-time status changed: it now needs, or no longer needs, a reboot.
    /// </summary>
    public class OneWayRuntimeItem
    {
        public uint ControlId { get; set; }

        public decimal Value { get; set; }

        public bool RebootRequired { get; set; }
    }
}
