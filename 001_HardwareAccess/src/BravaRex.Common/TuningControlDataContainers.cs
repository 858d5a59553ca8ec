/*
 * Gives tuning controls named ids that are fixed when the code is compiled. Each id is a const
 * uint inside its own nested static class, so code can write, for example,
 * TuningControlDataContainers.PerCore3Ratio.ControlId. The per-core groups are built by adding the
 * core index to a base value, which puts the index in the low byte. The domain voltage, current
 * and AVX entries mostly reuse constants from ControlIdHelper and TuningIds; the rest are plain
 * literals. Nothing here holds state or runs code. Because every member is const, callers compile
 * the numbers into their own code and can use them as switch case labels or attribute arguments.
 */
namespace BravaRex.Common
{
    /// <summary>
    /// Ids of the controls the dependency rules refer to, one nested class per control.
    /// A control that a device provides has the id the device gives it.
    /// </summary>
    public static class TuningControlDataContainers
    {
        // Turbo: ratio limit by number of active P-cores (ControlIdHelper.CoreMaxTurboRatio), package ratio, turbo and EIST.
        public static class Core0Ratio { public const uint ControlId = 0x80000100; }
        /// <summary>
        /// Core n's id is the base 0x80000100 plus n, so Core1Ratio is 0x80000101; the run covers n
        /// from 0 to 17 with no gaps.
        /// </summary>
        public static class Core1Ratio { public const uint ControlId = 0x80000101; }
        public static class Core2Ratio { public const uint ControlId = 0x80000102; }
        public static class Core3Ratio { public const uint ControlId = 0x80000103; }
        public static class Core4Ratio { public const uint ControlId = 0x80000104; }
        public static class Core5Ratio { public const uint ControlId = 0x80000105; }
        public static class Core6Ratio { public const uint ControlId = 0x80000106; }
        public static class Core7Ratio { public const uint ControlId = 0x80000107; }
        public static class Core8Ratio { public const uint ControlId = 0x80000108; }
        public static class Core9Ratio { public const uint ControlId = 0x80000109; }
        /// <summary>
        /// Past 9 the index shows up in hex: Core10Ratio is 0x80000100 + 10 = 0x8000010A, and
        /// Core17Ratio ends in 0x11.
        /// </summary>
        public static class Core10Ratio { public const uint ControlId = 0x8000010A; }
        public static class Core11Ratio { public const uint ControlId = 0x8000010B; }
        public static class Core12Ratio { public const uint ControlId = 0x8000010C; }
        public static class Core13Ratio { public const uint ControlId = 0x8000010D; }
        public static class Core14Ratio { public const uint ControlId = 0x8000010E; }
        public static class Core15Ratio { public const uint ControlId = 0x8000010F; }
        public static class Core16Ratio { public const uint ControlId = 0x80000110; }
        public static class Core17Ratio { public const uint ControlId = 0x80000111; }
        /// <summary>
        /// Unlike the names around it, this id is not in the 0x800001nn run and carries no core
        /// index in its low byte.
        /// </summary>
        public static class ProcessorCoreRatio { public const uint ControlId = 0xD0000005; }
        /// <summary>
        /// Aliases a ControlIdHelper constant instead of a literal, so its value follows that
        /// helper; being const, a change there reaches code in another assembly only when that
        /// assembly is rebuilt.
        /// </summary>
        public static class MaximumNonTurboRatio { public const uint ControlId = ControlIdHelper.EIST_BOUNDARY_RATIO_CONTROLID; }
        /// <summary>
        /// TurboEnable takes the helper's ENABLE_TDP_CONTROLID, so this name and that helper
        /// constant always hold the same id.
        /// </summary>
        public static class TurboEnable { public const uint ControlId = ControlIdHelper.ENABLE_TDP_CONTROLID; }
        public static class EistEnable { public const uint ControlId = ControlIdHelper.ENABLE_EIST_CONTROLID; }

