namespace BravaRex.Common
{
    /// <summary>
    /// A value a client proposes for a control.
    /// </summary>
    public class TuningProposal
    {
        public uint ControlId { get; set; }

        public decimal ProposedValue { get; set; }
    }
}
