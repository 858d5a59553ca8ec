/*
 * Turns monitor ids into readable names. Eight per-core quantities each own a block of 32
 * consecutive ids, and the blocks start 100 apart at 2000 through 2700. MonitorIdToString first
 * tries the MonitorId enum, then the small table of other ids. A matching per-core block overrides
 * both.
 */
namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Ids of the per-core monitors: one list per quantity, indexed by the core's index within its architecture.
    /// </summary>
    public static class MonitorIdHelper
    {
        /// <summary>
        /// This is the size of every per-core block. The blocks start 100 apart, so the value must
        /// stay at or below 100 or neighbouring blocks would overlap.
        /// </summary>
        private const int MaxCores = 32;

        public static readonly IReadOnlyList<uint> CoreFrequency = Range(2000);
        public static readonly IReadOnlyList<uint> CoreTemperature = Range(2100);
        public static readonly IReadOnlyList<uint> CoreUtilization = Range(2200);
        public static readonly IReadOnlyList<uint> CoreVoltage = Range(2300);
        public static readonly IReadOnlyList<uint> ECoreFrequency = Range(2400);
        public static readonly IReadOnlyList<uint> ECoreTemperature = Range(2500);
        public static readonly IReadOnlyList<uint> ECoreUtilization = Range(2600);
        public static readonly IReadOnlyList<uint> ECoreVoltage = Range(2700);

        private static readonly Dictionary<uint, string> OtherMonitors = new Dictionary<uint, string>()
        {
            { 15, "CoreComputeBclk" },
            { 1008, "CpuUtilization" },
            { 1009, "MemoryUtilization" },
            { 1012, "SoCBclk" },
        };

        /// <summary>
        /// Static fields are initialised in textual order, so this must stay below the eight lists
        /// or it would capture nulls.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyList<uint>> PerCoreMonitors = new Dictionary<string, IReadOnlyList<uint>>()
        {
            { nameof(CoreFrequency), CoreFrequency },
            { nameof(CoreTemperature), CoreTemperature },
            { nameof(CoreUtilization), CoreUtilization },
            { nameof(CoreVoltage), CoreVoltage },
            { nameof(ECoreFrequency), ECoreFrequency },
            { nameof(ECoreTemperature), ECoreTemperature },
            { nameof(ECoreUtilization), ECoreUtilization },
            { nameof(ECoreVoltage), ECoreVoltage },
        };

        /// <summary>
        /// The monitor's id and name, e.g. "2003 (CoreFrequency[3])".
        /// </summary>
        public static string MonitorIdToString(uint monitorId)
        {
            // GetValueOrDefault gives null for an id found in neither source, and that null prints
            // as "Unknown" below.
            string name = System.Enum.IsDefined(typeof(MonitorId), monitorId) ? ((MonitorId)monitorId).ToString() : OtherMonitors.GetValueOrDefault(monitorId);
            foreach (var list in PerCoreMonitors.Where(l => l.Value.Contains(monitorId)))
            {
                // The index is the offset from the block's first id, so 2003 gives
                // CoreFrequency[3]. The blocks never overlap, so at most one list matches.
                name = $"{list.Key}[{monitorId - list.Value[0]}]";
            }

            return $"{monitorId} ({name ?? "Unknown"})";
        }

        private static uint[] Range(uint first)
        {
            return Enumerable.Range(0, MaxCores).Select(i => first + (uint)i).ToArray();
        }
    }
}
