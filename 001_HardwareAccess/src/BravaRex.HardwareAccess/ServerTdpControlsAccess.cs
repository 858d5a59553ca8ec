using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.Common;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Device driver used to get and set Server TDP control values
    /// </summary>
    public class ServerTdpControlsAccess : IHardwareAccessDevice
    {
        #region Private fields and consts
        private const ulong EnableDataValue = 1;        // Enable data value used in Set and Clear functions.
        private const ulong DisableDataValue = 0;       // Disable data value used in Set and Clear functions.
        private readonly static decimal EnabledValue = 1;
        private readonly static decimal DisabledValue = 0;
        /// <summary>
        /// Bit layout of the PCI TDP control register: lock bit 63, short window 7 bits at 49,
        /// short enable bit 47, short limit 15 bits at 32, extended window 7 bits at 17, extended
        /// enable bit 15, extended limit 15 bits at 0.
        /// </summary>
        private const ulong TdpLockMask = 1UL << 63;
        private const ulong TdpShortTimeMask = 0x7FUL << 49;
        private const int TdpShortTimeOffset = 49;
        private const ulong TdpShortEnableMask = 1UL << 47;
        private const ulong TdpExtEnableMask = 1UL << 15;
        private const int TdpShortEnableOffset = 47;
        private const ulong TdpShortLimitMask = 0x7FFFUL << 32;
        private const int TdpShortLimitOffset = 32;
        private const ulong TdpExtTimeMask = 0x7FUL << 17;
        private const int TdpExtTimeOffset = 17;
        private const ulong TdpExtLimitMask = 0x7FFFUL;
        private const uint TimeWindowFractionMask = 0x60;
        private const uint MaximumWindowValue = 127;

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IPciHardwareService hardwareService;

        private double packagePowerUnit;    // Time Unit of the plaform
        private bool supported;             // Whether the Platform supports Server TDP or not
        private readonly List<TuningControlData> tuningControlData = new List<TuningControlData>();
        private List<MsrSupportedValue> extTimeSupportedValues = null;
        #endregion
        #region IHardwareAccessDevice Methods

        /// <summary>
        /// Constructor for the ServerTdpControlsAccess Class.
        /// </summary>
        /// <param name="platformInfo">PlatformInformation wrapper Interface.</param>
        /// <param name="msrAccess">MSR access service interface.</param>
        /// <param name="pciHardwareSvc">Pci Hardware service interface.</param>
        public ServerTdpControlsAccess(IPlatformInformation platformInfo, IMsrAccess msrAccess, IPciHardwareService pciHardwareSvc)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(pciHardwareSvc != null, "pciHardwareSvc must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            hardwareService = pciHardwareSvc;
        }

        /// <summary>
        /// Used to check whether the driver has an correct default value.
        /// Return False Always.
        /// </summary>
        public bool SuppliesDefaultValue 
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the values maintained by the driver are static or real time .
        /// </summary>
        public bool IsRealTimeDevice 
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether all events are sent to to the device rather than being explicitely targeted at the device
        /// </summary>
        /// <remarks>For TDP Control, therefore, this value is false since no notifications are ever sent to a notification device</remarks>
        public bool PromiscuousListener 
        {
            get { return false; }
        }

        /// <summary>
        /// Gets an an enumerable of the tuning controls supported by the driver.
        /// </summary>
        /// <remarks>
        /// If there is not at least one control associated with the device that 
        /// the device driver implementation is responsible for, then the entire
        /// device is not included in the AllDevices enumeration 
        /// </remarks>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return tuningControlData; }
        }

        /// <summary>
        /// Initialize the server TDP controls in the tuning hardware access factory
        /// </summary>
        /// <remarks>
        /// This method gets the Current tunable values from Processor and Populates the tuningControlData
        /// Dictionary and Efficiency Controls.
        /// This method uses Unity's InjectionMethodAttribute to set it as the method for Unity
        /// to call after the device is instantiated.  This is done to ensure no construtor / initiailization
        /// sequencing problems created by interdependencies with the overall hardware access factory
        /// </remarks>
        [InjectionMethod]
        public void Initialize()
        {
            supported = platformInfo.ProcessorConstants.IsServer;
            if (false == supported)
            {
                Log.LogInformation("Skipping initialization of TDP Controls");
            }
            else
            {
                Log.LogImportant("Initializing TDP Controls");
                bool tdpProgrammable = msrAccess.ReadMsr(MsrFieldId.ProgrammableTdpLimit) != 0;
                bool msrLock = msrAccess.ReadMsr(MsrFieldId.PackagePowerLimitLock) != 0;

                // Starts as locked with a zero register. If the PCI read throws, every PCI field
                // below reads as zero and the MSR values are used, and writes are allowed only
                // when the MSR lock is clear.
                bool isLocked = true;
                ulong pciConfigReg = 0x0;
                // We can access the PCI only on Purley
                try
                {
                    // Reading the value of the Tdp_Ctrl from the config device
                    PciAddress serverTdpControlsAddress = (platformInfo.ProcessorFamily >= ProcessorFamily.Skylake) ? PciAddress.UncoreGlobal26 : PciAddress.UncoreGlobal23;
                    pciConfigReg = hardwareService.ReadPciData(serverTdpControlsAddress);
                    // Lock state comes only from bit 63 of the PCI register.
                    isLocked = (pciConfigReg & TdpLockMask) != 0;
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception caught while reading PCI for TDP support");
                }

                // Writable only when the limit is programmable and at least one of the two locks
                // is clear.
                bool settable = tdpProgrammable && (!msrLock || !isLocked);

                // Order matters: GetPowerLimitControls sets packagePowerUnit and
                // GetTimeWindowControls sets extTimeSupportedValues, and Write relies on both.
                // Each call appends to tuningControlData, so Initialize must run once per
                // instance.
                GetPowerLimitControls(isLocked, msrLock, settable, pciConfigReg);
                GetTimeWindowControls(isLocked, msrLock, settable, pciConfigReg);
                Log.LogImportant("TDP Controls Initialized");
            }
        }

        /// <summary>
        /// Method to perform control write operations for this device
        /// </summary>
        /// <param name="controlId">Id of the control being written</param>
        /// <param name="value">Value being written</param>
        /// <returns>Structure indicating the success or failure of the write request</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            // Non-server platforms, and control ids not handled by the switch, fall through to
            // Success without touching hardware.
            if (supported)
            {
                try
                {
                    // Setting the TDP value for the controlId
                    PciAddress serverTdpControlsAddress = (platformInfo.ProcessorFamily >= ProcessorFamily.Skylake) ? PciAddress.UncoreGlobal26 : PciAddress.UncoreGlobal23;

                    // Converts display units back to register counts, truncating toward zero. With
                    // a unit of 0.125, both 100 and 100.1 become 800. Time window writes overwrite
                    // this with the table's WriteValue.
                    ulong writePowerLimitValue = (ulong)((double)value / packagePowerUnit);

                    switch (controlId)
                    {
                        case (uint)TuningControlId.PcsServerTdpControlShortTdpPowerLimit:
                            return new TuningResult(controlId, WriteMsrPciValue(writePowerLimitValue, MsrFieldId.Package_Power_Limit2, serverTdpControlsAddress, TdpShortLimitMask, TdpShortLimitOffset));
                        case (uint)TuningControlId.PcsServerTdpControlExtTdpPowerLimit:
                            return new TuningResult(controlId, WriteMsrPciValue(writePowerLimitValue, MsrFieldId.Package_Power_Limit1, serverTdpControlsAddress, TdpExtLimitMask, 0));
                        case (uint)TuningControlId.PcsServerTdpControlExtTdpTimeWindow:
                            // Only exact display values from the time window table are accepted.
                            // Under an MSR-only lock that table was trimmed to windows no longer
                            // than the current MSR setting.
                            MsrSupportedValue bitValue = extTimeSupportedValues.FirstOrDefault(v => v.DisplayValue.Equals(value));
                            if (null == bitValue)
                            {
                                // this value is out of range - stop what we're doing
                                return new TuningResult(controlId, TuningErrorCode.ValueOutOfRange);
                            }

                            writePowerLimitValue = bitValue.WriteValue;
                            return new TuningResult(controlId, WriteMsrPciValue(writePowerLimitValue, MsrFieldId.PKG_TIME_WINDOW1, serverTdpControlsAddress, TdpExtTimeMask, TdpExtTimeOffset));
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "TdpControls -> Failed during Write Operation");
                    return new TuningResult(controlId, TuningErrorCode.Write_Error);
                }
            }

            return new TuningResult(controlId, TuningErrorCode.Success);
        }

        /// <summary>
        /// This method Writes a Value to the PCI Register and MSR register
        /// </summary>
        /// <remarks>
        /// Even though the power and time values should only come from the MSR register we will
        /// write to both the PCI and MSR registers here.
        /// For SKX: PCI register is write ignored, so writing doesn't matter.
        /// For CLX and CPX: The legacy functionality requires that the value is written to the PCI register and
        /// then backwards discovery will overwrite the MSR value on the next refresh.
        /// </remarks>
        /// <param name="writeValue">Value to be Written</param>
        /// <param name="msrField">Corresponding MsrField</param>
        /// <param name="pciAddress">Corresponding PciAddress</param>
        /// <param name="dataMask">Mask of the value to be written</param>
        /// <param name="dataOffset">Offset of the value to be written</param>
        /// <returns>Returns True if the power value was written correctly</returns>
        private TuningErrorCode WriteMsrPciValue(ulong writeValue, MsrFieldId msrField, PciAddress pciAddress, ulong dataMask, int dataOffset)
        {
            bool pciWriteSucceeded = true;
            try
            {                
                ulong pciConfigReg = hardwareService.ReadPciData(pciAddress);
                // Read-modify-write keeps every bit outside dataMask. writeValue is shifted but
                // not masked, so it must already fit the field width (15 bits for limits, 7 for
                // the time window) or it lands in neighbouring fields.
                ulong writeData = (pciConfigReg & (~dataMask)) | (writeValue << dataOffset);
                hardwareService.WritePciData(pciAddress, writeData);
            }
            catch (Exception)
            {
                pciWriteSucceeded = false;
            }

            // The MSR write always runs, even after a PCI failure. An exception from it reaches
            // the handler in Write and becomes Write_Error.
            msrAccess.WriteMsr(msrField, writeValue);
            var writeResult = TuningErrorCode.Success;

            // for SKX: PCI register is write-ignored, so the suputation result will be false
            // but we just want to ignore it
            if (false == pciWriteSucceeded && platformInfo.ProcessorFamily != ProcessorFamily.Skylake)
            {
                writeResult = TuningErrorCode.Write_Error;
            }

            return writeResult;
        }

        /// <summary>
        /// Obtain the register display for the given control id
        /// </summary>
        /// <param name="controlID">ControlIdFlags type referencing target register</param>
        /// <returns>Always zero</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        /// <summary>
        /// This method generates the Supported Values for all the TDP controls.
        /// The column denoted by 15 and 7 are the max window size for Tdp Controls.
        /// 
        /// if the are partially msr locked you cannot write beyond the control value indicated by the msr
        /// PARTIAL_LOCK will set the max window size values and set the 
        /// LOCK to be taken from PARTIAL_LOCK
        /// </summary>
        /// <param name="bitFieldWidth">Number of bits in the bit field</param>
        /// <param name="multiplier">multiplication factor for timing values</param>
        /// <param name="partialLock">True if the TDp interface is partially msr locked</param>
        /// <param name="max">The max value that is allowed to occur</param>
        /// <returns>Returns list of supported values</returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, decimal multiplier, bool partialLock, double max)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");
            List<decimal> supportedValues = new List<decimal>();
            // This is the largest value a field of bitFieldWidth bits can hold: 15 bits give
            // 32767.
            double maxWindowValue = Math.Pow(2, bitFieldWidth) - 1;
            if (partialLock)
            {
                maxWindowValue = (max < maxWindowValue) ? max : maxWindowValue;
            }
            
            // Index i counts raw register steps, so under partial lock max is compared in counts,
            // not display units. Max 800 with multiplier 0.125 lists 0 through 100.
            for (int i = 0; i <= maxWindowValue; i++)
            {
                supportedValues.Add((decimal)i * multiplier);
            }

            // check for the 0x7F value and if it's there make sure we've got a good edge case too
            decimal lastValue = supportedValues.LastOrDefault();
            // Only display values from 1 to 1000 survive. With width 15 and multiplier 0.125 this
            // keeps 1 through 1000 and drops everything above.
            supportedValues = supportedValues.Where(item => item >= 1 && item <= 1000).ToList();

            // if the last value (0x7F not satisfied by the ms selection) is more than 1000 but less max time then add it
            if (lastValue > 1000)
            {
                // The top representable value (4095.875 in that example) is re-appended after
                // filtering, so the largest value stays selectable and the list stays ascending. A
                // partial-lock max of 0 leaves an empty list.
                supportedValues.Add(lastValue);
            }

            return supportedValues;
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tdpLockControlData")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tdpShortEnableControlData")]
        private void GetPowerLimitControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // Reading the packagePowerUnit value from Power Unit MSR
            ulong packagePowerUnitMsr = msrAccess.ReadMsr(MsrFieldId.Power_Unit_MSR);
            // The MSR field is the exponent of the power unit: a field of 3 gives 1 / 2^3 = 0.125
            // per count. Write divides by this value, so it must be set here before any Write
            // call.
            packagePowerUnit = 1.0 / Math.Pow(2, packagePowerUnitMsr);

            bool msrPkgShortTimeEnable = msrAccess.ReadMsr(MsrFieldId.PwrUnitShortTime)!=0;
            ulong msrPkgShortLimit = msrAccess.ReadMsr(MsrFieldId.Package_Power_Limit2);
            ulong msrPkgLimit = msrAccess.ReadMsr(MsrFieldId.Package_Power_Limit1);

            // Reading the value of the Tdp_Ctrl from the config device
            bool pciPkgShortEnable = (pciRegValue & TdpShortEnableMask) != 0;
            bool pciPkgEnable = (pciRegValue & TdpExtEnableMask) != 0;
            ulong pciPkgShortLimit = (pciRegValue & TdpShortLimitMask) >> TdpShortLimitOffset;
            ulong pciPkgLimit = (pciRegValue & TdpExtLimitMask);

            // returned values shouldn't be greater than the contraints by the MSR
            decimal pkgLimit = (decimal)(((pciPkgLimit != 0 && pciPkgEnable) ? Math.Min(pciPkgLimit, msrPkgLimit) : msrPkgLimit) * packagePowerUnit);
            decimal pkgShortTdp = (decimal)(((pciPkgShortLimit != 0 && pciPkgShortEnable) ? Math.Min(pciPkgShortLimit, msrPkgShortLimit) : msrPkgShortLimit) * packagePowerUnit);

            // defaults are based on the controls
            decimal highestValue = pkgLimit;
            decimal highestShortTdpLimit = pkgShortTdp;
            bool partialLock = false; // variable for checking whether the control is partially locked or not

            if (msrLock && !pciLock)
            {
                // the MSR is loced but not the PCU so we lock the settings to the read values from the MSR only
                highestShortTdpLimit = msrPkgShortLimit;    // starting point is whatever the MSR's set for Pkg_pwr_sku[14:0]
                // These assignments hold raw counts, not display units, matching how
                // GenerateSupportedValueList compares max against its index.
                highestValue = msrPkgLimit;                 // starting point is whatever the MSR's set for PKG_PWR_SKU_MAX_WIN[14:0]
                partialLock = true;

                // With both PCI limits zero there is no usable PCI cap, so the lists fall back to
                // the full range.
                if (pciPkgLimit == 0x0 && pciPkgShortLimit == 0x0)
                {
                    // is the PCU isn't valid then we really don't know what to "partially lock" to so un-lock it
                    partialLock = false;
                }
            }

            // This condition is disjoint from the branch above, so at most one lock branch changes
            // the limits. With no lock at all, partialLock stays false.
            if (!msrLock & pciLock)
            {
                // we're not msr locked but we are pci locked
                // we only locked down based on what's get from the pci
                highestShortTdpLimit = pciPkgShortLimit;    // starting point is the pci value
                highestValue = pciPkgLimit;                 // starting point is the pci value
                // A PCI lock alone narrows the lists only if the PCI register supplied a nonzero
                // limit.
                partialLock = pciPkgLimit != 0x0 || pciPkgShortLimit != 0x0;
            }
            else if (msrLock & pciLock)
            {
                // both are locked so the lower of the two values applies
                highestShortTdpLimit = Math.Min(pciPkgShortLimit, msrPkgShortLimit);
                highestValue = Math.Min(pciPkgLimit, msrPkgLimit);
                partialLock = true;
            }

            // if there's no locking of any kind we don't have any partial lock
            // if both are locked, the partial lock in true but it doesn't really matter in code since settable will be false too

            // Setting the value of the flags
            decimal tdpLockedValue = ((pciLock & msrLock) || (pciLock ^ msrLock)) ? EnabledValue : DisabledValue;
            TuningControlData tdpLockControlData = new TuningControlData
            {
                ControlId = (uint)TuningControlId.PcsServerTdpControlLock,
                Active = tdpLockedValue,
                Default = tdpLockedValue,
                AtBoot = tdpLockedValue,
                Settable = false,
                SupportedValues = new decimal[] { DisabledValue, EnabledValue }
            };

            decimal shortTdpEnableValue = ((pciPkgShortEnable && msrPkgShortTimeEnable) || (pciPkgShortEnable ^ msrPkgShortTimeEnable)) ? EnabledValue : DisabledValue;
            TuningControlData tdpShortEnableControlData = new TuningControlData
            {
                ControlId = (uint)TuningControlId.PcsServerTdpControlShortTdpEnable,
                Active = shortTdpEnableValue,
                Default = shortTdpEnableValue,
                AtBoot = shortTdpEnableValue,
                Settable = settable,
                SupportedValues = new decimal[] { DisabledValue, EnabledValue }
            };

            TuningControlData shortLimitData = new TuningControlData
            {
                ControlId = (uint)TuningControlId.PcsServerTdpControlShortTdpPowerLimit,
                Active = pkgShortTdp,
                Default = pkgShortTdp,
                AtBoot = pkgShortTdp,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, (decimal)packagePowerUnit, partialLock, (double)highestShortTdpLimit)
            };

            TuningControlData pkgLimitData = new TuningControlData
            {
                ControlId = (uint)TuningControlId.PcsServerTdpControlExtTdpPowerLimit,
                Active = pkgLimit,
                Default = pkgLimit,
                AtBoot = pkgLimit,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, (decimal)packagePowerUnit, partialLock, (double)highestValue)
            };

            // The extended limit is listed before the short limit; the time window entry is added
            // later by GetTimeWindowControls.
            tuningControlData.Add(pkgLimitData);
            tuningControlData.Add(shortLimitData);
        }

        /// <summary>
        /// This method gets the Time Window Controls and populates the tuningControlData dictionary
        /// for time window data.
        /// The time Controls are calculated based on the Algorithim:
        /// value = (2 ^ X) * (1 + Y/4) * x
        /// x = Time Unit MSR in seconds
        /// Y = First two bits of the Time Window
        /// X = Next 5 bits of th Time Window
        /// </summary>
        /// <param name="pciLock">Value of the PCI Lock bit</param>
        /// <param name="msrLock">Value of the MSR Lock bit</param>
        /// <param name="settable">if set to <c>true</c> [settable].</param>
        /// <param name="pciRegValue">Value of the PCI Register value</param>
        /// <remarks>
        /// Hardware has a power and time budget to which it confirms the power and time budgets.
        /// The Power control values use the PCI register and the MSR field is backwards populated
        /// from the PCI register. BIOS guarantees to always have the MSR field as a safe guard time
        /// unit in sync with the PCI block register. If hardware ignores the power control value
        /// from PCI register we use the MSR to read the power or the time values.
        /// So for now time values are always read from the MSRs.
        /// </remarks>
        private void GetTimeWindowControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // This code enumerates the supportable time values
            TdpTimeWindow timeWindow = new TdpTimeWindow(msrAccess);
            // 127 is the largest value of the 7-bit time window field covered by TdpExtTimeMask.
            List<MsrSupportedValue> supportedList = timeWindow.GetTimeWindowSupportedValues(MaximumWindowValue);
            extTimeSupportedValues = supportedList;

            decimal msrTdpExtendedTime = timeWindow.GetTimeWindowDisplayValue(msrAccess.ReadMsr(MsrFieldId.PKG_TIME_WINDOW1));
            ulong pciPkgTimeWindow = (pciRegValue & TdpExtTimeMask) >> TdpExtTimeOffset;
            decimal pciPkgExtendedTime = timeWindow.GetTimeWindowDisplayValue(pciPkgTimeWindow);
            // The active value prefers the shorter of the PCI and MSR windows. A zero PCI window
            // field, including after a failed PCI read, means the MSR value alone.
            decimal pciPowerExtendedTime = (pciPkgTimeWindow != 0) ? Math.Min(pciPkgExtendedTime, msrTdpExtendedTime) : msrTdpExtendedTime;

            if (msrLock && !pciLock)
            {
                // the MSR is locked so lock that down again (can't write beyond what the MSR has)
                extTimeSupportedValues = extTimeSupportedValues.Where(v => v.DisplayValue <= msrTdpExtendedTime).ToList();
            }

            TuningControlData timeWindowControlData = new TuningControlData
            {
                ControlId = (uint)TuningControlId.PcsServerTdpControlExtTdpTimeWindow,
                Active = pciPowerExtendedTime,
                Default = pciPowerExtendedTime,
                AtBoot = pciPowerExtendedTime,
                Settable = settable,
                SupportedValues = extTimeSupportedValues.Select(v => v.DisplayValue).ToArray()
            };

            tuningControlData.Add(timeWindowControlData);
        }

        /// <summary>
        /// Get the map of active control values and ids
        /// </summary>
        /// <returns>Returns a dictionary containing control ids and their live values</returns>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // Returns a new empty map on every call; this device reports no live values here.
            return new Dictionary<uint, decimal>();
        }
        #endregion
    }
}
