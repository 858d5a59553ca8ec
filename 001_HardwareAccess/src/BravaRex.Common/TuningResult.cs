namespace BravaRex.Common
{
    using System.Collections.Generic;
    using BravaRex.HardwareAccessInterfaces;

    /// <summary>
    /// The outcome of a write to a hardware access device: a code per written control and a general code,
    /// the most specific of them.
    /// </summary>
    public class TuningResult
    {
        private readonly Dictionary<uint, TuningErrorCode> codes = new Dictionary<uint, TuningErrorCode>();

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
        {
            this.codes[controlId] = code;
            this.GeneralCode = code;
        }

        public TuningResult(IDictionary<uint, TuningErrorCode> errors)
        {
            this.GeneralCode = TuningErrorCode.Success;
            foreach (KeyValuePair<uint, TuningErrorCode> error in errors)
            {
                this.codes[error.Key] = error.Value;
                this.GeneralCode = this.GeneralCode.SelectMostSpecific(error.Value);
            }
        }

        public TuningErrorCode GeneralCode { get; private set; }

        /// <summary>
        /// Combines two results; a control in both keeps the more specific code.
        /// </summary>
        public static TuningResult Merge(TuningResult control1, TuningResult control2)
        {
            var merged = new TuningResult(control1.GeneralCode.SelectMostSpecific(control2.GeneralCode));
            foreach (TuningResult result in new[] { control1, control2 })
            {
                foreach (KeyValuePair<uint, TuningErrorCode> code in result.codes)
                {
                    merged.codes[code.Key] = merged.codes.TryGetValue(code.Key, out TuningErrorCode existing)
                        ? existing.SelectMostSpecific(code.Value)
                        : code.Value;
                }
            }

            return merged;
        }

        public static implicit operator WriteResult(TuningResult result)
        {
            return result.GeneralCode.IsSuccess() ? WriteResult.Success : WriteResult.Failed;
        }
    }
}
