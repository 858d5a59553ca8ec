namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Overclocking mailbox commands used directly rather than through a mailbox field.
    /// </summary>
    public enum MailboxCommand : byte
    {
        /// <summary>Reads the real-time memory timing override interface.</summary>
        TimingOverride = 0x28,
    }
}
