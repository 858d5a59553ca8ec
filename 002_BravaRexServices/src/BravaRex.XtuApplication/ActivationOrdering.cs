namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// Orders the writes of an activation: run-time controls before reboot-required ones, wrapped in the
    /// broadcast that begins a batch and the one that commits it, so that the devices that cache writes apply them.
    /// </summary>
    internal class ActivationOrdering : IActivationOrdering
    {
        private const uint BeginWrites = 0xE0000002;
        private const uint CommitWrites = 0xE0000004;

        public IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> controls)
        {
            return new[] { Broadcast(BeginWrites) }
                .Concat(controls.OrderBy(control => control.RebootRequired))
                .Concat(new[] { Broadcast(CommitWrites) })
                .ToList();
        }

        private static ProposableTuningControl Broadcast(uint controlId)
        {
            return new ProposableTuningControl() { ControlId = controlId, Settable = true, Enabled = true, SupportedValues = new List<decimal>() { 0 } };
        }
    }
}
