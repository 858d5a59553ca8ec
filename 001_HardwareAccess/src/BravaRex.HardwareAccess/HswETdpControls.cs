/*
 * Exposes the package power limits and their time windows as tuning controls on Haswell-E and
 * Broadwell-E processors, where each setting is held both in MSR fields and in the 64-bit PCI
 * register at TurboRatioLimit. Initialize, run by Unity as an injection method, reads the lock
 * state and current values from both places, takes the smaller of the two where the PCI field is
 * set, and records each control with its supported values in tuningControlData. It also sets the
 * power unit and the time-window lookup lists that Write depends on, so Write works only after
 * Initialize. Write reads the PCI register again, splices the new raw value into one field, writes
 * it back, then writes the matching MSR field.
 */
namespace BravaRex.HardwareAccess
{
    using Common;
    using HardwareAccessInterfaces;
    using HardwareServices;

    using Microsoft.Practices.Unity;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using static Common.Log;
    using static HardwareAccessInterfaces.WriteResult;

    /// <summary>
    ///     The implementation of HswETdpControls.
    /// </summary>
    public class HswETdpControls : IHardwareAccessDevice
    {
        private const ulong EnableDataValue = 1;
        private const ulong DisableDataValue = 0;

        private const decimal EnabledValue = 1;

        private const decimal DisabledValue = 0;

        // Pci address writes
        private const ulong TdpLockMask = 0x8000_0000_0000_0000;
        /// <summary>
        /// PCI register layout used below: bit 63 lock, bits 49..55 short time window, bit 47 short
        /// enable, bits 32..46 short limit, bits 17..23 extended time window, bit 15 extended
        /// enable, bits 0..14 extended limit.
        /// </summary>
        private const ulong TdpShortTimeMask = 0x00FE_0000_0000_0000;
        private const int TdpShortTimeOffset = 49;
        private const ulong TdpShortEnableMask = 0x0000_8000_0000_0000;
        private const ulong TdpExtEnableMask = 0x0000_0000_0000_8000;
        private const int TdpShortEnableOffset = 47;
        private const ulong TdpShortLimitMask = 0x0000_7FFF_0000_0000;
        private const int TdpShortLimitOffset = 32;
        private const ulong TdpExtTimeMask = 0x0000_0000_00FE_0000;
        private const int TdpExtTimeOffset = 17;
        private const ulong TdpExtLimitMask = 0x0000_0000_0000_7FFF;

        private const uint TimeWindowFractionMask = 0x60;
        /// <summary>
        /// Upper bound on the raw time-window encodings passed to TdpTimeWindow when building the
        /// lookup list; it matches the 7-bit width of both PCI time fields.
        /// </summary>
        private const uint MaximumWindowValue = 0x7F; // 6:0

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IPciHardwareService hardwareService;

        /// <summary>
        /// Watts per raw power-limit count, 1/2^n with n read from the RAPL power unit MSR; for n =
        /// 3 one count is 0.125 W. GetPowerLimitControls sets it and Write divides by it, so it
        /// stays 0 until Initialize has run on a supported processor.
        /// </summary>
        private double packagePowerUnit;

        /// <summary>
        /// Gates Write; it stays false until Initialize finds a Haswell-E or Broadwell-E processor.
        /// </summary>
        private bool supported = false;

        /// <summary>
        /// Entries are appended in call order: the PL2 limit, the PL1 limit, the short window when
        /// enabled, then the extended window. TuningControls returns this list as it is.
        /// </summary>
        private List<TuningControlData> tuningControlData = new List<TuningControlData>();

        private bool shortTimeWindowSupported;

        /// <summary>
        /// Raw/display pairs for the PL2 time window; Write accepts only a value equal to one of
        /// these DisplayValues. It is null until GetTimeWindowControls runs.
        /// </summary>
        private List<MsrSupportedValue> extTimeSupportedValues;

        private List<MsrSupportedValue> shortTimeSupportedValues;

