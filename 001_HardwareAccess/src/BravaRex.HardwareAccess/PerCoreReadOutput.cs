/*
 * Holds the result of a per-core read as an int-to-ulong map and a success flag; the map starts
 * empty and the flag starts false until a caller fills them.
 */
using BravaRex.Common;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class PerCoreReadOutput
    {
        public PerCoreReadOutput()
        {
            PerCoreData = new Dictionary<int, ulong>();
            Success = false;
        }

        public Dictionary<int, ulong> PerCoreData { get; set; }

        public bool Success { get; set; }
    }
}
