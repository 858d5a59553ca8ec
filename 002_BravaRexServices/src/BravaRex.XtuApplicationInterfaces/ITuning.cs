using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// The tuning service: the controls, and proposing, activating and discarding changes to them.
    /// </summary>
    public interface ITuning
    {
        /// <summary>
        /// Gets every control, derived ones included.
        /// </summary>
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Checks a proposal and resolves its dependencies; false when it is refused.
        /// </summary>
        bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot);

        /// <summary>
        /// Writes the proposed values to the hardware; false when a write failed.
        /// </summary>
        bool ActivateChanges(bool forceReboot, int tuningDelay);

        /// <summary>
        /// Drops the proposed values.
        /// </summary>
        void DiscardChanges(out IList<TuningProposalResult> changeList);

        /// <summary>
        /// Gets the settings of XMP profiles 1 and 2 as proposals.
        /// </summary>
        List<List<TuningProposal>> GetXmpProfiles();

        /// <summary>
        /// Reads one control from the hardware.
        /// </summary>
        decimal GetTuningControlByID(uint controlID);

        /// <summary>
        /// Sets whether the boot values are restored on suspend, except for the excluded controls.
        /// </summary>
        void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList);

        /// <summary>
        /// Sets whether the boot values are restored on suspend, for the given controls except the excluded ones.
        /// </summary>
        void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList, List<uint> controlList);

        /// <summary>
        /// Restarts the system to apply changes that need a reboot.
        /// </summary>
        void Reboot();
    }
}
