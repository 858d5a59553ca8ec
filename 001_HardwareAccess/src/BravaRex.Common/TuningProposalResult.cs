namespace BravaRex.Common
{
    /// <summary>
    /// A control changed by a proposal, directly or through a dependency.
    /// </summary>
    public class TuningProposalResult
    {
        public uint ControlId { get; set; }

        public decimal ProposedValue { get; set; }

        public bool Enabled { get; set; }

        public bool RebootRequired { get; set; }
    }
}
