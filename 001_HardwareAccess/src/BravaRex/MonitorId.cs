/*
 * Gives each package-wide monitor a fixed uint id. There are 23 members, numbered 1 to 24 with 15
 * unassigned. No member has the value 0, so a default MonitorId names no monitor.
 */
namespace BravaRex
{
    /// <summary>
    /// Ids of the package-wide monitors. The names shared with <see cref="Common.CommonDefinitions.MonitorId"/> have the same values.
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
        /// <summary>
        /// This value follows 14 directly, because 15 is not used.
        /// </summary>
        ActivePerformanceCoreCount = 16,
        ActiveEfficientCoreCount = 17,
        GfxFrequency = 18,
        GfxMediaFrequency = 19,
        GfxVoltage = 20,
        GfxTemperature = 21,
        MemoryFrequency = 22,
        SaVoltage = 23,
        LongDurationMaintenance_LFM = 24,
    }
}
