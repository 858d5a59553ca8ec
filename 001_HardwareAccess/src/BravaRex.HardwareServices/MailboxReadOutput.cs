namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The raw value read from a mailbox field.
    /// </summary>
    public class MailboxReadOutput
    {
        public uint FieldId { get; set; }

        public uint Value { get; set; }
    }
}
