namespace BravaRex.Common
{
    /// <summary>
    /// Processor families, oldest first: callers compare them with &lt; and &gt;=.
    /// </summary>
    public enum ProcessorFamily
    {
        Unknown = 0,
        Nehalem,
        Sandybridge,
        Haswell,
        Broadwell,
        Skylake,
        SkylakeT2,

        /// <summary>Apollo Lake.</summary>
        Bxt,
        KabyLake,

        /// <summary>Denverton.</summary>
        Dnv,
        CoffeeLake,
        IceLake,
        IceLakeU,
        CometLake,
        Comet_Lake = CometLake,

        /// <summary>Jacobsville.</summary>
        Jvl,
        MFS,
        RaptorLake,
        MeteorLake,

        /// <summary>Arrow Lake-S and -HX.</summary>
        Nova,
    }
}
