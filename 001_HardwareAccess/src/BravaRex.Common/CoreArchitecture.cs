namespace BravaRex.Common
{
    /// <summary>
    /// The kind of a core. The aliases name the same two kinds.
    /// </summary>
    public enum CoreArchitecture
    {
        /// <summary>Performance core.</summary>
        PCore = 0,
        P = PCore,
        pCore = PCore,
        Performance = PCore,
        PerformanceCore = PCore,
        Core = PCore,

        /// <summary>Efficient core.</summary>
        ECore = 1,
        E = ECore,
        eCore = ECore,
        EfficiencyCore = ECore,
        Atom = ECore,

        /// <summary>A core of the uncore (cache) domain.</summary>
        CoreArchUncore = 2,
    }
}
