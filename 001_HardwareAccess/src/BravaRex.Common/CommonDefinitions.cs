namespace BravaRex.Common
{
    public static class CommonDefinitions
    {
        /// <summary>
        /// Ids of the package-wide monitors; the same values as <see cref="BravaRex.MonitorId"/>.
        /// </summary>
        public enum MonitorId : uint
        {
            PackageTemperature = 1,
            PackagePower = 2,
            IaPower = 3,
            GraphicsPower = 4,
            ThrottlePercent = 5,
            PowerThrottlePercent = 6,
            CurrentThrottlePercent = 7,
            GraphicsCurrentThrottle = 8,
            ExternalVRThrottlePercent = 9,
            PMAXThrottlePercent = 10,
            RingFrequency = 11,
            MaxPcoreFrequency = 12,
            MaxEcoreFrequency = 13,
            ActiveCoreCount = 14,
            ActivePerformanceCoreCount = 16,
            ActiveEfficientCoreCount = 17,
        }

        /// <summary>
        /// Per-core registers the platform service reads and writes on every core.
        /// </summary>
        public enum PerCoreFeature
        {
            TimestampCounter,
            Aperf,
            Mperf,
            Pstate,
            VidStatus,
            CoreTemperature,
            IA32_ENERGY_PERF_BIAS,
            IA32_HWP_REQUEST,
            IA32_HWP_REQUEST_PKG,
        }

        /// <summary>
        /// Converts degrees Celsius to tenths of a kelvin.
        /// </summary>
        public static long FromCelsiusToDeciKelvin(uint celsius)
        {
            return (celsius * 10L) + 2732;
        }
    }
}
