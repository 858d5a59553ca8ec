using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// Controls that can change at run time in one direction only, measured from their boot value.
    /// </summary>
    public interface IOneWayRunTimeControls
    {
        /// <summary>
        /// Sets RebootRequired on those controls from their proposed values; returns the controls whose flag changed.
        /// </summary>
        IEnumerable<OneWayRuntimeItem> UpdateRuntimeStatus(IEnumerable<ProposableTuningControl> tuningControls);
    }
}
