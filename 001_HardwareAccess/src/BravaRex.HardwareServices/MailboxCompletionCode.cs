namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Completion codes of the overclocking mailbox, and two codes the software reports itself.
    /// </summary>
    public enum MailboxCompletionCode
    {
        Success = 0x00,
        OverclockingLocked = 0x01,
        InvalidDomain = 0x02,
        MaxRatioExceeded = 0x03,
        MaxVoltageExceeded = 0x04,
        OverclockingNotSupported = 0x05,
        WriteFailed = 0x06,
        ReadFailed = 0x07,
        UnrecognizedCommand = 0x1F,

        /// <summary>The request failed before it reached the mailbox.</summary>
        Failure = 0xFE,

        /// <summary>The field does not exist on this processor.</summary>
        CommandNotValidForThisPlatform = 0xFF,
    }
}
