/*
 * Holds a supported setting as a pair: a decimal value to display and the uint value to write; the
 * two properties are set independently, with no check that they match.
 */
using IntelOverclockingSDK;
using Microsoft.Practices.Unity;
using OcMailboxIds = System.Collections.Generic.Dictionary<System.UInt32, System.Collections.Generic.IEnumerable<System.UInt32>>;
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess {
    public class OcMailboxSupportedValue {
        public Decimal DisplayValue { get; set; }
        public UInt32 WriteValue { get; set; }
    }
}
