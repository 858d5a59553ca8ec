namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Describes one monitor and the range of its readings.
    /// </summary>
    public class HardwareMonitorData
    {
        public uint MonitorId { get; set; }

        public decimal Min { get; set; }

        public decimal Max { get; set; }
    }
}
