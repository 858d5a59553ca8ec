/*
 * Publishes the Sandy Bridge-E and Ivy Bridge-E package power limits as tuning controls: an enable
 * flag, a short and an extended limit in watts, and their time windows, with the short window only
 * on IVB-E. Each value is held both in MSR fields and in one 64-bit PCI power-limit register.
 * Initialize reads both, takes the smaller value when the PCI field is nonzero, and works out
 * settability from two MSR flags and the PCI lock bit. Initialize must run before Write, because
 * it sets the power unit used to convert watts and the time-window tables that Write looks values
 * up in. Write changes one bit field of the PCI register by reading it, replacing the field and
 * writing it back, then writes the matching MSR field.
 */
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareAccess
{
    public class SnbEIvbETdpControls : IHardwareAccessDevice
    {
        private const ulong EnableDataValue = 0x01;
        private const ulong DisableDataValue = 0x00;
        /// <summary>
        /// PCI register layout used throughout the class: bit 63 is the lock, bits 49–55 the short
        /// window, bit 47 the short enable, bits 32–46 the short limit, bits 17–23 the extended
        /// window, and bits 0–14 the extended limit.
        /// </summary>
        private const ulong TdpLockMask = 0x8000000000000000;
        private const ulong TdpShortTimeMask = 0xFE000000000000;
        private const int TdpShortTimeOffset = 49;
        private const ulong TdpShortEnableMask = 0x800000000000;
        private const int TdpShortEnableOffset = 47;
        private const ulong TdpShortLimitMask = 0x7FFF00000000;
        private const int TdpShortLimitOffset = 32;
        private const ulong TdpExtTimeMask = 0xFE0000;
        private const int TdpExtTimeOffset = 17;
        private const ulong TdpExtLimitMask = 0x7FFF;
        /// <summary>
        /// The largest value a 7-bit window field can hold. It is used to build the full
        /// time-window table.
        /// </summary>
        private const uint MaximumWindowValue = 127;
        private const decimal EnabledValue = 1;
        private const decimal DisabledValue = 0;

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IPciHardwareService hardwareService;

        /// <summary>
        /// Watts per raw limit unit, 1 / 2^n from the RAPL units field. GetPowerLimitControls sets
        /// it, and Write divides by it to turn watts into raw units.
        /// </summary>
        private double packagePowerUnit;
        /// <summary>
        /// Stays false until Initialize sees SNB-E or IVB-E. While it is false, Write rejects every
        /// request.
        /// </summary>
        private bool supported;
        private bool shortTimeWindowSupported;
        /// <summary>
        /// Both lists start as the same instance. They are replaced by separate filtered copies
        /// only under a partial lock, and they are null until Initialize builds them.
        /// </summary>
        private List<MsrSupportedValue> extTimeSupportedValues;
        private List<MsrSupportedValue> shortTimeSupportedValues;

        private readonly List<Common.TuningControlData> tuningControlData = new List<Common.TuningControlData>();

        public SnbEIvbETdpControls(IPlatformInformation platformInfo, IMsrAccess msrAccess, IPciHardwareService pciHardwareSvc)
        {
            Common.Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Common.Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Common.Contract.Assert(pciHardwareSvc != null, "pciHardwareSvc must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            hardwareService = pciHardwareSvc;
        }

        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        public IEnumerable<Common.TuningControlData> TuningControls
        {
            get { return tuningControlData; }
        }

        [InjectionMethod]
        public void Initialize()
        {
            supported = platformInfo.ProcessorFamily == Common.ProcessorFamily.SandyBridgeE ||
                        platformInfo.ProcessorFamily == Common.ProcessorFamily.IvyBridgeE;

            shortTimeWindowSupported = platformInfo.ProcessorFamily == Common.ProcessorFamily.IvyBridgeE;

            if (!supported)
            {
                Common.Log.LogInformation("Skipping initialization of SNB-E/IVB-E TDP Controls");

                return;
            }

            Common.Log.LogImportant("Initializing SNB-E/IVB-E TDP Controls");

            bool msrSettable = msrAccess.ReadMsr(Common.MsrFieldId.TdpLimitChangable) != 0;
            // A nonzero TdpTimeChangable field is treated as the MSR lock for both the limit
            // controls and the window controls.
            bool msrLock = msrAccess.ReadMsr(Common.MsrFieldId.TdpTimeChangable) != 0;

            ulong pciData = 0;
            // If the PCI read fails, pciLock stays true and pciData stays 0. Every PCI field then
            // reads as zero, so the MSR values are used.
            bool pciLock = true;
            try
            {
                pciData = hardwareService.ReadPciData(HardwareServices.PciAddress.SnbIvbEPowerLimit);

                pciLock = (pciData & TdpLockMask) > 0;
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Exception caught while reading PCI for SNB-E/IVB-E TDP support");
            }

            // Requires the limit flag plus at least one unlocked path. With msrSettable true,
            // msrLock true and pciLock false the controls are settable; with both locks true they
            // are not.
            bool tdpSettable = msrSettable && (!msrLock || !pciLock);

            // This call order sets the list order: extended limit, short limit and enable first,
            // then the window controls.
            GetPowerLimitControls(pciLock, msrLock, tdpSettable, pciData);

            GetTimeWindowControls(pciLock, msrLock, tdpSettable, pciData);

            Common.Log.LogImportant("SNB-E/IVB-E TDP Controls Initialized");
        }

        public HardwareAccessInterfaces.WriteResult Write(uint controlId, decimal value)
        {
            // Note: The IRR file splits this into 3 separate MSRs (which results in 3 writes 
            // for each control).  This implementation uses only 2 writes per control, due to it's ability
            // to write to the variously laid out PCI and MSR itnerfaces using only the 8-digit MSR fields
            // in the IRR file as opposed to the 16-digit PCI field.  The MSRs listed in the IRR file
            // are actually just a pair of offsets within the 16-digit per control PCI space, and no write
            // operation is ever performed on those MSRs (a write operation is only performed once on 
            // MSR 614H, which is not within the subrange that the IRR file specifies)

            if (supported)
            {
                try
                {
                    // Each case reads the whole register, replaces one field, writes it back, and
                    // then writes the MSR. If the MSR write throws, the PCI change stays in place
                    // and Error is returned.
                    var pciLocation = HardwareServices.PciAddress.SnbIvbEPowerLimit;
                    var pciValue = hardwareService.ReadPciData(pciLocation);
                    ulong newValue;

                    switch (controlId)
                    {
                        case (uint)Common.ControlId.SnbIvbEtdpEnableStatus:
                            {
                                // Only exactly 1 enables the limit; any other value, including 2,
                                // disables it.
                                var boolValue = value == EnabledValue;

                                // The mask clears bit 47 before the new enable bit is shifted in.
                                // Enabling sets 0x800000000000.
                                newValue = pciValue & 0xFFFF7FFFFFFFFFFF | (boolValue ? EnableDataValue : DisableDataValue) << TdpShortEnableOffset;

                                hardwareService.WritePciData(pciLocation, newValue);
                                msrAccess.WriteMsr(Common.MsrFieldId.TdpShortPowerLimitEnable, boolValue ? EnableDataValue : DisableDataValue);

                                return HardwareAccessInterfaces.WriteResult.WriteComplete;
                            }
                        case (uint)Common.ControlId.SnbIvbEtdpshortLimitWatts:
                            {
                                // Converts watts to raw units and truncates. With a 0.125 W unit,
                                // both 100 W and 100.1 W become 800.
                                var watts = (ulong)((double)value / packagePowerUnit);

                                // Clears bits 32–46 and places the raw short limit there.
                                newValue = pciValue & 0xFFFF8000FFFFFFFF | watts << TdpShortLimitOffset;

                                hardwareService.WritePciData(pciLocation, newValue);
                                msrAccess.WriteMsr(Common.MsrFieldId.TdpShortPowerLimit, watts);

                                return HardwareAccessInterfaces.WriteResult.WriteComplete;
                            }
                        case (uint)Common.ControlId.SnbIvbEtdpExtLimitWatts:
                            {
                                var watts = (ulong)((double)value / packagePowerUnit);

                                // Clears bits 0–14 and ORs in the raw extended limit without a
                                // shift. The MSR field written below is the same one
                                // GetPowerLimitControls reads the extended limit from.
                                newValue = pciValue & 0xFFFFFFFFFFFF8000 | watts;

                                hardwareService.WritePciData(pciLocation, newValue);
                                msrAccess.WriteMsr(Common.MsrFieldId.TdpExtendedPowerLimitEnable, watts);

                                return HardwareAccessInterfaces.WriteResult.WriteComplete;
                            }
                        case (uint)Common.ControlId.SnbIvbEtdpshortLimitTime:
                            {
                                // SNB-E has no short window control, so writes to it are rejected
                                // there.
                                if (!shortTimeWindowSupported)
                                {
                                    return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
                                }

                                // The value must equal a listed display value exactly. Under a
                                // partial lock, windows longer than the MSR window were filtered
                                // out, so they are rejected here too.
                                var msrValue = shortTimeSupportedValues.FirstOrDefault(v => v.DisplayValue == value);

                                if (msrValue == null)
                                {
                                    return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
                                }

                                var timeWindowValue = msrValue.WriteValue;

                                // Clears bits 49–55 and places the 7-bit window code there.
                                newValue = pciValue & 0xFF01FFFFFFFFFFFF | timeWindowValue << TdpShortTimeOffset;

                                hardwareService.WritePciData(pciLocation, newValue);
                                msrAccess.WriteMsr(Common.MsrFieldId.TdpShortPowerLimitTime, timeWindowValue);

                                return HardwareAccessInterfaces.WriteResult.WriteComplete;
                            }
                        case (uint)Common.ControlId.SnbIvbEtdpExtLimitTime:
                            {
                                var msrValue = extTimeSupportedValues.FirstOrDefault(v => v.DisplayValue == value);

                                if (msrValue == null)
                                {
                                    return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
                                }

                                var timeWindowValue = msrValue.WriteValue;

                                // Clears bits 17–23 and places the 7-bit extended window code
                                // there.
                                newValue = pciValue & 0xFFFFFFFFFF01FFFF | timeWindowValue << TdpExtTimeOffset;

                                hardwareService.WritePciData(pciLocation, newValue);
                                msrAccess.WriteMsr(Common.MsrFieldId.TdpExtendedPowerLimitTime, timeWindowValue);

                                return HardwareAccessInterfaces.WriteResult.WriteComplete;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends as Error, including one raised after the PCI register was
                    // already written.
                    Common.Log.LogError(ex + "SnbEIvbETdpControls -> Failed during Write Operation");

                    return HardwareAccessInterfaces.WriteResult.Error;
                }
            }

            // Reached when the platform is unsupported or when controlId matches no case.
            return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        /// <summary>
        /// Builds evenly spaced values i * multiplier for i from 0 to 2^bitFieldWidth - 1, or only
        /// up to max when partialLock is set. Because max is compared with the index i, it is in
        /// raw units, not watts. Width 15 with multiplier 0.125 gives 32768 values from 0 to
        /// 4095.875; a partial lock with max 800 gives 801 values from 0 to 100.
        /// </summary>
        private static IEnumerable<decimal> GenerateSupportedValueList(
            ushort bitFieldWidth,
            decimal multiplier,
            bool partialLock,
            double max)
        {
            Common.Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            var list = new List<decimal>();

            double size = Math.Pow(2, Convert.ToDouble(bitFieldWidth)) - 1;

            // Determine the Max Value Accordingly
            if (partialLock)
            {
                size = max < size ? max : size;
            }

            // The bound is inclusive, and a fractional max such as 800.5 stops at 800.
            for (int i = 0; i <= size; i++)
            {
                list.Add(i * multiplier);
            }

            return list;
        }

        private void GetPowerLimitControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // Get the Package Power Limit Unit
            var powerUnit = msrAccess.ReadMsr(Common.MsrFieldId.RaplPowerUnits);
            // A units field of 3 gives 1 / 8 = 0.125 W per unit.
            packagePowerUnit = 1.0 / Math.Pow(2, Convert.ToDouble(powerUnit));

            // Get MSR based data
            bool msrTdpStatus = msrAccess.ReadMsr(Common.MsrFieldId.TdpShortPowerLimitEnable) != 0;
            ulong msrTdpShortLimit = msrAccess.ReadMsr(Common.MsrFieldId.TdpShortPowerLimit);
            ulong msrTdpExtendedLimit = msrAccess.ReadMsr(Common.MsrFieldId.TdpExtendedPowerLimitEnable);

            // Get PCI based data
            bool pciTdpStatus = (pciRegValue & TdpShortEnableMask) != 0;		// Bit 47
            var pciTdpShortLimit = (pciRegValue & TdpShortLimitMask) >> TdpShortLimitOffset;
            var pciTdpExtendedLimit = (pciRegValue & TdpExtLimitMask);			// Bits 0-14

            // Determine Active Values
            decimal extTdpActive = new decimal((pciTdpExtendedLimit != 0 ? Math.Min(pciTdpExtendedLimit, msrTdpExtendedLimit) : msrTdpExtendedLimit) * packagePowerUnit);
            decimal shortTdpActive = new decimal((pciTdpShortLimit != 0 ? Math.Min(pciTdpShortLimit, msrTdpShortLimit) : msrTdpShortLimit) * packagePowerUnit);

            // Determine tdp default and active values
            decimal tdpExtendedDefault = extTdpActive;
            decimal tdpShortDefault = shortTdpActive;
            bool partialLock = false;

            // Partial lock means the MSR is locked but PCI is not. The defaults then become the
            // raw MSR limits, so GenerateSupportedValueList caps each list at that limit. If both
            // PCI limits are zero, the cap is dropped.
            if (msrLock && !pciLock)
            {
                // Update the supported value lists
                tdpShortDefault = new decimal(msrTdpShortLimit);
                tdpExtendedDefault = new decimal(msrTdpExtendedLimit);
                partialLock = true;

                if (pciTdpExtendedLimit == 0 && pciTdpShortLimit == 0)
                {
                    partialLock = false;
                }
            }

            // Create the TDP status tuning control data
            var baseTDPStatusControl = pciTdpStatus && msrTdpStatus || (pciTdpStatus ^ msrTdpStatus) ? 1 : 0;

            var tdpStatusControl = new Common.TuningControlData
            {
                ControlId = (uint)Common.ControlId.SnbIvbEtdpEnableStatus,
                Active = new decimal(baseTDPStatusControl),
                Default = new decimal(baseTDPStatusControl),
                AtBoot = new decimal(baseTDPStatusControl),
                Settable = settable,
                SupportedValues = new decimal[] { 0, 1 },
            };

            // Create the TDP limit tuning control data
            var tdpControl = new Common.TuningControlData
            {
                ControlId = (uint)Common.ControlId.SnbIvbEtdpshortLimitWatts,
                Active = shortTdpActive,
                Default = shortTdpActive,
                AtBoot = shortTdpActive,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, new decimal(packagePowerUnit), partialLock, (double)tdpShortDefault)
            };

            // Create the Extended TDP limit tuning control data
            var tdpExtControl = new Common.TuningControlData
            {
                ControlId = (uint)Common.ControlId.SnbIvbEtdpExtLimitWatts,
                Active = extTdpActive,
                Default = extTdpActive,
                AtBoot = extTdpActive,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, new decimal(packagePowerUnit), partialLock, (double)tdpExtendedDefault)
            };

            // The same list is returned by TuningControls, so this add order is the order callers
            // see.
            tuningControlData.Add(tdpExtControl);
            tuningControlData.Add(tdpControl);
            tuningControlData.Add(tdpStatusControl);
        }

        private void GetTimeWindowControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // Instantiate a Time window object to gain access to helpful methods
            var timeWindow = new TdpTimeWindow(msrAccess);

            // >> Get the supported values for each control, the short window and MSR are shared
            // Assume maximum MSR value - meaning the user can pick any value regardless of mask limitations
            extTimeSupportedValues = timeWindow.GetTimeWindowSupportedValues(MaximumWindowValue);
            // Both names point at one table here. The filter below gives each its own copy, which
            // leaves the full table unchanged.
            shortTimeSupportedValues = extTimeSupportedValues;

            // Get the MSR based values that indicate what the user is allowed to configure.
            // These are not always the same, but fairly stable  
            decimal msrTdpExtendedTime = timeWindow.GetTimeWindowDisplayValue(msrAccess.ReadMsr(Common.MsrFieldId.TdpExtendedPowerLimitTime));
            // TdpTimeWindow turns raw MSR window codes into display values, so they can be
            // compared with the PCI codes converted the same way.
            decimal msrTdpShortTime = timeWindow.GetTimeWindowDisplayValue(msrAccess.ReadMsr(Common.MsrFieldId.TdpShortPowerLimitTime));

            // Read the values from the PCI registers
            var pciTdpExtTime = (pciRegValue & TdpExtTimeMask) >> TdpExtTimeOffset;
            decimal pciTdpExtDisplayValue = timeWindow.GetTimeWindowDisplayValue(pciTdpExtTime);

            var pciShortTime = (pciRegValue & TdpShortTimeMask) >> TdpShortTimeOffset;
            decimal pciTdpShortDisplayValue = timeWindow.GetTimeWindowDisplayValue(pciShortTime);

            // Determine Active Values
            decimal shortTimeActive = pciShortTime != 0 ? Math.Min(pciTdpShortDisplayValue, msrTdpShortTime) : msrTdpShortTime;
            decimal extTimeActive = pciTdpExtTime != 0 ? Math.Min(pciTdpExtDisplayValue, msrTdpExtendedTime) : msrTdpExtendedTime;

            // Determine tdp default and active values
            if (msrLock && !pciLock)
            {
                // Update the supported value lists to only include 
                // those values that are in within the limits of the MSR
                extTimeSupportedValues = extTimeSupportedValues.Where(v => v.DisplayValue <= msrTdpExtendedTime).ToList();
                shortTimeSupportedValues = shortTimeSupportedValues.Where(v => v.DisplayValue <= msrTdpShortTime).ToList();
            }

            // Only IVB-E gets the short window control. On SNB-E its table is still built but is
            // not published.
            if (shortTimeWindowSupported)
            {
                // Short Window Value
                var tdpShortTime = new Common.TuningControlData
                {
                    ControlId = (uint)Common.ControlId.SnbIvbEtdpshortLimitTime,
                    Active = shortTimeActive,
                    Default = shortTimeActive,
                    AtBoot = shortTimeActive,
                    Settable = settable,
                    SupportedValues = shortTimeSupportedValues.Select(v => v.DisplayValue).ToArray()
                };

                // Add controls to the data collection
                tuningControlData.Add(tdpShortTime);
            }

            // Extended Window Value
            var tdpExtTime = new Common.TuningControlData
            {
                ControlId = (uint)Common.ControlId.SnbIvbEtdpExtLimitTime,
                Active = extTimeActive,
                Default = extTimeActive,
                AtBoot = extTimeActive,
                Settable = settable,
                SupportedValues = extTimeSupportedValues.Select(v => v.DisplayValue).ToArray()
            };

            tuningControlData.Add(tdpExtTime);
        }
    }
}
