using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// Read-only controls computed from other controls.
    /// </summary>
    public interface IDerivedControls
    {
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Recomputes the derived controls from the proposed values of the others; returns those that changed.
        /// </summary>
        IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpDataAccess, IPlatformInformation platformInformation);
    }
}
