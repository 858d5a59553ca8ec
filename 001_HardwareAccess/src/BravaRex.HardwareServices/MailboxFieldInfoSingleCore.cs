using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A mailbox field on one logical core. Compared by reference.
    /// </summary>
    public class MailboxFieldInfoSingleCore
    {
        public MailboxFieldInfo MailboxFieldInfo { get; set; }

        public int Core { get; set; }
    }
}
