namespace BravaRex.Platform
{
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServices;

    /// <summary>
    /// The BIOS tuning interface of the simulated machine, reached through ACPI.
    /// </summary>
    internal class AcpiHardwareService : IAcpiHardwareService
    {
        private const uint AcpiError = 1;

        private readonly SimulatedPlatform platform;

        public AcpiHardwareService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public void GetSmiPhysicalAddress(out uint status, out uint physicalAddress)
        {
            status = (uint)AcpiStatusCode.AcpiOK;
            physicalAddress = platform.Bios.SmiPhysicalAddress;
        }

        public uint GetSmiCommandValue()
        {
            return platform.Bios.SmiCommand;
        }

        public void GetAvailableControls(out uint status, out byte[] data)
        {
            lock (platform)
            {
                status = (uint)AcpiStatusCode.AcpiOK;
                data = AcpiHardwareSerialization.ToGetAvailableControls(platform.Bios.Controls);
            }
        }

        public void GetSupportedDiscreteValues(uint controlId, out uint status, out byte[] data)
        {
            lock (platform)
            {
                BiosControl control = platform.Bios.Controls.FirstOrDefault(c => c.Id == controlId && c.DiscreteValues != null);
                status = control == null ? AcpiError : (uint)AcpiStatusCode.AcpiOK;
                data = control == null ? null : AcpiHardwareSerialization.ToGetSupportedDiscreteValues(control.DiscreteValues);
            }
        }

        public void GetXmpData(uint profileId, out uint status, out byte[] data)
        {
            lock (platform)
            {
                bool found = platform.Bios.Xmp.TryGetValue(profileId, out var values);
                status = found ? (uint)AcpiStatusCode.AcpiOK : AcpiError;
                data = found ? AcpiHardwareSerialization.ToGetXmpData(values) : null;
            }
        }
    }

    /// <summary>
    /// The BIOS settings of the simulated machine, exchanged through an SMI. The BIOS answers only once it has
    /// been given the command value and buffer address it reported over ACPI.
    /// </summary>
    internal class SmiHardwareService : ISmiHardwareService
    {
        private readonly SimulatedPlatform platform;

        private uint ioPort;

        private uint physicalAddress;

        public SmiHardwareService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        private bool Answers => ioPort == platform.Bios.SmiCommand && physicalAddress == platform.Bios.SmiPhysicalAddress;

        public void SetSmiAddress(uint ioPort)
        {
            this.ioPort = ioPort;
        }

        public void SetSmiPhysicalAddress(uint physicalAddress)
        {
            this.physicalAddress = physicalAddress;
        }

        public byte[] ReadValues()
        {
            lock (platform)
            {
                return Answers
                    ? SmiHardwareSerialization.ToReadValues(platform.Bios.Controls.Select(c => new SmiSettingEntry { ControlId = c.Id, SettingValue = c.Value }))
                    : null;
            }
        }

        public void WriteValues(byte[] buffer)
        {
            lock (platform)
            {
                if (!Answers)
                {
                    throw new DriverAccessException("SMI 0x{0:X} with buffer 0x{1:X8} is not answered", ioPort, physicalAddress);
                }

                foreach (SmiSettingEntry entry in SmiHardwareSerialization.FromReadValues(buffer))
                {
                    BiosControl control = platform.Bios.Controls.FirstOrDefault(c => c.Id == entry.ControlId);
                    if (control == null)
                    {
                        Log.LogWarning("BIOS has no control {0}; setting ignored", ControlIdHelper.ControlIdToString(entry.ControlId));
                        continue;
                    }

                    control.Value = entry.SettingValue;
                    Log.LogInformation("BIOS stores {0} = 0x{1:X8} for the next boot", ControlIdHelper.ControlIdToString(entry.ControlId), entry.SettingValue);
                }
            }
        }
    }
}
