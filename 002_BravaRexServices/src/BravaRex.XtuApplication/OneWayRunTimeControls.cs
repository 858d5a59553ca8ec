/*
 * While overclocking is disabled, marks each turbo ratio control as needing a reboot exactly when
 * its proposed value is above its boot value. Returns only the controls whose flag changed.
 */
namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// Turbo ratios of a part whose overclocking is locked can be lowered at run time, but raising one past its
    /// boot value needs a reboot.
    /// </summary>
    internal class OneWayRunTimeControls : IOneWayRunTimeControls
    {
        private readonly IPlatformInformation platformInformation;

        public OneWayRunTimeControls(IPlatformInformation platformInformation)
        {
            this.platformInformation = platformInformation;
        }

        public IEnumerable<OneWayRuntimeItem> UpdateRuntimeStatus(IEnumerable<ProposableTuningControl> tuningControls)
        {
            var changed = new List<OneWayRuntimeItem>();
            // With overclocking enabled, no flag is touched and the list stays empty, so flags set
            // by an earlier call keep their value.
            if (this.platformInformation.OverclockingIsEnabled)
            {
                return changed;
            }

            foreach (ProposableTuningControl control in tuningControls.Where(c => c.ControlId.IsTurboRatioControl()))
            {
                // For example, AtBoot 45 and Proposed 47 gives true. Proposed 45 or 43 gives
                // false, so lowering applies at run time.
                bool rebootRequired = control.Proposed > control.AtBoot;
                // Unchanged flags are not reported, so a repeated call with the same proposals
                // returns nothing.
                if (control.RebootRequired != rebootRequired)
                {
                    // This changes the caller's control object in place.
                    control.RebootRequired = rebootRequired;
                    changed.Add(new OneWayRuntimeItem() { ControlId = control.ControlId, Value = control.Proposed, RebootRequired = rebootRequired });
                }
            }

            return changed;
        }
    }
}
