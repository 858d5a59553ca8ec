namespace BravaRex.Common
{
    /// <summary>
    /// The outcome of a write to one tuning control. Names that mean the same thing share one value.
    /// </summary>
    public enum TuningErrorCode
    {
        Success = 0,
        Ok = Success,
        None,
        NotUpdated,
        NoChange = NotUpdated,
        SuccessWritingButValueDifferentThanSpecified,
        Failure,
        Failed = Failure,
        UnspecifiedError,
        UnknownException,
        NotSupported,
        CommandNotSupported,
        CommandInterruptedModePriority,
        ControlReadOnly,
        UnableToWriteToControl,
        InvalidLocationError,
        InvalidParameter,
        InvalidParam = InvalidParameter,
        InvalidValue,
        InvalidValueError = InvalidValue,
        UnsupportedValue,
        ValueNotSupported = UnsupportedValue,
        TargetValueIsNotSupported = UnsupportedValue,
        ValueOutOfRange,
        Overflow,
        UnlimitedUvpEnabled,
        WriteFailure,
        WriteFailed = WriteFailure,
        ErrorWritingValue = WriteFailure,
        WriteAccessFailure,
        XMPFrequencyDependencyError,
        XMPVoltageSupport,
    }

    public static class TuningErrorCodeExtensions
    {
        /// <summary>
        /// True for the codes that report an accepted write: success, nothing to do, or written with a warning.
        /// </summary>
        public static bool IsSuccess(this TuningErrorCode code)
        {
            return Rank(code) <= 2;
        }

        /// <summary>
        /// Of two codes for the same write, returns the one that says more: an error over a warning,
        /// a warning over "not updated", "not updated" over success, a specific error over a generic one.
        /// On a tie the current code is kept.
        /// </summary>
        public static TuningErrorCode SelectMostSpecific(this TuningErrorCode current, TuningErrorCode other)
        {
            return Rank(other) > Rank(current) ? other : current;
        }

        public static string ToErrorName(this TuningErrorCode code)
        {
            return code.ToString();
        }

        private static int Rank(TuningErrorCode code)
        {
            switch (code)
            {
                case TuningErrorCode.Success:
                case TuningErrorCode.None:
                    return 0;
                case TuningErrorCode.NotUpdated:
                    return 1;
                case TuningErrorCode.SuccessWritingButValueDifferentThanSpecified:
                    return 2;
                case TuningErrorCode.Failure:
                case TuningErrorCode.UnspecifiedError:
                case TuningErrorCode.UnknownException:
                    return 3;
                default:
                    return 4;
            }
        }
    }
}
