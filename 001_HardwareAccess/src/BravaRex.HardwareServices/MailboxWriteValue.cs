using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A raw value to write to a mailbox field on the listed logical cores (none: package scope, written on core 0).
    /// </summary>
    public class MailboxWriteValue
    {
        public uint FieldId { get; set; }

        public uint WriteValue { get; set; }

        public List<int> Cores { get; set; }
    }
}
