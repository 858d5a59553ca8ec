/*
 * Names the register fields that MsrFieldResolver places in its table. The members take implicit
 * values from 0 upward by position, so inserting a member renumbers every later one.
 */
namespace BravaRex.Common
{
    /// <summary>
    /// Model-specific register fields; <see cref="MsrFieldResolver"/> gives each its register and bits.
    /// </summary>
    public enum MsrFieldId
    {
        MSR_PLATFORM_ID,
        MSR_CORE_THREAD_COUNT,
        /// <summary>
        /// All ten core ids map to bit 0 of the same register, and the core number appears only in
        /// the name.
        /// </summary>
        MSR_CORE_0_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_1_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_2_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_3_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_4_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_5_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_6_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_7_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_8_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CORE_9_MLC_STREAMER_PREFETCH_ENABLE,
        MSR_CLOCK_MODULATION,
        ProgrammableT_StateTarget,
        RingOverclockingRatioLimit,
        RingOverclockingCoreOffsetLimit,
        EnRegLinkSmbus,
        /// <summary>
        /// These eight ids map, in this order, to bytes 0 through 7 of a single register.
        /// </summary>
        TargetRatioClk3Increment1,
        TargetRatioClk3Increment2,
        TargetRatioClk3Increment3,
        TargetRatioClk3Increment4,
        TargetRatioClk4Increment1,
        TargetRatioClk4Increment2,
        TargetRatioClkSecondbInc1,
        TargetRatioClkSecondbInc2,
        TargetRatioClk13Increment,
        TarLlcVirMinVmin092Ratio,
        PkgRunningAvgPowerLimitMsrFieldId,
        PackageTdp,
        PackageTdcLock,
        CoreIaTdpLock,
        CoreGtTdpLock,
    }
}
