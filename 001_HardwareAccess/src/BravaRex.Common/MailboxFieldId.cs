namespace BravaRex.Common
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Ids of the overclocking mailbox fields. <see cref="MailboxFieldResolver"/> gives each its command,
    /// parameters and bits. The lists hold one id per physical core, per V/F point, per turbo bucket,
    /// per core module (tile) or per SAGV point.
    /// </summary>
    public static class MailboxFieldId
    {
        /// <summary>Number of ids in the per-core lists (indexed by physical core index).</summary>
        internal const int MaxCores = 32;

        /// <summary>Number of ids in the per-tile lists (indexed by core module).</summary>
        internal const int MaxTiles = 32;

        /// <summary>Number of points of the V/F curve.</summary>
        internal const int VfPoints = 15;

        /// <summary>Number of turbo ratio buckets.</summary>
        internal const int TurboBuckets = 8;

        /// <summary>Number of SAGV points.</summary>
        internal const int SagvPoints = 4;

        // IA core V/F override (the package-wide fields).
        public const uint ProcessorRatioLimit = 0;
        public const uint ProcessorOverrideOffset = 2;
        public const uint CoreVoltageOffset = 3;

        // Capabilities of the IA, graphics and ring domains.
        public const uint ProcessorMaxRatio = 18;
        public const uint ProcessorPerCoreThermalLimitTCMax = 19;
        public const uint ProcessorPerCoreVoltageLimit = 21;
        public const uint GtGfxMaxRatio = 22;
        public const uint GtVfBinAdjustOptIn = 23;
        public const uint GtVoltageMode = 25;
        public const uint RingMaxRatio = 26;
        public const uint RingPerCoreThermalLimitTCMax = 27;
        public const uint RingPerCoreVoltageLimit = 29;

        // IccMax per VR.
        public const uint GraphicsMaxCurrent = 65;
        public const uint ProcessorCoreMaxCurrent = 67;
        public const uint RingMaxCurrent = 68;

        /// <summary>Per-core V/F override mode (0 package, 1 per core).</summary>
        public const uint MailboxPerCoreMode = 183;

        // Capabilities of the system agent, IO, memory and system-compute domains.
        public const uint SaMaxRatio = 100;
        public const uint SaVoltageOffsetSupported = 101;
        public const uint SaVoltageOverride = 102;
        public const uint VsaIcl1VoltageOffset = 103;
        public const uint VsaIclVoltageOffset = 104;
        public const uint IOL1VoltageOffset = 105;
        public const uint D2DVccio1PccVoltageLimitPCU = 106;
        public const uint MemoryVddqVccstgOffsetVccstg = 107;
        public const uint MemoryVddqVoltageOverride = 108;
        public const uint SyscompVoltageOffsetSupported = 109;

        // SVID disable per domain (0: the domain's VR takes IccMax settings).
        public const uint ProcessorIccMaxControl = 110;
        public const uint GtIccMaxControl = 111;
        public const uint RingIccMaxControl = 112;
        public const uint SystemAgentIccMaxControl = 113;
        public const uint IccMaxIAControlsDisable = 114;

        // VR addresses.
        public const uint IaCurrentMax = 115;
        public const uint RingCurrentMax = 116;
        public const uint CoreCurrentMax = 117;
        public const uint PchCurrentMax = 118;
        public const uint AtomCurrentMax = 119;

        public const uint CoreSlowSVIDTDC = 121;

        // AVX.
        public const uint RatioOffsetAbove256 = 122;
        public const uint RatioOffsetAbove512 = 123;
        public const uint ScaleFactorAbove256 = 124;
        public const uint ScaleFactorAbove512 = 125;
        public const uint AVXIccMax = 126;

        // Cache (CBO) voltage.
        public const uint CacheVoltageOverride = 130;
        public const uint CacheVoltageMode = 131;
        public const uint CacheVoltageOffset = 132;

        // Turbo features.
        public const uint TvbConfigTdpLevels = 127;
        public const uint DisableETVB = 128;
        public const uint VmaxStress = 129;

        public static readonly uint[] TVBRatioOffset = Ids(600, TurboBuckets);
        public static readonly uint[] TVBTemperature = Ids(608, TurboBuckets);
        public static readonly uint[] TVBRatioOffset2 = Ids(616, TurboBuckets);
        public static readonly uint[] TVBTemperature2 = Ids(624, TurboBuckets);

        public static readonly uint[] CoreVFPointRatio = Ids(700, VfPoints);
        public static readonly uint[] CoreVFPointVoltageOffset = Ids(715, VfPoints);
        public static readonly uint[] CacheVFPointVoltageOffset = Ids(730, VfPoints);
        public static readonly uint[] CoreVFPointVoltageOffsetFloor = Ids(745, VfPoints);
        public static readonly uint[] CacheVFPointVoltageOffsetFloor = Ids(760, VfPoints);

        public static readonly uint[] SagvPointRatio = Ids(800, SagvPoints);
        public static readonly uint[] SagvPointGear = Ids(804, SagvPoints);

        public static readonly uint[] ProcessorCoreRatioLimit = Ids(1000, MaxCores);
        public static readonly uint[] ProcessorCoreVoltageOffset = Ids(1096, MaxCores);
        public static readonly uint[] ProcessorCoreVoltageOverrideFloor = Ids(1128, MaxCores);
        public static readonly uint[] ProcessorCoreVoltageOffsetFloor = Ids(1160, MaxCores);
        public static readonly uint[] ProcessorVoltageOverrideMaximum = Ids(1192, MaxCores);
        public static readonly uint[] ProcessorFavoredCoreRatio = Ids(1224, MaxCores);
        public static readonly uint[] ProcessorFavoredCoreFusedRatio = Ids(1256, MaxCores);
        public static readonly uint[] ProcessorCoreGranularRatioIndex = Ids(1288, MaxCores);
        public static readonly uint[] ProcessorCoreGranularRatioBins = Ids(1320, MaxCores);
        public static readonly uint[] ProcessorCoreFusedRatio = Ids(1352, MaxCores);
        public static readonly uint[] ProcessorCoreFusedVoltage = Ids(1384, MaxCores);

        /// <summary>Fused maximum ratio of each P-core, indexed by P-core number.</summary>
        public static readonly uint[] FusedMaxCoreLimit = Ids(1416, MaxCores);

        public static readonly uint[] PerCCPTVBRatioOffset = Ids(2000, MaxTiles);
        public static readonly uint[] PerCCPTVBTemperature = Ids(2032, MaxTiles);
        public static readonly uint[] PerCCPTVBRatioOffset2 = Ids(2064, MaxTiles);
        public static readonly uint[] PerCCPTVBTemperature2 = Ids(2096, MaxTiles);

        /// <summary>IA core voltage target: as a uint the package field, as a list one field per core.</summary>
        public static readonly PerCoreFieldIds ProcessorCoreVoltageOverride = new PerCoreFieldIds(1, Ids(1032, MaxCores));

        /// <summary>IA core voltage mode: as a uint the package field, as a list one field per core.</summary>
        public static readonly PerCoreFieldIds ProcessorCoreVoltageMode = new PerCoreFieldIds(ProcessorOverrideOffset, Ids(1064, MaxCores));

        private const uint RealTimeMemoryBase = 3000;

        /// <summary>
        /// Gets the field of a real-time memory timing that applies to every SAGV point. The table has
        /// no such fields for the processors it knows.
        /// </summary>
        public static uint GetRTMemoryBroadcastControl(ControlIdHelper.RealTimeMemoryControls control)
        {
            return GetRTMemoryPointControl(control, 0);
        }

        /// <summary>
        /// Gets the field of a real-time memory timing of one SAGV point (1-based).
        /// </summary>
        public static uint GetRTMemoryPointControl(ControlIdHelper.RealTimeMemoryControls control, int sagvIndex)
        {
            return RealTimeMemoryBase + ((uint)sagvIndex * 0x100) + (uint)control;
        }

        private static uint[] Ids(uint first, int count)
        {
            return Enumerable.Range(0, count).Select(i => first + (uint)i).ToArray();
        }
    }

    /// <summary>
    /// A package-wide mailbox field together with its per-core fields.
    /// </summary>
    public sealed class PerCoreFieldIds : IReadOnlyList<uint>
    {
        private readonly uint packageId;
        private readonly uint[] perCoreIds;

        internal PerCoreFieldIds(uint packageId, uint[] perCoreIds)
        {
            this.packageId = packageId;
            this.perCoreIds = perCoreIds;
        }

        public int Count => perCoreIds.Length;

        public uint this[int index] => perCoreIds[index];

        public static implicit operator uint(PerCoreFieldIds ids)
        {
            return ids.packageId;
        }

        public IEnumerator<uint> GetEnumerator()
        {
            return ((IEnumerable<uint>)perCoreIds).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