        // Per P-core ratio and voltage: ControlIdHelper.ProcessorCoreRatioLimit, ProcessorCoreVoltageOverride, ProcessorCoreVoltageOffset.
        public static class PerCore0Ratio { public const uint ControlId = 0x80001000; }
        /// <summary>
        /// Per-core ratio ids are 0x80001000 plus the core index, for cores 0 to 17; this block is
        /// separate from the 0x80000100 run above, so PerCore1Ratio and Core1Ratio never compare
        /// equal.
        /// </summary>
        public static class PerCore1Ratio { public const uint ControlId = 0x80001001; }
        public static class PerCore2Ratio { public const uint ControlId = 0x80001002; }
        public static class PerCore3Ratio { public const uint ControlId = 0x80001003; }
        public static class PerCore4Ratio { public const uint ControlId = 0x80001004; }
        public static class PerCore5Ratio { public const uint ControlId = 0x80001005; }
        public static class PerCore6Ratio { public const uint ControlId = 0x80001006; }
        public static class PerCore7Ratio { public const uint ControlId = 0x80001007; }
        public static class PerCore8Ratio { public const uint ControlId = 0x80001008; }
        public static class PerCore9Ratio { public const uint ControlId = 0x80001009; }
        public static class PerCore10Ratio { public const uint ControlId = 0x8000100A; }
        public static class PerCore11Ratio { public const uint ControlId = 0x8000100B; }
        public static class PerCore12Ratio { public const uint ControlId = 0x8000100C; }
        public static class PerCore13Ratio { public const uint ControlId = 0x8000100D; }
        public static class PerCore14Ratio { public const uint ControlId = 0x8000100E; }
        public static class PerCore15Ratio { public const uint ControlId = 0x8000100F; }
        public static class PerCore16Ratio { public const uint ControlId = 0x80001010; }
        public static class PerCore17Ratio { public const uint ControlId = 0x80001011; }
        /// <summary>
        /// Voltage targets reuse the same low-byte core index over the base 0x80001100, so the
        /// three per-core ids of a core differ only in the third hex digit: core 5 has 0x80001005,
        /// 0x80001105 and 0x80001205.
        /// </summary>
        public static class PerCoreVoltageTarget0 { public const uint ControlId = 0x80001100; }
        public static class PerCoreVoltageTarget1 { public const uint ControlId = 0x80001101; }
        public static class PerCoreVoltageTarget2 { public const uint ControlId = 0x80001102; }
        public static class PerCoreVoltageTarget3 { public const uint ControlId = 0x80001103; }
        public static class PerCoreVoltageTarget4 { public const uint ControlId = 0x80001104; }
        public static class PerCoreVoltageTarget5 { public const uint ControlId = 0x80001105; }
        public static class PerCoreVoltageTarget6 { public const uint ControlId = 0x80001106; }
        public static class PerCoreVoltageTarget7 { public const uint ControlId = 0x80001107; }
        public static class PerCoreVoltageTarget8 { public const uint ControlId = 0x80001108; }
        public static class PerCoreVoltageTarget9 { public const uint ControlId = 0x80001109; }
        public static class PerCoreVoltageTarget10 { public const uint ControlId = 0x8000110A; }
        public static class PerCoreVoltageTarget11 { public const uint ControlId = 0x8000110B; }
        public static class PerCoreVoltageTarget12 { public const uint ControlId = 0x8000110C; }
        public static class PerCoreVoltageTarget13 { public const uint ControlId = 0x8000110D; }
        public static class PerCoreVoltageTarget14 { public const uint ControlId = 0x8000110E; }
        public static class PerCoreVoltageTarget15 { public const uint ControlId = 0x8000110F; }
        public static class PerCoreVoltageTarget16 { public const uint ControlId = 0x80001110; }
        public static class PerCoreVoltageTarget17 { public const uint ControlId = 0x80001111; }
        /// <summary>
        /// Offsets use the base 0x80001200; the index still fits in the low byte, since the highest
        /// index, 17, is 0x11.
        /// </summary>
        public static class PerCoreVoltageOffset0 { public const uint ControlId = 0x80001200; }
        public static class PerCoreVoltageOffset1 { public const uint ControlId = 0x80001201; }
        public static class PerCoreVoltageOffset2 { public const uint ControlId = 0x80001202; }
        public static class PerCoreVoltageOffset3 { public const uint ControlId = 0x80001203; }
        public static class PerCoreVoltageOffset4 { public const uint ControlId = 0x80001204; }
        public static class PerCoreVoltageOffset5 { public const uint ControlId = 0x80001205; }
        public static class PerCoreVoltageOffset6 { public const uint ControlId = 0x80001206; }
        public static class PerCoreVoltageOffset7 { public const uint ControlId = 0x80001207; }
        public static class PerCoreVoltageOffset8 { public const uint ControlId = 0x80001208; }
        public static class PerCoreVoltageOffset9 { public const uint ControlId = 0x80001209; }
        public static class PerCoreVoltageOffset10 { public const uint ControlId = 0x8000120A; }
        public static class PerCoreVoltageOffset11 { public const uint ControlId = 0x8000120B; }
        public static class PerCoreVoltageOffset12 { public const uint ControlId = 0x8000120C; }
        public static class PerCoreVoltageOffset13 { public const uint ControlId = 0x8000120D; }
        public static class PerCoreVoltageOffset14 { public const uint ControlId = 0x8000120E; }
        public static class PerCoreVoltageOffset15 { public const uint ControlId = 0x8000120F; }
        public static class PerCoreVoltageOffset16 { public const uint ControlId = 0x80001210; }
        /// <summary>
        /// Each per-core group ends at core 17, giving 18 entries per group; by the same rule a
        /// core 18 would take 0x80001012, 0x80001112 and 0x80001212.
        /// </summary>
        public static class PerCoreVoltageOffset17 { public const uint ControlId = 0x80001211; }

