/*
 * Holds fixed numeric ids of individual tuning controls. The ids are explicit and sparse, grouped
 * by tens, so gaps between them are expected and a new id must not reuse a taken number.
 */
namespace BravaRex.Common
{
    /// <summary>
    /// Ids of the controls the overclocking mailbox provides one by one.
    /// </summary>
    public static class TuningIds
    {
        /// <summary>
        /// These are const, so their values are copied into every compiled caller, and changing one
        /// means rebuilding the code that uses it.
        /// </summary>
        public const uint ProcessorCoreVoltageOverride = 2;
        public const uint CoreVoltageOffset = 34;
        public const uint ProcessorCoreVoltageMode = 35;
        public const uint ProcessorCoreMaxCurrent = 104;
        public const uint ProcessorGraphicsMaxCurrent = 106;
        public const uint RingMaxCurrent = 107;
        public const uint AVXIccMax = 108;
        public const uint CoreSlowSVIDSocClassTDC = 109;
        public const uint AvxRatioOffsetAbove256 = 120;
        public const uint AvxRatioOffsetAbove512 = 121;
        public const uint AvxScaleFactorAbove256 = 122;
        public const uint AvxScaleFactorAbove512 = 123;
        public const uint ThermalVelocityBoost = 130;
        public const uint DisableEntryThermalVelocityBoost = 131;
        public const uint CoreVmaxStress = 132;
        public const uint PSysCriticalTemp = 140;
        public const uint PsysOffset = 141;
        public const uint Iaa = 142;
        public const uint CacheVoltageOverride = 150;
        public const uint CacheVoltageMode = 151;
        public const uint CacheVoltageOffset = 152;
    }
}
