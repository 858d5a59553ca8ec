using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Reads and writes overclocking mailbox fields (ids from MailboxFieldId).
    /// </summary>
    public interface IOcMailboxAccess
    {
        bool RatioSupported(MailboxDomain domain);

        bool VoltageOverrideSupported(MailboxDomain domain);

        bool VoltageOffsetSupported(MailboxDomain domain);

        bool IccMaxVRSupported(MailboxDomain domain);

        bool IsMailboxValidForThisPlatform(uint fieldId);

        MailboxFieldInfo GetFieldInfo(uint targetFieldId);

        /// <summary>
        /// Reads the whole data word of the field's command.
        /// </summary>
        uint ReadWholeMailboxValue(uint fieldId);

        /// <summary>
        /// Reads a field's raw value.
        /// </summary>
        uint ReadMailboxValue(uint targetFieldId, bool doRetries = true);

        /// <summary>
        /// Reads the bits [offset, offset + length) of a command's data word.
        /// </summary>
        uint ReadMailboxValue(uint readCommand, byte param1, byte param2, byte offset, byte length, bool doRetries);

        /// <summary>
        /// Reads a field and converts it by the field's data format.
        /// </summary>
        decimal ReadFormattedMailboxValue(uint fieldId, bool doRetries = true);

        IList<MailboxReadOutput> ReadMultiMailboxValues(IList<MailboxReadRequest> requests);

        IList<FormattedMailboxReadOutput> ReadFormattedMultiMailboxValues(IList<MailboxReadRequest> requests);

        /// <summary>
        /// Writes a field's raw value; returns the completion code.
        /// </summary>
        uint WriteMailboxValue(uint fieldId, uint value);

        /// <summary>
        /// Writes the bits [offset, offset + length) of a command's data word, keeping the other bits
        /// as the read command returns them; returns the completion code.
        /// </summary>
        uint WriteMailboxValue(uint writeCommand, uint readCommand, byte param1, byte param2, byte offset, byte length, uint value);

        /// <summary>
        /// Converts a value by the field's data format and writes it; returns the completion code.
        /// </summary>
        uint WriteFormattedMailboxValue(uint fieldId, decimal value);

        /// <summary>
        /// Writes several fields, merging fields that share a command word; returns the completion code per field.
        /// </summary>
        Dictionary<uint, uint> WriteMultiMailboxValues(IList<MailboxWriteValue> requests);

        /// <summary>
        /// Reads the voltage regulator address that an IccMax field is sent to.
        /// </summary>
        uint GetVrAddress(uint iccMaxControl);

        /// <summary>
        /// Sends a read command and returns its completion code.
        /// </summary>
        uint ReadCompletionCode(MailboxCommand command, byte param1, byte param2);
    }
}
