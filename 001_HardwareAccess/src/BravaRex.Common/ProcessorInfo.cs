namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// How the core counts of the turbo ratio limit buckets are laid out.
    /// </summary>
    public enum BucketingStyle
    {
        /// <summary>Bucket n holds n + 1 cores.</summary>
        Linear,

        /// <summary>One more core per bucket; the range register is not read.</summary>
        OneCorePerBucket,

        /// <summary>The buckets step by whole core clusters, as the range register says.</summary>
        OneCorePerCluster,
    }

    /// <summary>
    /// What each processor family and model supports.
    /// </summary>
    public static class ProcessorInfo
    {
        /// <summary>
        /// The capabilities of one processor family and model.
        /// </summary>
        public sealed class ProcessorInfoEntry
        {
            public bool IsClient { get; init; }

            public bool IsServer { get; init; }

            public bool SupportsXMPRead { get; init; }

            public bool SupportsXMPWrite { get; init; }

            public bool SupportsPerCoreRatios { get; init; }

            public bool SupportsPerCoreVoltage { get; init; }

            /// <summary>Per-core fused ratios and voltages can be read from the mailbox.</summary>
            public bool SupportsPerCoreFusedValues { get; init; }

            /// <summary>The points of the V/F curve take their own voltage offsets.</summary>
            public bool SupportsPerPointVoltageOffset { get; init; }

            /// <summary>Favored cores have a ratio limit of their own.</summary>
            public bool SupportsFavoredCoreRatio { get; init; }

            /// <summary>Core ratios can be set in fractions of a bin.</summary>
            public bool SupportsGranularRatios { get; init; }

            /// <summary>The mailbox reports voltage floors while undervolt protection is on.</summary>
            public bool SupportsOCMBVoltageFloorCommand { get; init; }

            public bool SupportsAVX2Instructions { get; init; }

            public bool SupportsAVX2ScaleFactor { get; init; }

            public bool SupportsAVX512Instructions { get; init; }

            public bool SupportsAVX512ScaleFactor { get; init; }

            public bool SupportsPCoreBucketing { get; init; }

            public BucketingStyle PCoreBucketingStyle { get; init; }

            public BucketingStyle ECoreBucketingStyle { get; init; }

            public uint MaxTurboRatioBuckets { get; init; }

            public uint MaxPhysicalPCores { get; init; }

            /// <summary>Number of cores that run at the Turbo Boost Max 3.0 frequency.</summary>
            public uint FavoredCores { get; init; }
        }

        /// <summary>
        /// Arrow Lake-S unlocked desktop (and -HX): 8 P-cores and up to 16 E-cores, per-core ratios in
        /// 1/6 bins and per-core voltage, TVB, two favored cores, XMP on DDR5, no AVX-512.
        /// </summary>
        private static readonly ProcessorInfoEntry ArrowLake = new ProcessorInfoEntry
        {
            IsClient = true,
            IsServer = false,
            SupportsXMPRead = true,
            SupportsXMPWrite = true,
            SupportsPerCoreRatios = true,
            SupportsPerCoreVoltage = true,
            SupportsPerCoreFusedValues = false,
            SupportsPerPointVoltageOffset = true,
            SupportsFavoredCoreRatio = false,
            SupportsGranularRatios = true,
            SupportsOCMBVoltageFloorCommand = true,
            SupportsAVX2Instructions = true,
            SupportsAVX2ScaleFactor = true,
            SupportsAVX512Instructions = false,
            SupportsAVX512ScaleFactor = false,
            SupportsPCoreBucketing = true,
            PCoreBucketingStyle = BucketingStyle.Linear,
            ECoreBucketingStyle = BucketingStyle.OneCorePerCluster,
            MaxTurboRatioBuckets = 8,
            MaxPhysicalPCores = 8,
            FavoredCores = 2,
        };

        /// <summary>
        /// An unknown processor, or one the platform could not be read from: nothing is supported.
        /// </summary>
        private static readonly ProcessorInfoEntry Unsupported = new ProcessorInfoEntry();

        public static IReadOnlyDictionary<ProcessorFamily, IReadOnlyDictionary<ProcessorModel, ProcessorInfoEntry>> Entries { get; } =
            new Dictionary<ProcessorFamily, IReadOnlyDictionary<ProcessorModel, ProcessorInfoEntry>>
            {
                [ProcessorFamily.Unknown] = new Dictionary<ProcessorModel, ProcessorInfoEntry>
                {
                    [ProcessorModel.Unspecified] = Unsupported,
                },
                [ProcessorFamily.Nova] = new Dictionary<ProcessorModel, ProcessorInfoEntry>
                {
                    [ProcessorModel.Unlocked] = ArrowLake,
                    [ProcessorModel.BoDesktop] = ArrowLake,
                },
            };
    }
}
