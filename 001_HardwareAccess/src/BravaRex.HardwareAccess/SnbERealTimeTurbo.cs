namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The Sandy Bridge E (SNB-E) Real-Time Turbo Object
    /// </summary>
    public class SnbERealTimeTurbo : IHardwareAccessDevice
    {
        /// <summary>
        /// The turbo control value mask
        /// </summary>
        private const uint RuntimeTurboMask = 0xFF;

        /// <summary>
        /// The control value that indicates the control is inactive
        /// and treated essentially the same as disabled.
        /// </summary>
        private const byte RuntimeTurboInactive = 0xFF;

        /// <summary>
        /// The PCI hardware service instance
        /// </summary>
        private IPciHardwareService hardwareService;

        /// <summary>
        /// Provides details about the platform this instance is running on
        /// </summary>
        private IPlatformInformation platformInfo;

        /// <summary>
        /// A static defintion of the supported platforms for this control
        /// </summary>
        private List<ProcessorFamily> supportedFamilies =
            new List<ProcessorFamily> { ProcessorFamily.SandyBridgeE };

        /// <summary>
        /// A boolean that indicates whether this control is present, supported, and initialized for use
        /// </summary>
        private bool controlActive = false;

        /// <summary>
        /// The current value for the control
        /// </summary>
        private byte currentValue = 0;

        /// <summary>
        /// The boot value for the control
        /// </summary>
        private byte bootValue = 0;

        /// <summary>
        /// A storage object for the supported list for the control
        /// </summary>
        private List<decimal> supportedValuesList = new List<decimal>();

        /// <summary>
        /// Initializes a new instance of the SnbERealTimeTurbo class
        /// </summary>
        /// <param name="pciHardwareSvc">A PCI hardware service object</param>
        /// <param name="platformInfo">The platform information</param>
        public SnbERealTimeTurbo(IPciHardwareService pciHardwareSvc, IPlatformInformation platformInfo)
        {
            // The hardware service and platform info are required because Initialize and Write use
            // both without further null checks.
            Contract.Assert(pciHardwareSvc != null, "pciHardwareSvc must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");

            this.hardwareService = pciHardwareSvc;
            this.platformInfo = platformInfo;
        }

        /// <summary>
        /// Gets a value indicating whether the device
        /// provides a default value for the tuning controls
        /// supported by the class.
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device
        /// provides real-time data.
        /// </summary>
        public bool IsRealTimeDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device is a listener
        /// and supports an alternate interface
        /// </summary>
        public bool PromiscuousListener
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a collection of TuningControlData objects.
        /// This property shall return null for devices that do not support this capability.
        /// </summary>
        /// <returns>An enumerable collection of TuningControlObjects representing the supported tuning controls.</returns>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // This is false until Initialize runs, and it stays false unless a usable value
                // was read. While inactive, the control is not reported at all.
                if (this.controlActive)
                {
                    return new List<TuningControlData>
                    {
                        new TuningControlData
                        {
                            // This ID must match the one Write accepts, or a reported control
                            // could never be written.
                            ControlId = 63U,
                            RebootRequired = false,
                            Settable = true,
                            Active = this.currentValue,
                            AtBoot = this.bootValue,
                            Default = this.bootValue,
                            SupportedValues = this.supportedValuesList
                        }
                    };
                }
                else
                {
                    // When inactive, an empty list is returned rather than null.
                    return new List<TuningControlData>();
                }
            }
        }

        /// <summary>
        /// Unity initialization method for this object.
        /// Once Unity has instantiated a copy of this class, it will call this method before anything
        /// else in the class is called. This will give us the opportunity to get our hardware set
        /// up for operation and to query for required data that will be reported in the device listing and published
        /// to the platform.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Only processor families in supportedFamilies go on to touch the PCI register.
            ProcessorFamily activeProcFamily = this.platformInfo.ProcessorFamily;

            this.controlActive = this.supportedFamilies.Contains(activeProcFamily);

            if (this.controlActive)
            {
                Log.LogImportant("Initializing SandyBridge-E Real-Time Turbo Support");

                // Start from the inactive marker so that any failure in the read below leaves the
                // control disabled.
                this.currentValue = RuntimeTurboInactive;

                // read the current value of the control from the PCI
                try
                {
                    ulong data = this.hardwareService.ReadPciData(PciAddress.SnbERtTurbo);
                    // Only the low byte is the control. For example, a read of 0x00001234 gives a
                    // value of 0x34.
                    this.currentValue = (byte)(data & RuntimeTurboMask);

                    Log.LogImportant("SNB-E Real-Time Turbo Value: 0x{0:X8} ({0})", this.currentValue, this.currentValue);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex + "Exception caught while reading PCI for SNB-E real-time turbo support");
                    // After a failed read, this marker makes the check below switch the control
                    // off.
                    this.currentValue = RuntimeTurboInactive;
                }

                // If the value is 0 or hex ff, then we are inactive and the
                // control is neither reported nor written.
                // If the value is any other value, we can control it via setup
                // and we'll return the current and default values as the current contents
                // of the field and the boot value, respectively.
                this.controlActive = this.currentValue > 0 &&
                    this.currentValue != RuntimeTurboInactive;

                // The boot value is captured once, here. It is reported as both the boot value and
                // the default, and later writes never change it.
                this.bootValue = this.currentValue;

                Log.LogImportant("SNB-E Real-Time Turbo Active: {0}", this.controlActive);

                // build the supported list
                for (int i = 1; i < RuntimeTurboInactive; i++)
                {
                    // The list holds 1 through 254, which is 254 entries. Both 0 and 0xFF are left
                    // out, so Write rejects the two values that mean inactive.
                    this.supportedValuesList.Add(i);
                }

                Log.LogImportant("SandyBridge-E Real-Time Turbo Support Initialized");
            }
            else
            {
                Log.LogInformation("Skipping SNB-E Real-Time Turbo Support - '{0}' Unsupported Platform", activeProcFamily);
            }
        }

        /// <summary>
        /// Perform the write
        /// </summary>
        /// <param name="controlId">The control to write</param>
        /// <param name="value">The value to write</param>
        /// <returns>A write result indicating success</returns>
        public WriteResult Write(uint controlId, decimal value)
        {
            // Writes are refused on unsupported platforms and after a bad initial read, as well as
            // for any other control ID.
            if (this.controlActive && controlId == 63U)
            {
                Log.LogImportant("SNB-E Real-Time Turbo Write: {0}", value);

                // The list holds only the whole numbers 1 to 254. A fractional or out-of-range
                // value such as 10.5 or 300 is rejected here, so the byte cast below never
                // truncates or wraps.
                if (!this.supportedValuesList.Contains(value))
                {
                    Log.LogImportant("SNB-E Real-Time Turbo Write Failure - {0} is not a supported value", value);
                    return WriteResult.InvalidValue;
                }

                try
                {
                    // Read-Modify-Write against the control
                    ulong readValue = this.hardwareService.ReadPciData(PciAddress.SnbERtTurbo);
                    // Only the low byte is replaced and the upper 56 bits are kept. For example, a
                    // read of 0x1234 with value 0x56 writes 0x1256.
                    readValue = (readValue & 0xFFFFFFFFFFFFFF00) | (byte)value;
                    uint ret = this.hardwareService.WritePciData(PciAddress.SnbERtTurbo, readValue);

                    // A zero return means success. The cached current value changes only in that
                    // case, so a failed write leaves the reported value as it was.
                    if (ret == 0)
                    {
                        Log.LogInformation("SNB-E Real-Time Turbo Write Completed Successfully");
                        this.currentValue = (byte)value;

                        return WriteResult.Ok;
                    }
                    else
                    {
                        Log.LogError("PCI hardware service write returned error code: {0}", ret);
                        return WriteResult.InvalidValue;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex + "Error caught performing SNB-E Real-Time Turbo Read-Modify-Write operation");
                    return WriteResult.InvalidValue;
                }
            }
            else
            {
                return WriteResult.ControlNotFound;
            }
        }

        /// <summary>
        /// Display result from tuning control.
        /// </summary>
        /// <param name="controlID">Tuning control id.</param>
        /// <returns>The value for the requested control from the device.</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }
    }
}
