namespace BravaRex.HardwareServices.Contracts
{
    /// <summary>
    /// Overclocking mailbox fields of the platform power (PSys) limits.
    /// </summary>
    public static class FefiMailbox
    {
        /// <summary>The PSys critical power limit.</summary>
        public const uint SetPcriticalLimit = 313;

        /// <summary>The PSys power reading offset.</summary>
        public const uint SetPsysOffset = 314;
    }
}