        // Voltage of each domain: mode, override and offset.
        public static class CoreVoltageMode { public const uint ControlId = TuningIds.ProcessorCoreVoltageMode; }
        /// <summary>
        /// The core-domain voltage trio comes from TuningIds, while the graphics and system agent
        /// entries that follow are literal numbers.
        /// </summary>
        public static class CoreVoltageOverride { public const uint ControlId = TuningIds.ProcessorCoreVoltageOverride; }
        public static class CoreVoltageOffset { public const uint ControlId = TuningIds.CoreVoltageOffset; }
        /// <summary>
        /// Graphics ids are not ordered like their names: the mode is 82, the override 81 and the
        /// target offset 83.
        /// </summary>
        public static class CpuGtVoltageMode { public const uint ControlId = 82; }
        public static class CpuGtOverride { public const uint ControlId = 81; }
        public static class GraphicsVoltageTargetOffset { public const uint ControlId = 83; }
        /// <summary>
        /// The system agent mode (10001) and override (191) are far apart, unlike the graphics
        /// trio, whose ids are consecutive.
        /// </summary>
        public static class CpuSaVoltageMode { public const uint ControlId = 10001; }
        public static class CpuSaOverride { public const uint ControlId = 191; }

        // Current limits (IccMax) of each domain.
        public static class IccMaxIa { public const uint ControlId = TuningIds.ProcessorCoreMaxCurrent; }
        public static class IccMaxGt { public const uint ControlId = TuningIds.ProcessorGraphicsMaxCurrent; }
        /// <summary>
        /// The only literal in the current-limit group; the IA, graphics and ring limits alias
        /// TuningIds.
        /// </summary>
        public static class IccMaxGtsLiceSystemAgent { public const uint ControlId = 103; }
        public static class IccMaxRing { public const uint ControlId = TuningIds.RingMaxCurrent; }

