namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The value read from a mailbox field, converted by the field's data format.
    /// </summary>
    public class FormattedMailboxReadOutput
    {
        public uint FieldId { get; set; }

        public decimal Value { get; set; }
    }
}
