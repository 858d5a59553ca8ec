/*
 * Maps an overclocking mailbox completion code to the tuning error code reported to callers, and
 * gives a detailed mapping only for client processors.
 */
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    public static class MailboxCompletionCodeExtensions
    {
        /// <summary>
        /// Translates a completion code into a tuning error code. The codes are those of the client
        /// mailbox; on other processors any code but Success is a failure.
        /// </summary>
        public static TuningErrorCode ToTuningErrorCode(this MailboxCompletionCode code, bool isClient)
        {
            if (code == MailboxCompletionCode.Success)
            {
                return TuningErrorCode.Success;
            }

            // On a non-client processor every non-success code becomes the generic failure,
            // because the detailed codes below are those of the client mailbox.
            if (!isClient)
            {
                return TuningErrorCode.Failure;
            }

            // For example, MaxVoltageExceeded (0x04) on a client yields ValueOutOfRange, while on
            // a non-client it never reaches this switch and yields Failure.
            switch (code)
            {
                case MailboxCompletionCode.OverclockingLocked:
                    return TuningErrorCode.ControlReadOnly;
                case MailboxCompletionCode.InvalidDomain:
                case MailboxCompletionCode.OverclockingNotSupported:
                case MailboxCompletionCode.CommandNotValidForThisPlatform:
                    return TuningErrorCode.NotSupported;
                case MailboxCompletionCode.MaxRatioExceeded:
                case MailboxCompletionCode.MaxVoltageExceeded:
                    return TuningErrorCode.ValueOutOfRange;
                case MailboxCompletionCode.WriteFailed:
                    return TuningErrorCode.WriteFailure;
                case MailboxCompletionCode.UnrecognizedCommand:
                    return TuningErrorCode.CommandNotSupported;
                // ReadFailed, the software-reported Failure and any unlisted value all end here as
                // the generic failure.
                default:
                    return TuningErrorCode.Failure;
            }
        }
    }
}
