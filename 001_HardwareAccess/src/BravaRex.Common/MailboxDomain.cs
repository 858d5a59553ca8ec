namespace BravaRex.Common
{
    /// <summary>
    /// Voltage/frequency domains of the overclocking mailbox. The value is the domain id the
    /// mailbox takes as param1 of its per-domain commands.
    /// </summary>
    public enum MailboxDomain
    {
        /// <summary>IA cores.</summary>
        Core = 0,

        /// <summary>Integrated graphics.</summary>
        GT = 1,

        /// <summary>Ring and last-level cache.</summary>
        Ring = 2,
        SystemAgent = 4,
        IOAnalog = 5,
        IOLogic = 6,
        Memory = 7,
        Syscomp = 8,
        Atom = 9,
        Pch = 10,
        PSys = 11,
        CBOvoltage = 12,
    }
}
