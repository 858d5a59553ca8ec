/*
 * Reads and writes OC mailbox fields as bit ranges inside the 32-bit data word that a command
 * returns for two parameters. Reads can first poll the completion code, then always read the word
 * and cut out the field. Writes read the current word, splice the new bits in and send the word
 * through the multi-core write, returning the largest completion code.
 * GetAggregatedValueForAffinity folds several fields of one command on one core into a single
 * word, so they go out in one write.
 */
using System.Collections.Generic;
using System.Linq;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Raw OC mailbox access: a field is bits [offset, offset + length) of the word a command returns for its parameters.
    /// </summary>
    public partial class OcMailboxAccess
    {
        private const int ReadRetries = 3;

        public uint ReadMailboxValue(uint readCommand, byte param1, byte param2, byte offset, byte length, bool doRetries)
        {
            // Checks the completion code at most twice (attempt 1 and 2) and stops at the first
            // success. The read below happens whatever these checks report. With doRetries false,
            // no check is made.
            for (int attempt = 1; doRetries && attempt < ReadRetries && this.ReadCompletionCode((MailboxCommand)readCommand, param1, param2) != (uint)MailboxCompletionCode.Success; attempt++)
            {
                Common.Log.LogWarning("OC mailbox read 0x{0:X2} ({1}, {2}) failed, retrying", readCommand, param1, param2);
            }

            return Extract(this.mailboxService.ReadMailbox((byte)readCommand, param1, param2, false), offset, length);
        }

        public uint WriteMailboxValue(uint writeCommand, uint readCommand, byte param1, byte param2, byte offset, byte length, uint value)
        {
            // A read command of 0 means there is nothing to read back, so the bits outside the
            // field are written as zero.
            uint current = readCommand == 0 ? 0 : this.mailboxService.ReadMailbox((byte)readCommand, param1, param2, false);
            return this.mailboxService.WriteMultiCoreMailbox(Insert(current, value, offset, length), (byte)writeCommand, param1, param2, new List<int>()).Max();
        }

        public uint ReadCompletionCode(MailboxCommand command, byte param1, byte param2)
        {
            return this.mailboxService.ReadMailboxForCompletionCode((byte)command, param1, param2);
        }

        /// <summary>
        /// Merges the values of the fields that share one command word on one core into that word.
        /// </summary>
        private IpfWriteParams GetAggregatedValueForAffinity(List<KeyValuePair<MailboxFieldInfoSingleCore, MailboxWriteValueSingleCore>> values)
        {
            Common.MailboxFieldInfo first = values[0].Key.MailboxFieldInfo;
            int core = values[0].Value.Core;
            // All entries are taken to share the first entry's command, parameters and core.
            // Fields are spliced in list order, so a later field overwrites any bits it shares
            // with an earlier one.
            uint word = first.ReadCommand == 0 ? 0 : this.mailboxService.ReadMultiCoreMailbox((byte)first.ReadCommand, (byte)first.Param1, (byte)first.Param2, new List<int>() { core })[core];
            foreach (var value in values)
            {
                word = Insert(word, value.Value.WriteValue, value.Key.MailboxFieldInfo.Offset, value.Key.MailboxFieldInfo.Length);
            }

            return new IpfWriteParams()
            {
                WriteCommand = (byte)first.WriteCommand,
                Param1 = (byte)first.Param1,
                Param2 = (byte)first.Param2,
                WriteValue = word,
                Core = core,
                FieldIds = values.Select(v => v.Value.FieldId).ToList(),
            };
        }

        private static uint Mask(int length)
        {
            // Length 32 needs its own case because C# masks a uint shift count to five bits: 1u <<
            // 32 is 1, which would give a mask of 0.
            return length >= 32 ? uint.MaxValue : (1u << length) - 1;
        }

        private static uint Extract(uint word, int offset, int length)
        {
            return (word >> offset) & Mask(length);
        }

        private static uint Insert(uint word, uint value, int offset, int length)
        {
            uint mask = Mask(length) << offset;
            // Example: word 0xFF, value 0x5, offset 4, length 2 gives mask 0x30. The cleared word
            // is 0xCF and the shifted value 0x50 masked is 0x10, so the result is 0xDF. Value bits
            // beyond the length are dropped.
            return (word & ~mask) | ((value << offset) & mask);
        }
    }
}
