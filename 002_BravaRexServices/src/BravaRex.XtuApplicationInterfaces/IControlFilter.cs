using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplicationInterfaces
{
    /// <summary>
    /// Removes or restricts the controls this platform must not offer.
    /// </summary>
    public interface IControlFilter
    {
        IList<TuningControlData> FilterControlList(IList<TuningControlData> controls);
    }
}
