using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// A monitor id packs a device class into bits 20–23 and the drive's ControlCode into the
    /// remaining bits.
    /// </summary>
    public class AtaMonitorAccess : IHardwareMonitorAccess
    {
        private List<HardwareMonitorData> monitorList = new List<HardwareMonitorData>();
        private bool monitorsReady;
        private IAtaAccess ataAccess;
        private AtaValueConversion ataValConverter;

        // Required by Practices.Unity because of the multiple constructor issue
        public AtaMonitorAccess() :
            this(IoC.Resolve<IAtaAccess>(), IoC.Resolve<AtaValueConversion>())
        {
        }

        public AtaMonitorAccess(IAtaAccess access, AtaValueConversion conversion)
        {
            this.ataAccess = access;
            this.ataValConverter = conversion;
        }

        /// <summary>
        /// Gets the list of available monitors for the device.
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get { return this.monitorList; }
        }

        /// <summary>
        /// Reports whether the monitors are available to report.
        /// </summary>
        public bool MonitorsReady
        {
            get { return this.monitorsReady; }
        }

        /// <summary>
        /// Inject monitor services needed to query values from hardware.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // The loop only enumerates Drives. If that throws, the exception propagates and
            // monitorsReady stays false.
            this.monitorsReady = false;

            // check the connection to ATA hardware
            foreach (IAtaDrive drive in this.ataAccess.Drives)
            {
                ;
            }

            this.monitorsReady = true;
        }

        /// <summary>
        /// Gets the current value for the monitor.
        /// </summary>
        /// <param name="monitorId">The ID of the monitor to get the current value of.</param>
        /// <returns>The current value of the monitor.</returns>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // 0xF << 20 is 0xF00000. For example, monitorId 0x200003 selects class 0x200000
            // (temperature) on the drive whose ControlCode is 3.
            const uint deviceMask = 0xF << 20;

            uint deviceClass = monitorId & deviceMask;

            // find the intended drive
            IAtaDrive monitorDrive = this.ataAccess.Drives.FirstOrDefault(d => d.ControlCode == (monitorId & ~deviceMask));
            // An unknown drive or an unknown class reads as 0. Read failures from ataAccess still
            // propagate as exceptions.
            if (monitorDrive == null)
            {
                return 0;
            }

            switch (deviceClass)
            {
                case 0x100000:
                    var rpmValue = ataAccess.ReadAtaField(monitorDrive, AtaFieldId.PowerStatus);
                    return ataValConverter.GetConvertedValue(AtaFieldId.PowerStatus, rpmValue);
                case 0x200000:
                    return (decimal)ataAccess.ReadTemp(monitorDrive);
                case 0x300000:
                    return (decimal)ataAccess.ReadAtaField(monitorDrive, AtaFieldId.ErrorCount);
                case 0x400000:
                    var ocValue = ataAccess.ReadAtaField(monitorDrive, AtaFieldId.OperationalControl);
                    return ataValConverter.GetConvertedValue(AtaFieldId.OperationalControl, ocValue);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Tells the monitor provider to start executing whatever monitor services it needs to.
        /// Most will not need this.
        /// </summary>
        public void StartMonitors()
        {
        }

        /// <summary>
        /// Tells the monitor provider to stop executing whatever monitor services it needs to.
        /// Most will not need this.
        /// </summary>
        public void StopMonitors()
        {
        }
    }
}
