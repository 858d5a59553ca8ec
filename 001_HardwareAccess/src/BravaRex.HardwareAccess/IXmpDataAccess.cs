using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The settings of the two XMP profiles as the BIOS reports them.
    /// </summary>
    public interface IXmpDataAccess
    {
        IEnumerable<XmpControlData> Profile1Values { get; }

        IEnumerable<XmpControlData> Profile2Values { get; }
    }
}
