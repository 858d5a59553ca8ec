namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// A tuning control together with the value a client has proposed for it.
    /// </summary>
    public class ProposableTuningControl
    {
        public uint ControlId { get; set; }

        public bool Settable { get; set; }

        public bool RebootRequired { get; set; }

        public decimal Active { get; set; }

        public decimal Proposed { get; set; }

        public decimal Default { get; set; }

        public decimal AtBoot { get; set; }

        public IEnumerable<decimal> SupportedValues { get; set; }

        public bool Enabled { get; set; }
    }
}
