namespace BravaRex.Common
{
    /// <summary>
    /// The variant of a processor family.
    /// </summary>
    public enum ProcessorModel
    {
        Unspecified = 0,

        /// <summary>Unlocked desktop part (K).</summary>
        Unlocked,

        /// <summary>BGA part for desktop-class systems (HX).</summary>
        BoDesktop,
        RPLP,
        HaswellDt,
        HaswellE,
        HaswellHalo,
        HaswellUllt,
    }
}