        /// <summary>
        ///     Initializes a new instance of the <see cref="HswETdpControls" /> class.
        /// </summary>
        /// <param name="platformInfo">Platform infomration.</param>
        /// <param name="msrAccess">MSR Access utility interface.</param>
        /// <param name="pciHardwareSvc">PCI hardware service.</param>
        public HswETdpControls(IPlatformInformation platformInfo, IMsrAccess msrAccess, IPciHardwareService pciHardwareSvc)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(pciHardwareSvc != null, "pciHardwareSvc must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.hardwareService = pciHardwareSvc;
        }

        /// <inheritdoc cref="IHardwareAccessDevice.SuppliesDefaultValue" />
        public bool SuppliesDefaultValue => false;

        /// <inheritdoc cref="IHardwareAccessDevice.IsRealTimeDevice" />
        public bool IsRealTimeDevice => true;

        /// <inheritdoc cref="IHardwareAccessDevice.PromiscuousListener" />
        public bool PromiscuousListener => false;

        /// <inheritdoc cref="IHardwareAccessDevice.TuningControls" />
        public IEnumerable<TuningControlData> TuningControls => this.tuningControlData;

        /// <inheritdoc cref="IHardwareAccessDevice.Initialize" />
        [InjectionMethod]
        public void Initialize()
        {
            // Any other processor family leaves every control unregistered, and every Write
            // returns FailNotSupported.
            this.supported = (this.platformInfo.ProcessorFamily == ProcessorFamily.HaswellE)
                 || (this.platformInfo.ProcessorFamily == ProcessorFamily.BroadwellE);

            this.shortTimeWindowSupported = false;

            if (!supported)
            {
                LogInformation("Skipping initialization of HSW-E TDP Controls");
                return;
            }

            LogImportant("Initializing HSW-E TDP Controls");
            // A zero DRAM RAPL power info field makes every control non-settable, whatever the
            // lock bits say.
            var tdpProgrammable = msrAccess.ReadMsr(MsrFieldId.MsrDramRaplPowerInfo) != 0;
            var msrLock = msrAccess.ReadMsr(MsrFieldId.MsrPkgPowerLimitLock) != 0;

            ulong pciRegValue = 0;
            // If the PCI read throws, the register counts as 0 and as locked. PCI fields then add
            // nothing to the limits, and settable depends only on the MSR lock.
            var pciLock = true;
            try
            {
                pciRegValue = this.hardwareService.ReadPciData(PciAddress.TurboRatioLimit);
                pciLock = (pciRegValue & TdpLockMask) != 0;
            }
            catch (System.Exception ex)
            {
                LogError(ex + "Exception caught while reading PCI for HSW-E TDP support");
            }

            // Settable when TDP is programmable and at least one copy is unlocked. With the MSR
            // locked and PCI unlocked this is true, and that is the partial-lock case the helpers
            // restrict.
            var settable = tdpProgrammable && (!msrLock || !pciLock);

            // Must run before GetTimeWindowControls to keep the control order, and before any
            // Write because it sets packagePowerUnit.
            this.GetPowerLimitControls(pciLock, msrLock, settable, pciRegValue);
            this.GetTimeWindowControls(pciLock, msrLock, settable, pciRegValue);

            LogImportant("HSW-E TDP Controls Initialized");
        }

