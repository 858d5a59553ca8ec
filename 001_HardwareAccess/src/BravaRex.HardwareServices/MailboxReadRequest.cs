using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A mailbox field to read on the listed logical cores (none: package scope, read on core 0).
    /// </summary>
    public class MailboxReadRequest
    {
        public uint FieldId { get; set; }

        public List<int> Cores { get; set; }
    }
}
