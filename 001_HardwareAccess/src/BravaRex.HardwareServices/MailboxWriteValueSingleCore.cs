namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A raw value to write to a mailbox field on one logical core.
    /// </summary>
    public class MailboxWriteValueSingleCore
    {
        public uint FieldId { get; set; }

        public uint WriteValue { get; set; }

        public int Core { get; set; }
    }
}
