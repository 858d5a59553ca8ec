namespace BravaRex.Platform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using static BravaRex.Common.ControlIdHelper;

    /// <summary>
    /// The SPD of the memory modules of the simulated machine.
    /// </summary>
    internal class SpdService : ISPDService
    {
        private readonly SimulatedPlatform platform;

        private List<SpdSlot> slots = new List<SpdSlot>();

        public SpdService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public IEnumerable<ISPDSlot> Slots => slots;

        public IEnumerable<IXMPSlot> XmpSlots => slots.Where(slot => slot.XmpProfiles.Any());

        public void Initialize()
        {
            lock (platform)
            {
                slots = platform.Dimms.Select(dimm => new SpdSlot(platform, dimm)).ToList();
            }
        }
    }

    internal class SpdSlot : ISPDSlot, IXMPSlot
    {
        private readonly DimmState dimm;

        public SpdSlot(SimulatedPlatform platform, DimmState dimm)
        {
            this.dimm = dimm;
            XmpProfiles = dimm.XMPRevision == 0
                ? new List<IXmpProfile>()
                : dimm.Profiles.Select(profile => (IXmpProfile)new XmpProfile(platform, dimm.XMPRevision, profile)).ToList();
        }

        public int Index => dimm.Index;

        public DRAMType DRAMType => dimm.DRAMType;

        public int XMPRevision => dimm.XMPRevision;

        public IEnumerable<IXmpProfile> XmpProfiles { get; }
    }

    /// <summary>
    /// An XMP profile. Changes stay in the profile until <see cref="WriteXMPProfile"/> stores them in the module.
    /// </summary>
    internal class XmpProfile : IXmpProfile
    {
        /// <summary>
        /// The settings each XMP version defines: 2.0 for DDR4, 3.0 for DDR5 (whose tRFCsb is tRFC4 and tCCD_L_WTR is tWTR).
        /// </summary>
        private static readonly Dictionary<int, XmpControls[]> Settings = new Dictionary<int, XmpControls[]>
        {
            [0x20] = new[]
            {
                XmpControls.CoreFrequency, XmpControls.CoreVoltage, XmpControls.tCL, XmpControls.tRCD, XmpControls.tRP, XmpControls.tRAS,
                XmpControls.tRFC1, XmpControls.tRFC2, XmpControls.tRFC4, XmpControls.tRRD_S, XmpControls.tRRD_L, XmpControls.tFAW, XmpControls.tCCD_L,
            },
            [0x30] = new[]
            {
                XmpControls.CoreFrequency, XmpControls.CoreVoltage, XmpControls.Vddq, XmpControls.Vpp, XmpControls.tCL, XmpControls.tRCD,
                XmpControls.tRP, XmpControls.tRAS, XmpControls.tWR, XmpControls.tRFC1, XmpControls.tRFC2, XmpControls.tRFC4, XmpControls.tRRD_L,
                XmpControls.tCCD_L, XmpControls.tFAW, XmpControls.tWTR, XmpControls.tRTP,
            },
        };

        private readonly SimulatedPlatform platform;

        private readonly int revision;

        private readonly XmpProfileState profile;

        private readonly Dictionary<XmpControls, decimal> changes = new Dictionary<XmpControls, decimal>();

        public XmpProfile(SimulatedPlatform platform, int revision, XmpProfileState profile)
        {
            this.platform = platform;
            this.revision = revision;
            this.profile = profile;
        }

        public uint Index => profile.Index;

        public string Name => profile.Name;

        public bool IsControlSupportedByXMPRevision(int xmpRevision, XmpControls control)
        {
            return Settings.TryGetValue(xmpRevision, out XmpControls[] settings) && settings.Contains(control);
        }

        public bool TryGetValue(XmpControls control, out decimal value)
        {
            lock (platform)
            {
                value = 0;
                if (!IsControlSupportedByXMPRevision(revision, control))
                {
                    return false;
                }

                if (!changes.TryGetValue(control, out value) && !profile.Values.TryGetValue(control, out value))
                {
                    value = int.MaxValue;
                }

                return true;
            }
        }

        public bool SetValue(XmpControls control, decimal value)
        {
            if (!IsControlSupportedByXMPRevision(revision, control))
            {
                return false;
            }

            changes[control] = value;
            return true;
        }

        /// <summary>
        /// A timing lasts its number of clocks times tCK; at another frequency it must last at least as long as the profile's.
        /// </summary>
        public bool IsProposedValueValid(XmpControls control, decimal value, decimal frequency)
        {
            if (!FrequencyDependentXMPControls.Contains(control) ||
                !TryGetValue(control, out decimal clocks) || clocks == int.MaxValue ||
                !TryGetValue(XmpControls.CoreFrequency, out decimal profileFrequency) || profileFrequency == int.MaxValue || frequency <= 0)
            {
                return true;
            }

            return value >= Math.Ceiling((clocks * frequency / profileFrequency) - 0.025m);
        }

        public bool WriteXMPProfile()
        {
            lock (platform)
            {
                foreach (KeyValuePair<XmpControls, decimal> change in changes)
                {
                    profile.Values[change.Key] = change.Value;
                }

                Log.LogInformation("XMP profile {0} ({1}) stored: {2} settings", profile.Index, profile.Name, changes.Count);
                changes.Clear();
                return true;
            }
        }
    }
}
