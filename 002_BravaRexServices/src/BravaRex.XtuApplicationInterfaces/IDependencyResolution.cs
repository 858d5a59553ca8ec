using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// Applies the rules between controls to a proposal.
    /// </summary>
    public interface IDependencyResolution
    {
        /// <summary>
        /// Updates the proposed values and enabled states of the controls; returns the controls that changed.
        /// </summary>
        IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal);
    }
}
