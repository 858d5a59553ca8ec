/*
 * Holds the settings of one voltage/frequency domain: ratio limits supplied as delegates, voltage
 * override and offset limits, and control ids paired with the mailbox ids used to reach them. The
 * two map properties pair the ratio, override, mode and offset ids, one in each direction.
 */
using System;
using System.Collections.Generic;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareServices;
using static IntelOverclockingSDK.Common.Constants;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Describes the ratio and voltage controls of a voltage/frequency domain and their mailbox IDs.
    /// </summary>
    internal class VFDomainInfo
    {   
        /// <summary>
        /// Delegates, so the limits are read each time they are invoked rather than fixed when the
        /// object is built.
        /// </summary>
        public Func<decimal> MinRatio { get; set; }
        public Func<decimal> MaxRatio { get; set; }
        public uint RatioControlId { get; set; }
        public uint RatioMailboxId { get; set; }
        public int RatioMultiplier { get; set; }
        public uint OverrideControlId { get; set; }
        public uint OverrideMailboxId { get; set; }
        public uint OverrideMaximumMailboxId { get; set; }
        public uint OverrideFloorMailboxId { get; set; }
        public decimal MinimumVoltageOverride { get; set; }
        public decimal MaximumVoltageOverride { get; set; }
        public uint ModeControlId { get; set; }
        public uint ModeMailboxId { get; set; }
        public uint OffsetControlId { get; set; }
        public uint OffsetMailboxId { get; set; }
        public uint OffsetFloorMailboxId { get; set; }
        public decimal MinimumVoltageOffset { get; set; }
        public decimal MaximumVoltageOffset { get; set; }

        /// <summary>
        /// Each get builds a new dictionary, so changes to the result do not reach this object. The
        /// collection initializer calls Add, which throws ArgumentException if two of the four
        /// control ids are equal, such as several left at 0. The floor and maximum mailbox ids are
        /// not included.
        /// </summary>
        public Dictionary<uint, uint> ControlIdToMailboxIdMap
        {
            get
            {
                return new Dictionary<uint, uint>()
                {
                    { this.RatioControlId, this.RatioMailboxId },
                    { this.OverrideControlId, this.OverrideMailboxId },
                    { this.ModeControlId, this.ModeMailboxId },
                    { this.OffsetControlId, this.OffsetMailboxId }
                };
            }   
        }

        /// <summary>
        /// Inverse of ControlIdToMailboxIdMap under the same rule: equal mailbox ids throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<uint, uint> MailboxIdToControlIdMap
        {
            get
            {
                return new Dictionary<uint, uint>()
                {
                    { this.RatioMailboxId, this.RatioControlId },
                    { this.OverrideMailboxId, this.OverrideControlId },
                    { this.ModeMailboxId, this.ModeControlId },
                    { this.OffsetMailboxId, this.OffsetControlId }
                };
            } 
        }
    }
}
