namespace BravaRex.Common
{
    public static class XtuHardwareConstants
    {
        /// <summary>Longest PL1 time window offered, in seconds.</summary>
        public const decimal TdpPL1MaxTauValue = 448m;

        /// <summary>Shortest PL1 time window offered, in seconds.</summary>
        public const decimal TdpPL1MinTauValue = 1m;

        /// <summary>Energy performance bias for maximum performance (IA32_ENERGY_PERF_BIAS 0).</summary>
        public const uint EnergyEfficiencyDiable = 0;

        public const uint RsrDisable = 0;
    }
}
