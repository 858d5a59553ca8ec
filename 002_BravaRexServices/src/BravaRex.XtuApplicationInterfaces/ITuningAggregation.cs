using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// The controls of all hardware access devices merged into one list, and writes routed to the devices.
    /// </summary>
    public interface ITuningAggregation
    {
        IEnumerable<TuningControlData> TuningControls { get; }

        decimal GetTuningControlByID(uint controlID);

        /// <summary>
        /// Writes a control to every device that handles it; false when a device failed.
        /// </summary>
        bool Write(uint controlId, decimal value, bool skipRealTime);
    }
}
