namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// A tuning control as a hardware access device reports it.
    /// </summary>
    public class TuningControlData
    {
        public uint ControlId { get; set; }

        /// <summary>
        /// Value in effect now; AtBoot is the value the machine started with.
        /// </summary>
        public decimal Active { get; set; }

        public decimal AtBoot { get; set; }

        public decimal Default { get; set; }

        public bool Settable { get; set; }

        public bool RebootRequired { get; set; }

        public bool SupportsDynamicMode { get; set; }

        public bool IsFavoredCore { get; set; }

        public IEnumerable<decimal> SupportedValues { get; set; }
    }
}
