using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// Decides the order in which changed controls are written.
    /// </summary>
    public interface IActivationOrdering
    {
        /// <summary>
        /// Returns the controls in write order, between the batch begin and commit broadcast controls.
        /// </summary>
        IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> controls);
    }
}