        // Package power limits.
        public static class PackagePowerLimit { public const uint ControlId = 47; }
        /// <summary>
        /// Power limit, extended power limit and adaptive power control take the consecutive ids
        /// 47, 48 and 49.
        /// </summary>
        public static class PackageExtendedPowerLimit { public const uint ControlId = 48; }
        public static class AdaptivePowerControl { public const uint ControlId = 49; }

        // Other controls of this processor generation.
        public static class BitClock { public const uint ControlId = 1; }
        /// <summary>
        /// BitClock, the graphics ratio limit and the uncore ratio have literal ids here, while the
        /// two AVX offsets alias TuningIds.
        /// </summary>
        public static class GraphicsNormalRatioLimit { public const uint ControlId = 59; }
        public static class UncoreRatio { public const uint ControlId = 76; }
        /// <summary>
        /// AvxOffset1 maps to the above-512 constant and AvxOffset2 to the above-256 one, so the
        /// numeric suffix runs opposite to the width in those names.
        /// </summary>
        public static class AvxOffset1 { public const uint ControlId = TuningIds.AvxRatioOffsetAbove512; }
        public static class AvxOffset2 { public const uint ControlId = TuningIds.AvxRatioOffsetAbove256; }

        // Controls of older processor generations, which no device of this one provides.
        public static class ConfigurableTdpControl { public const uint ControlId = 300; }
        /// <summary>
        /// Older-generation ids run from 300 to 325 without gaps, assigned in alphabetical order of
        /// the class names, and none of them equals any other literal id in this class.
        /// </summary>
        public static class CoreGtVoltageLimit { public const uint ControlId = 301; }
        public static class CoreGtVoltageLimitLock { public const uint ControlId = 302; }
        public static class CoreVoltageLimit { public const uint ControlId = 303; }
        public static class CoreVoltageLimitLock { public const uint ControlId = 304; }
        public static class CoreVoltageTarget { public const uint ControlId = 305; }
        public static class CpuGtVoltageTarget { public const uint ControlId = 306; }
        public static class CpuSaVoltageTarget { public const uint ControlId = 307; }
        /// <summary>
        /// IccMaxAtom belongs to this older block, not to the current-limit group above, so it has
        /// the literal 308 rather than a TuningIds constant.
        /// </summary>
        public static class IccMaxAtom { public const uint ControlId = 308; }
        public static class LlcDynamicPeriods { public const uint ControlId = 309; }
        public static class LongDurationPowerLimit { public const uint ControlId = 310; }
        public static class MemMultiDRatio { public const uint ControlId = 311; }
        public static class MemoryClockRatio { public const uint ControlId = 312; }
        public static class MinimumClockRatioOverride { public const uint ControlId = 313; }
        public static class PackagePowerLimitTimeWindow { public const uint ControlId = 314; }
        public static class PchOverride { public const uint ControlId = 315; }
        public static class PchVoltageMode { public const uint ControlId = 316; }
        public static class PchVoltageTarget { public const uint ControlId = 317; }
        public static class SandyBridgeCoreVoltageTargetOffset { public const uint ControlId = 318; }
        public static class SandyBridgeGraphicsVoltageTargetOffset { public const uint ControlId = 319; }
        public static class ShortDurationPowerLimit { public const uint ControlId = 320; }
        public static class SvidDisable { public const uint ControlId = 321; }
        public static class SvidVoltageOverride { public const uint ControlId = 322; }
        public static class TurboPowerLimit { public const uint ControlId = 323; }
        public static class TurboTimeLimitRatio { public const uint ControlId = 324; }
        /// <summary>
        /// TurboTimeLimitWindow closes the block at 325; all 26 entries of the block are plain
        /// literals with no alias to ControlIdHelper or TuningIds.
        /// </summary>
        public static class TurboTimeLimitWindow { public const uint ControlId = 325; }
    }
}