        /// <inheritdoc cref="IHardwareAccessDevice.Write" />
        public WriteResult Write(uint controlId, decimal value)
        {
            if(!supported)
            {
                return FailNotSupported;
            }

            try
            {
                // Read fresh so every field other than the one replaced keeps its current hardware
                // value.
                var pciRegisterValue = this.hardwareService.ReadPciData(PciAddress.TurboRatioLimit);
                // Watts to raw counts, truncated: with a 0.125 W unit, both 95 W and 95.1 W give
                // 760.
                var writeValue = (ulong)((double)value / this.packagePowerUnit);

                switch (controlId)
                {
                    case (uint)TuningControlId.ShortTdpPowerLimit:
                        // Clears bits 32..46 and ORs in the count, which is not masked, so it must
                        // fit in 15 bits, as values from GenerateSupportedValueList do. PCI is
                        // written before the MSR, so if the MSR write throws the PCI change stays
                        // and FailDriverError is returned.
                        var newPciValue = (pciRegisterValue & 0xFFFF_8000_FFFF_FFFF) | (writeValue << TdpShortLimitOffset);
                        this.hardwareService.WritePciData(PciAddress.TurboRatioLimit, newPciValue);

                        // Update the MSR
                        msrAccess.WriteMsr(MsrFieldId.MsrPkgPowerLimit, writeValue);
                        return Success;
                    case (uint)TuningControlId.ShortTdpPowerEnable:
                        // This control holds the PL2 limit: it replaces the extended limit in bits
                        // 0..14 and writes the PL2 MSR field.
                        newPciValue = (pciRegisterValue & 0xFFFF_FFFF_FFFF_8000) | writeValue;
                        this.hardwareService.WritePciData(PciAddress.TurboRatioLimit, newPciValue);

                        // Update the MSR
                        msrAccess.WriteMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitTwo, writeValue);
                        return Success;
                    case (uint)TuningControlId.ShortTimeWindow:
                        if (!this.shortTimeWindowSupported)
                        {
                            return FailNotSupported;
                        }

                        // Find a supported time window value that matches the one we're trying to write
                        var shortItem = this.shortTimeSupportedValues.FirstOrDefault(v => v.DisplayValue == value);
                        if (shortItem == null)
                        {
                            return FailNotSupported;
                        }

                        writeValue = shortItem.WriteValue;

                        // Clears bits 49..55 and inserts the encoding; the same encoding goes to
                        // the PL1 time window MSR field.
                        newPciValue = (pciRegisterValue & 0xFF01_FFFF_FFFF_FFFF) | (writeValue << TdpShortTimeOffset);
                        this.hardwareService.WritePciData(PciAddress.TurboRatioLimit, newPciValue);

                        // Update the MSR
                        msrAccess.WriteMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitOneTimeWindow, writeValue);
                        return Success;
                    case (uint)TuningControlId.ExtTimeWindow:
                        var extItem = this.extTimeSupportedValues.FirstOrDefault(v => v.DisplayValue == value);
                        if (extItem == null)
                        {
                            return FailNotSupported;
                        }

                        writeValue = extItem.WriteValue;

                        // Clears bits 17..23 and inserts the encoding; the same encoding goes to
                        // the PL2 time window MSR field.
                        newPciValue = (pciRegisterValue & 0xFFFF_FFFF_FF01_FFFF) | (writeValue << TdpExtTimeOffset);
                        this.hardwareService.WritePciData(PciAddress.TurboRatioLimit, newPciValue);

                        // Update the MSR
                        msrAccess.WriteMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitTwoTimeWindow, writeValue);
                        return Success;
                }
            }
            catch(Exception ex)
            {
                LogError(ex + "HswETdpControls -> Failed during Write Operation");
                return FailDriverError;
            }

            // Reached only for control ids that no case handles.
            return FailNotSupported;
        }

        /// <inheritdoc cref="IHardwareAccessDevice.GetTuningControlByID" />
        public decimal GetTuningControlByID(uint controlID)
        {
            return default(decimal);
        }

        /// <summary>
        /// Generates a list of supported values based on bit field width, multiplier, and the max value.
        /// If settable is inactive we want to add all values up to and including the current Max being used 
        /// (i.e. Max PL1 from the MSR or Max ext/short from the PCI register),
        /// we also want to limit the list of values to between 1 and 1000. Since this is based
        /// off the register values we need to take the Maximum of the last value in the list and the current
        /// Active Max and use that as the last entry in our list of supported values.
        /// </summary>
        /// <param name="bitFieldWidth">The bit field width. For example, bits 0:15 is 16</param>
        /// <param name="multiplier">The Multiplier.</param>
        /// <param name="partialLock">Lock status.</param>
        /// <param name="max">The maximum decimal value.</param>
        /// <returns>Supported Value List.</returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, decimal multiplier, bool partialLock, double max)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            var supported = new List<decimal>();
            // Largest raw count the field can hold; a width of 15 gives 32767.
            var maxValue = Math.Pow(2.0, bitFieldWidth) - 1.0;

            if (partialLock)
            {
                // Under partial lock the caller passes max in raw counts, so it caps the loop
                // index before scaling. For example, max 760 with multiplier 0.125 stops the list
                // at 95 W.
                maxValue = max < maxValue ? max : maxValue;  // If max exists, we want to use the minimal value
            }

            // Each raw count maps to count × multiplier, so the list rises in steps of one unit
            // starting from 0.
            for (var value = 0; value <= maxValue; ++value)
            {
                supported.Add((decimal)value * multiplier);
            }

            // Largest generated value, taken before filtering so it can be restored below.
            var maxItem = supported.LastOrDefault();

            supported = supported.Where(item => item >= 1.0M && item <= 1000.0M).ToList();

            // With multiplier 0.125 and no lock, the filter keeps 1 to 1000 and 4095.875 is
            // appended as the last entry. If max is 0, the list holds only 0, which is filtered
            // out, so the result is empty.
            if (maxItem > 1000.0M)
            {
                supported.Add(maxItem);
            }

            return supported;
        }

        private void GetPowerLimitControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // Get the unit we use to calculate power limits
            var powerUnit = msrAccess.ReadMsr(MsrFieldId.MsrRaplPowerUnit);
            // A raw unit of 3 gives 1/8 = 0.125 W per count.
            this.packagePowerUnit = 1 / Math.Pow(2, powerUnit);

            var msrTdpLimit = msrAccess.ReadMsr(MsrFieldId.MsrPkgPowerLimit);
            var msrTdpExtLimit = msrAccess.ReadMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitTwo);

            // Get the values from the PCI Register
            var pciTdpEnable = (pciRegValue & TdpShortEnableMask) != 0;
            var pciTdpExtEnable = (pciRegValue & TdpExtEnableMask) != 0;
            var pciTdpLimit = (pciRegValue & TdpShortLimitMask) >> TdpShortLimitOffset;
            var pciTdpExtLimit = pciRegValue & TdpExtLimitMask;

            // The PCI value counts only when its field is nonzero and its enable bit is set; then
            // the smaller raw count wins. PCI 1000 and MSR 960 give 960 × 0.125 = 120 W.
            var pl2Value = (decimal)(((pciTdpExtLimit != 0) && pciTdpExtEnable ? Math.Min(pciTdpExtLimit, msrTdpExtLimit) : msrTdpExtLimit) * (this.packagePowerUnit));
            var pl1Value = (decimal)(((pciTdpLimit != 0) && pciTdpEnable ? Math.Min(pciTdpLimit, msrTdpLimit) : msrTdpLimit) * (this.packagePowerUnit));

            var supportedMaxValue = pl2Value;
            var maxValue = pl1Value;
            var partialLock = false;

            // MSR locked but PCI writable: both lists are capped at the raw MSR limits, while
            // Active still reports the watt values computed above.
            if (msrLock && !pciLock)
            {
                maxValue = (decimal)msrTdpLimit;
                supportedMaxValue = (decimal)msrTdpExtLimit;
                partialLock = true;

                // With both PCI limit fields zero, partialLock is cleared, so the full 15-bit
                // range is listed without the MSR cap.
                if (pciTdpExtLimit == 0 && pciTdpLimit == 0) // means that they were never set so don't allow any changes
                {
                    partialLock = false;
                }
            }

            // PL2 is ext
            this.tuningControlData.Add(new TuningControlData
            {
                ControlId = (uint)TuningControlId.ShortTdpPowerEnable,
                Active = pl2Value,
                Default = pl2Value,
                AtBoot = pl2Value,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, (decimal)this.packagePowerUnit, partialLock, (double)supportedMaxValue)
            });

            // PL1 is short
            this.tuningControlData.Add(new TuningControlData
            {
                ControlId = (uint)TuningControlId.ShortTdpPowerLimit,
                Active = pl1Value,
                Default = pl1Value,
                AtBoot = pl1Value,
                Settable = settable,
                SupportedValues = GenerateSupportedValueList(15, (decimal)this.packagePowerUnit, partialLock, (double)maxValue)
            });
        }

        private void GetTimeWindowControls(bool pciLock, bool msrLock, bool settable, ulong pciRegValue)
        {
            // TdpTimeWindow converts between raw window encodings and display values for both the
            // MSR and PCI fields.
            var timeWindow = new TdpTimeWindow(this.msrAccess);
            var supportedValues = timeWindow.GetTimeWindowSupportedValues(MaximumWindowValue);
            // Both fields start as the same list object; the partial-lock filter below replaces
            // them with new lists and leaves the shared one unchanged.
            this.extTimeSupportedValues = supportedValues;
            this.shortTimeSupportedValues = supportedValues;

            // Get the time window values from the MSR
            var msrTdpExtendedTime = timeWindow.GetTimeWindowDisplayValue(this.msrAccess.ReadMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitTwoTimeWindow));
            var msrTdpShortTime = timeWindow.GetTimeWindowDisplayValue(this.msrAccess.ReadMsr(MsrFieldId.MsrPkgPowerLimitPowerLimitOneTimeWindow));

            // Get the Time Window values from the PCI Register
            var pciTdpExtTime = (pciRegValue & TdpExtTimeMask) >> TdpExtTimeOffset;
            var pciExtDisplayValue = timeWindow.GetTimeWindowDisplayValue(pciTdpExtTime);
            var pciTdpShortTime = (pciRegValue & TdpShortTimeMask) >> TdpShortTimeOffset;
            var shortTimeWindowValue = timeWindow.GetTimeWindowDisplayValue(pciTdpShortTime);

            // Unlike the power limits, only a nonzero field is checked here, not an enable bit;
            // when it is set, the shorter of the PCI and MSR windows is reported.
            var shortTimeWindow = pciTdpShortTime != 0 ? Math.Min(shortTimeWindowValue, msrTdpShortTime) : msrTdpShortTime;
            var extTimeWindow = pciTdpExtTime != 0 ? Math.Min(pciExtDisplayValue, msrTdpExtendedTime) : msrTdpExtendedTime;

            // The filtered lists also decide what Write accepts, so a window longer than the
            // current MSR window is refused with FailNotSupported.
            if (msrLock && !pciLock)
            {
                // If not pci lock then allow a change but restrict the supported values to the values that read
                this.extTimeSupportedValues = this.extTimeSupportedValues.Where(v => v.DisplayValue <= msrTdpExtendedTime).ToList();
                this.shortTimeSupportedValues = this.shortTimeSupportedValues.Where(v => v.DisplayValue <= msrTdpShortTime).ToList();
            }

            // The short window control is registered only when shortTimeWindowSupported is true;
            // otherwise only the extended window is listed.
            if (this.shortTimeWindowSupported)
            {
                // Short Time Window
                this.tuningControlData.Add(new TuningControlData
                {
                    ControlId = (uint)TuningControlId.ShortTimeWindow,
                    Active = shortTimeWindow,
                    Default = shortTimeWindow,
                    AtBoot = shortTimeWindow,
                    Settable = settable,
                    SupportedValues = this.shortTimeSupportedValues.Select(v => v.DisplayValue).ToArray(),
                });
            }

            // Extended Time Window
            this.tuningControlData.Add(new TuningControlData
            {
                ControlId = (uint)TuningControlId.ExtTimeWindow,
                Active = extTimeWindow,
                Default = extTimeWindow,
                AtBoot = extTimeWindow,
                Settable = settable,
                SupportedValues = this.extTimeSupportedValues.Select(v => v.DisplayValue).ToArray(),
            });
        }
    }
}
