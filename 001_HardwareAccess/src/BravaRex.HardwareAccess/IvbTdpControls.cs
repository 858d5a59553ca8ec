/*
 * Exposes Ivy Bridge package power limits as three tuning controls: the limit 1 on/off switch, the
 * limit 1 value and the limit 2 value. Initialize runs when the container injects the object. It
 * reads the power unit, the MSR limits and the two MCHBAR power-limit registers, then publishes
 * whichever limit is actually in force. Write later re-reads the affected MCHBAR register, changes
 * one field and keeps the matching MSR in step. Both methods share packagePowerUnit to convert
 * between published values and raw register counts, so Write depends on Initialize having run on a
 * supported CPU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    // Tdp Power Limits for Ivy Bridge Microarchitecture
    public class IvbTdpControls : IHardwareAccessDevice
    {
        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IMchBarService mmioService;

        /// <summary>
        /// These two values are the only entries the on/off control accepts, so Write sees nothing
        /// else for it.
        /// </summary>
        private const decimal EnabledValue = 1;
        private const decimal DisabledValue = 0;
        private const uint MchBarDataMask = 0x7fff;    // Bits [14:0] contain the Power Limit; bit 15 is the Power Limit Enable
        private const int EnableOffset = 15;
        private const uint EnableDataValue = 0x1;
        private const uint DisableDataValue = 0x0;

        /// <summary>
        /// Only Initialize fills this list. It stays empty on other CPUs and on turbo-less ones,
        /// which makes Write report every id as missing.
        /// </summary>
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// Holds the size of one raw step; it stays 0 until Initialize sets it.
        /// </summary>
        private double packagePowerUnit = 0.0D;

        public IvbTdpControls(IMsrAccess msrAccess, IMchBarService mmioService, IPlatformInformation platformInfo)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mmioService != null, "mmioService must not be null");
            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mmioService = mmioService;
        }

        public bool SuppliesDefaultValue => false;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => tuningControls;

        // IHardwareAccessDevice Implementation
        [InjectionMethod]
        public void Initialize()
        {
            // We want to supply device support if the CPU is IVB supporting the Configurable TDP feature
            if (platformInfo.ProcessorFamily == ProcessorFamily.IvyBridge &&
                platformInfo.IsConfigTdpSupported)
            {
                // Returns before any register is read, so no controls are published.
                if (!platformInfo.IsTurboCapable)
                {
                    Log.LogInformation("Turbo-less CPU detected. No Turbo Power Limit Controls will be generated.");
                    return;
                }
                Log.LogInformation("Initializing IVB-Based TDP Controls");

                // Initialize the Package Power Unit value
                var pwrUnit = msrAccess.ReadMsr(MsrFieldId.PowerUnit);
                // A field value of 3 gives 1/8 = 0.125, so a raw count of 280 is published as 35.
                packagePowerUnit = 1 / Math.Pow(2, pwrUnit);
                // Either a set MSR lock or disabled turbo marks all three controls as not
                // settable.
                var packageSettingsLocked = (msrAccess.ReadMsr(MsrFieldId.TdpLimitLock) > 0) || !platformInfo.TurboIsEnabled;
                var package1Msr = msrAccess.ReadMsr(MsrFieldId.TdpPackageLimit);
                var package1LimitEnable = msrAccess.ReadMsr(MsrFieldId.TdpLimitEnable) != 0;
                var package2Msr = msrAccess.ReadMsr(MsrFieldId.TdpPackageLimit2);

                // read the values from the MCHBAR registers
                uint package1MchBar = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings, 2);
                var package1MchBarData = package1MchBar & MchBarDataMask;
                // Clearing bits 14:0 and casting to ushort leaves only bit 15 of the 16-bit read,
                // so this is true exactly when the MCHBAR enable bit is set.
                var package1EnableBit = ((ushort)(package1MchBar & ~MchBarDataMask)) > 0;
                uint package2MchBar = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings2, 2);
                var package2MchBarData = package2MchBar & MchBarDataMask;
                var package2EnableBit = ((ushort)(package2MchBar & ~MchBarDataMask)) > 0;

                decimal package1Value = (decimal)(package1Msr * packagePowerUnit);
                decimal package2Value = (decimal)(package2Msr * packagePowerUnit);

                // The MCHBAR limit replaces the MSR one only when it is enabled and lower, so the
                // published value is the smaller limit in force. With MSR 280, an enabled MCHBAR
                // of 200 and unit 0.125, the result is 25 rather than 35.
                if (package2EnableBit &&
                    (package2MchBarData < package2Msr))
                {
                    package2Value = (decimal)(package2MchBarData * packagePowerUnit);
                }

                if (package1EnableBit &&
                    (package1MchBarData < package1Msr))
                {
                    package1Value = (decimal)(package1MchBarData * packagePowerUnit);
                }

                // This is true when both flags are set or exactly one is, so the switch reads as
                // enabled if either MCHBAR or the MSR enables limit 1.
                var package1EnableValue = ((package1EnableBit && (package1LimitEnable)) || (package1EnableBit ^ package1LimitEnable) ? EnabledValue : DisabledValue);

                var package1Control = new TuningControlData() { ControlId = (uint)ControlId.PackagePowerLimit1_Control, Active = package1EnableValue, Default = package1EnableValue, AtBoot = package1EnableValue, Settable = !(packageSettingsLocked), SupportedValues = new decimal[] { DisabledValue, EnabledValue } };
                // A width of 15 yields 32768 values, raw 0 to 32767 times the unit; at unit 0.125
                // that is 0 to 4095.875.
                var package1LimitValue = new TuningControlData() { ControlId = (uint)ControlId.PackagePowerLimit1_Value, Active = package1Value, Default = package1Value, AtBoot = package1Value, Settable = !(packageSettingsLocked), SupportedValues = GenerateSupportedValueList(EnableOffset - 0, (decimal)packagePowerUnit) };
                var package2LimitValue = new TuningControlData() { ControlId = (uint)ControlId.PackagePowerLimit2_Value, Active = package2Value, Default = package2Value, AtBoot = package2Value, Settable = !(packageSettingsLocked), SupportedValues = GenerateSupportedValueList(EnableOffset - 0, (decimal)packagePowerUnit) };

                tuningControls.Add(package2LimitValue);
                tuningControls.Add(package1LimitValue);
                tuningControls.Add(package1Control);
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            if (platformInfo.ProcessorFamily == ProcessorFamily.IvyBridge &&
                platformInfo.IsConfigTdpSupported)
            {
                // Finds the control by id among the ones Initialize published.
                var control = tuningControls.FirstOrDefault(v => v.ControlId == controlId);
                if (control == null || !control.Settable)
                {
                    Log.LogWarning("IvbTdpControls -> Write operation failed: control {0} does not exist, or is not settable", ControlIdHelper.ControlIdToString(controlId));
                    return WriteResult.ControlDoesNotExist;
                }

                Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

                // Decimal equality demands an exact match, so a value must be a whole multiple of
                // the unit within the 15-bit range.
                if (!control.SupportedValues.Contains(value))
                {
                    Log.LogError("IvbTdpControls -> Write operation failure: Control {0} does not contain the requested value {1}", ControlIdHelper.ControlIdToString(controlId), value);
                    return WriteResult.WriteError;
                }

                try
                {
                    switch (controlId)
                    {
                        // Writing the Enable/Disable value
                        case (uint)ControlId.PackagePowerLimit1_Control:
                            {
                                var enabled = value == EnabledValue;
                                // read the MCH data
                                uint package1PowerValue = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings, 2);
                                // Keeps the current limit in bits 14:0 and replaces bit 15 with
                                // the requested enable state.
                                package1PowerValue = (uint)((package1PowerValue & MchBarDataMask) | ((enabled ? 0x1 : 0x0) << EnableOffset));
                                mmioService.WriteMchBarOffset(MchBarOffset.CPUTDPSettings, package1PowerValue, 2);

                                // The MSR enable is written after the MCHBAR bit so both agree.
                                // Active changes only after both writes succeed.
                                msrAccess.WriteMsr(MsrFieldId.TdpLimitEnable, (enabled ? 0x1UL : 0x0UL));
                                // Persist the data to the control
                                control.Active = enabled ? EnabledValue : DisabledValue;
                                return WriteResult.Success;
                            }

                        // Writing the TDP Power Value
                        case (uint)ControlId.PackagePowerLimit1_Value:
                            {
                                // Make sure we write the 15 first bits
                                var data = (ushort)((double)value / packagePowerUnit);
                                // The raw count is value divided by unit, e.g. 35 / 0.125 = 280.
                                // It fits 15 bits because supported values top out at 32767. The
                                // write below replaces bits 14:0 and keeps bit 15.
                                uint package1PowerValue = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings, 2);
                                var package1PowerValue16Bits =
                                    (ushort)(((package1PowerValue & ~(MchBarDataMask)) | data));
                                mmioService.WriteMchBarOffset(MchBarOffset.CPUTDPSettings,
                                    package1PowerValue16Bits, 2);

                                // Update the TDP Limit MSR
                                var currentPackageMsr = msrAccess.ReadMsr(MsrFieldId.TdpPackageLimit);
                                // The MSR limit is only ever raised here, never lowered. The
                                // MCHBAR field then carries the lower limit, which matches how
                                // Initialize reports the smaller of the two.
                                if (currentPackageMsr < data)
                                {
                                    msrAccess.WriteMsr(MsrFieldId.TdpPackageLimit, data);
                                }

                                control.Active = value;
                                return WriteResult.Success;
                            }

                        // Same steps as limit 1, applied to the second MCHBAR register and its
                        // MSR.
                        case (uint)ControlId.PackagePowerLimit2_Value:
                            {
                                // Make sure we write the 15 first bits
                                var data = (ushort)((double)value / packagePowerUnit);
                                uint package2PowerValue = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings2, 2);
                                var package2PowerValue16Bits = (ushort)(((package2PowerValue & ~(MchBarDataMask)) | data));
                                mmioService.WriteMchBarOffset(MchBarOffset.CPUTDPSettings2, package2PowerValue16Bits, 2);

                                // Update the TDP Limit MSR
                                var currentPackage2Msr = msrAccess.ReadMsr(MsrFieldId.TdpPackageLimit2);
                                if (currentPackage2Msr < data)
                                {
                                    msrAccess.WriteMsr(MsrFieldId.TdpPackageLimit2, data);
                                }

                                control.Active = value;
                                return WriteResult.Success;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from register access is logged and reported as a write error.
                    Log.LogError(ex, "IvbTdpControls -> Failed during Write Operation");
                    return WriteResult.WriteError;
                }
            }
            // Reached when the CPU is not an Ivy Bridge with configurable TDP.
            return WriteResult.ControlDoesNotExist;
        }

        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, decimal multiplier)
        {
            // Width 0 would produce a single zero value, so it is rejected.
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");
            List<decimal> supportedValueList = new List<decimal>();

            // 2^width − 1 is the largest raw value. The inclusive loop therefore produces 2^width
            // entries, 0 first.
            double bitFieldMask = Math.Pow(2, bitFieldWidth) - 1;

            for (int i = 0; i <= bitFieldMask; i++)
            {
                supportedValueList.Add(i * multiplier);
            }

            return supportedValueList;
        }
    }
}
