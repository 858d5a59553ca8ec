/*
 * Lets a mailbox map take one value, stored as a one-item list.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess {
    internal static class MailboxMapExtensions {
        /// <summary>
        /// Adding a key that is already present throws, as Dictionary.Add does.
        /// </summary>
        public static void Add(this Dictionary<uint, IEnumerable<uint>> dict, uint key, uint singleValue) {
            dict.Add(key, new List<uint>() { singleValue });
        }
    }
}
