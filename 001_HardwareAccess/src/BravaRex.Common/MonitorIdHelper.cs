namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Ids of the per-core monitors: one list per quantity, indexed by the core's index within its architecture.
    /// </summary>
    public static class MonitorIdHelper
    {
        private const int MaxCores = 32;

        public static readonly IReadOnlyList<uint> CoreFrequency = Range(2000);
        public static readonly IReadOnlyList<uint> CoreTemperature = Range(2100);
        public static readonly IReadOnlyList<uint> CoreUtilization = Range(2200);
        public static readonly IReadOnlyList<uint> CoreVoltage = Range(2300);
        public static readonly IReadOnlyList<uint> ECoreFrequency = Range(2400);
        public static readonly IReadOnlyList<uint> ECoreTemperature = Range(2500);
        public static readonly IReadOnlyList<uint> ECoreUtilization = Range(2600);
        public static readonly IReadOnlyList<uint> ECoreVoltage = Range(2700);

        private static uint[] Range(uint first)
        {
            return Enumerable.Range(0, MaxCores).Select(i => first + (uint)i).ToArray();
        }
    }
}
