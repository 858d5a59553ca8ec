namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.HardwareAccessInterfaces;

    /// <summary>
    /// The outcome of a write to a hardware access device: the most specific code of the controls it wrote.
    /// </summary>
    public class TuningResult
    {
        public TuningResult()
            : this(TuningErrorCode.Success)
        {
        }

        public TuningResult(TuningErrorCode code)
        {
            this.GeneralCode = code;
        }

        public TuningResult(uint controlId)
            : this(controlId, TuningErrorCode.Success)
        {
        }

        public TuningResult(uint controlId, TuningErrorCode code)
            : this(code)
        {
        }

        public TuningResult(IDictionary<uint, TuningErrorCode> errors)
            : this(errors.Values.Aggregate(TuningErrorCode.Success, (general, code) => general.SelectMostSpecific(code)))
        {
        }

        public TuningErrorCode GeneralCode { get; }

        /// <summary>
        /// Combines two results into the more specific one.
        /// </summary>
        public static TuningResult Merge(TuningResult control1, TuningResult control2)
        {
            return new TuningResult(control1.GeneralCode.SelectMostSpecific(control2.GeneralCode));
        }

        public static implicit operator WriteResult(TuningResult result)
        {
            return result.GeneralCode.IsSuccess() ? WriteResult.Success : WriteResult.Failed;
        }
    }
}
