/*
 * Holds definitions shared across the service: an enum of package-wide monitor ids whose numbers
 * are copied from BravaRex.MonitorId, an enum of per-core registers, and a conversion from degrees
 * Celsius to tenths of a kelvin.
 */
namespace BravaRex.Common
{
    public static class CommonDefinitions
    {
        /// <summary>
        /// Ids of the package-wide monitors, as in <see cref="BravaRex.MonitorId"/>.
        /// </summary>
        public enum MonitorId : uint
        {
            /// <summary>
            /// Each member takes its number from BravaRex.MonitorId, so casting a value between the
            /// two enums keeps the same monitor.
            /// </summary>
            PackageTemperature = BravaRex.MonitorId.PackageTemperature,
            PackagePower = BravaRex.MonitorId.PackagePower,
            IaPower = BravaRex.MonitorId.IaPower,
            GraphicsPower = BravaRex.MonitorId.GraphicsPower,
            ThrottlePercent = BravaRex.MonitorId.ThrottlePercent,
            PowerThrottlePercent = BravaRex.MonitorId.PowerThrottlePercent,
            CurrentThrottlePercent = BravaRex.MonitorId.CurrentThrottlePercent,
            GraphicsCurrentThrottle = BravaRex.MonitorId.GraphicsCurrentThrottle,
            ExternalVRThrottlePercent = BravaRex.MonitorId.ExternalVRThrottlePercent,
            PMAXThrottlePercent = BravaRex.MonitorId.PMAXThrottlePercent,
            RingFrequency = BravaRex.MonitorId.RingFrequency,
            MaxPcoreFrequency = BravaRex.MonitorId.MaxPcoreFrequency,
            MaxEcoreFrequency = BravaRex.MonitorId.MaxEcoreFrequency,
            ActiveCoreCount = BravaRex.MonitorId.ActiveCoreCount,
            ActivePerformanceCoreCount = BravaRex.MonitorId.ActivePerformanceCoreCount,
            ActiveEfficientCoreCount = BravaRex.MonitorId.ActiveEfficientCoreCount,
        }

        /// <summary>
        /// Per-core registers the platform service reads and writes on every core.
        /// </summary>
        public enum PerCoreFeature
        {
            /// <summary>
            /// These members have no explicit values, so they number 0 to 9 in declaration order;
            /// inserting one renumbers every member after it.
            /// </summary>
            TimestampCounter,
            Aperf,
            Mperf,
            Pstate,
            VidStatus,
            CoreTemperature,
            IA32_ENERGY_PERF_BIAS,
            IA32_PERF_CTL,
            IA32_HWP_REQUEST,
            IA32_HWP_REQUEST_PKG,
        }

        /// <summary>
        /// Converts degrees Celsius to tenths of a kelvin.
        /// </summary>
        public static long FromCelsiusToDeciKelvin(uint celsius)
        {
            // Multiplying by a long keeps celsius × 10 from overflowing uint; 2732 tenths is 273.2
            // K, so 25 °C gives 250 + 2732 = 2982.
            return (celsius * 10L) + 2732;
        }
    }
}
