namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// The table of model-specific register fields. Every <see cref="MsrFieldId"/> has exactly one row;
    /// <see cref="FieldInfoBase{T}.IsCompatible"/> tells on which families it exists. Addresses and bits
    /// follow the Intel SDM, volume 4.
    /// </summary>
    public class MsrFieldResolver
    {
        private const ulong MSR_PLATFORM_ID = 0x17;
        private const ulong MSR_CORE_THREAD_COUNT = 0x35;
        private const ulong MSR_PLATFORM_INFO = 0xCE;
        private const ulong IA32_CLOCK_MODULATION = 0x19A;
        private const ulong MSR_MISC_FEATURE_CONTROL = 0x1A4;
        private const ulong MSR_TURBO_RATIO_LIMIT = 0x1AD;
        private const ulong MSR_TURBO_RATIO_LIMIT_CORES = 0x1AE;
        private const ulong MSR_PKG_POWER_LIMIT = 0x610;
        private const ulong MSR_RING_RATIO_LIMIT = 0x620;
        private const ulong MSR_PP0_POWER_LIMIT = 0x638;
        private const ulong MSR_PP1_POWER_LIMIT = 0x640;
        private const ulong MSR_SECONDARY_TURBO_RATIO_LIMIT = 0x650;

        private static readonly ProcessorFamily[] ArrowLake = { ProcessorFamily.Nova };

        private readonly List<MsrFieldInfo> fields = new List<MsrFieldInfo>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MsrFieldResolver"/> class.
        /// </summary>
        /// <param name="family">The family the service runs on; the table itself covers every family.</param>
        public MsrFieldResolver(ProcessorFamily family)
        {
            Add(MsrFieldId.MSR_PLATFORM_ID, MSR_PLATFORM_ID, 50, 3, false);

            // Bits 31:16 count the cores, bits 15:0 the threads.
            Add(MsrFieldId.MSR_CORE_THREAD_COUNT, MSR_CORE_THREAD_COUNT, 16, 16, false);

            // Bit 0 of MSR_MISC_FEATURE_CONTROL (L2 streamer prefetcher) of core n.
            Add(MsrFieldId.MSR_CORE_0_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_1_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_2_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_3_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_4_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_5_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_6_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_7_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_8_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);
            Add(MsrFieldId.MSR_CORE_9_MLC_STREAMER_PREFETCH_ENABLE, MSR_MISC_FEATURE_CONTROL, 0, 1, true);

            // On-demand clock modulation: bit 4 enable, bits 3:0 duty cycle.
            Add(MsrFieldId.MSR_CLOCK_MODULATION, IA32_CLOCK_MODULATION, 0, 5, true);

            // MSR_PLATFORM_INFO bit 30: the TCC activation offset is programmable.
            Add(MsrFieldId.ProgrammableT_StateTarget, MSR_PLATFORM_INFO, 30, 1, false);

            // Ring ratio limits: bits 6:0 maximum, bits 14:8 minimum.
            Add(MsrFieldId.RingOverclockingRatioLimit, MSR_RING_RATIO_LIMIT, 0, 7, true);
            Add(MsrFieldId.RingOverclockingCoreOffsetLimit, MSR_RING_RATIO_LIMIT, 8, 7, true);

            // MSR_PLATFORM_INFO bit 28: the turbo ratio limits are programmable.
            Add(MsrFieldId.EnRegLinkSmbus, MSR_PLATFORM_INFO, 28, 1, false);

            // The eight P-core turbo ratio buckets, one byte each.
            Add(MsrFieldId.TargetRatioClk3Increment1, MSR_TURBO_RATIO_LIMIT, 0, 8, true);
            Add(MsrFieldId.TargetRatioClk3Increment2, MSR_TURBO_RATIO_LIMIT, 8, 8, true);
            Add(MsrFieldId.TargetRatioClk3Increment3, MSR_TURBO_RATIO_LIMIT, 16, 8, true);
            Add(MsrFieldId.TargetRatioClk3Increment4, MSR_TURBO_RATIO_LIMIT, 24, 8, true);
            Add(MsrFieldId.TargetRatioClk4Increment1, MSR_TURBO_RATIO_LIMIT, 32, 8, true);
            Add(MsrFieldId.TargetRatioClk4Increment2, MSR_TURBO_RATIO_LIMIT, 40, 8, true);
            Add(MsrFieldId.TargetRatioClkSecondbInc1, MSR_TURBO_RATIO_LIMIT, 48, 8, true);
            Add(MsrFieldId.TargetRatioClkSecondbInc2, MSR_TURBO_RATIO_LIMIT, 56, 8, true);

            // Core count of the first bucket.
            Add(MsrFieldId.TargetRatioClk13Increment, MSR_TURBO_RATIO_LIMIT_CORES, 0, 8, true);

            // The E-core turbo ratio limits.
            Add(MsrFieldId.TarLlcVirMinVmin092Ratio, MSR_SECONDARY_TURBO_RATIO_LIMIT, 0, 64, true);

            // Package power limits: PL1 enable bit 15, PL2 bits 46:32 (power units), PL2 enable bit 47.
            Add(MsrFieldId.PkgRunningAvgPowerLimitMsrFieldId, MSR_PKG_POWER_LIMIT, 32, 15, true);
            Add(MsrFieldId.PackageTdp, MSR_PKG_POWER_LIMIT, 15, 1, true);
            Add(MsrFieldId.PackageTdcLock, MSR_PKG_POWER_LIMIT, 47, 1, true);

            // Lock bits of the IA and graphics plane power limits.
            Add(MsrFieldId.CoreIaTdpLock, MSR_PP0_POWER_LIMIT, 31, 1, false);
            Add(MsrFieldId.CoreGtTdpLock, MSR_PP1_POWER_LIMIT, 31, 1, false);
        }

        public IEnumerable<MsrFieldInfo> Fields => fields;

        private void Add(MsrFieldId id, ulong address, byte offset, byte length, bool isRealTime)
        {
            fields.Add(new MsrFieldInfo
            {
                Id = id,
                Address = address,
                Offset = offset,
                Length = length,
                IsRealTime = isRealTime,
                Families = ArrowLake,
            });
        }
    }
}
