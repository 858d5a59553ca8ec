using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The overclocking mailbox (MSR 0x150): a command with two parameters, a 32-bit data word
    /// and a completion code (<see cref="MailboxCompletionCode"/>).
    /// </summary>
    public interface IOcMailboxService
    {
        /// <summary>
        /// Reads the data word of a command on core 0.
        /// </summary>
        uint ReadMailbox(byte command, byte param1, byte param2, bool useCache);

        /// <summary>
        /// Sends a read command on core 0 and returns its completion code.
        /// </summary>
        uint ReadMailboxForCompletionCode(byte command, byte param1, byte param2);

        /// <summary>
        /// Reads the data word of a command on each listed core; the result is indexed by logical core number.
        /// </summary>
        uint[] ReadMultiCoreMailbox(byte command, byte param1, byte param2, IEnumerable<int> cores);

        /// <summary>
        /// Writes a data word with a command on each listed core; returns one completion code per listed core.
        /// </summary>
        uint[] WriteMultiCoreMailbox(uint data, byte command, byte param1, byte param2, IEnumerable<int> cores);
    }
}
