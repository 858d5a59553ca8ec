/*
 * Builds three power-limit tuning controls (a PL1 value, a PL2 value and an enable switch) for a
 * fixed set of processor families. Each limit is read from both a model-specific register and an
 * MCHBAR memory-mapped register, and new values are written back to both. Initialize must run
 * first, because it sets supported, the power unit and the control list that Write and
 * TuningControls rely on. Raw readings are converted to watts with packagePowerUnit, and
 * GenerateSupportedValueList supplies the values each control offers. Write converts a chosen
 * value back to raw units, updates both registers, then records the new Active value on the
 * control.
 */
using System;
using Microsoft.Practices.Unity;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using static System.Math;


namespace BravaRex.HardwareAccess
{
    public class HswIvbTdpControls : IHardwareAccessDevice
    {
        /// <summary>
        /// In the DdrFreqLimit dword, bit 15 is the enable bit, bit 31 is the lock bit and bits
        /// 0..14 hold the raw limit. EnableOffset matches the enable bit's position and is also
        /// passed as the bit width of the limit field.
        /// </summary>
        const uint MchBarEnableMask = 0x00008000;
        const uint MchBarLockMask = 0x80000000;
        const uint MchBarDataMask = 0x00007fff;

        const int EnableOffset = 15;
        const uint EnableDataValue = 1;
        const uint DisableDataValue = 0;

        static readonly decimal EnabledValue = 1;
        static readonly decimal DisabledValue = 0;


        /// <summary>
        /// Filled only by Initialize on a supported platform, in the order PL2, PL1, enable. Write
        /// finds entries by ControlId and updates their Active value in place.
        /// </summary>
        readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        readonly IPlatformInformation platformInfo;
        readonly IMsrAccess msrAccess;
        readonly IMchBarService mmioService;

        /// <summary>
        /// Watts per raw unit, equal to 1/2^n where n is the RAPL power-unit reading. It stays zero
        /// until Initialize runs on a supported family.
        /// </summary>
        double packagePowerUnit;
        /// <summary>
        /// Stays false until Initialize matches a listed family; while it is false, Write returns
        /// WriteNotSupported and the control list stays empty.
        /// </summary>
        bool supported;

        public HswIvbTdpControls(IMsrAccess msrAccess, IMchBarService mmioService, IPlatformInformation platformInfo)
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

        /// <summary>
        /// Unity calls this after construction. Families outside the list get no controls, but the
        /// closing log line is written in both cases.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            supported = platformInfo.ProcessorFamily == ProcessorFamily.IVB ||
                        platformInfo.ProcessorFamily == ProcessorFamily.IVT ||
                        platformInfo.ProcessorFamily == ProcessorFamily.HSW ||
                        platformInfo.ProcessorFamily == ProcessorFamily.HSW_ULT ||
                        platformInfo.ProcessorFamily == ProcessorFamily.CRW ||
                        platformInfo.ProcessorFamily == ProcessorFamily.CRW_REFRESH;

            if (supported)
            {
                Log.LogImportant("Initializing HSW IVB-Based TDP Controls");

                //These TDP controls are in IVB/HSW/CRW
                ulong powerUnit = msrAccess.ReadMsr(MsrFieldId.RAPL_PWR_UNIT);

                // Example: a power-unit reading of 3 gives 1/2^3 = 0.125 W per raw unit, so a raw
                // limit of 200 means 25 W.
                packagePowerUnit = 1.0 / Math.Pow(2, powerUnit);

                //Enable/Disable is locked if the TDP controls are locked or we are in flex mode
                bool tdpControlLocked = (msrAccess.ReadMsr(MsrFieldId.PACKAGE_POWER_SKU) == 0 ||
                                         msrAccess.ReadMsr(MsrFieldId.FLEX_CONFIG_TDP_LOCK) != 0);

                ulong msrControl2Value = msrAccess.ReadMsr(MsrFieldId.PACKAGE_RAPL_LIMIT_HI);
                bool msrTdpControlsEnabled = msrAccess.ReadMsr(MsrFieldId.CONFIG_TDP_CONTROL) != 0;
                ulong msrBootConfigTdp = msrAccess.ReadMsr(MsrFieldId.CONFIG_TDP_BOOT);

                uint mmioConfig = mmioService.ReadMchBarOffset(MchBarOffset.DdrFreqLimit, 4);

                // The MMIO side is locked by its own bit 31, independent of the MSR lock derived
                // above from the power SKU and flex lock readings.
                bool mmioTdpControlLocked = ((mmioConfig & MchBarLockMask) != 0);

                uint mmioControl2Value = mmioConfig & MchBarDataMask;

                bool mmioTdpControlsEnabled = (mmioConfig & MchBarEnableMask) > 0;

                // Only the low 15 bits of this 2-byte read are used, as the boot (PL2) raw value.
                uint mmioBootConfigTdp = mmioService.ReadMchBarOffset(MchBarOffset.ShortTermPowerLimit, 2);

                uint mmioboot = mmioBootConfigTdp & MchBarDataMask;

                //grab the lowest active value, ignore 0's on platforms that haven't implemented this properly yet
                decimal mmioInitSetting = (decimal)(((mmioboot < msrBootConfigTdp && mmioboot != 0) ? mmioboot : msrBootConfigTdp) * packagePowerUnit);
                // Same rule as the line above: the MMIO value wins only when it is both nonzero
                // and lower. Example: MMIO 0 and MSR 200 gives 200 × 0.125 = 25 W, while MMIO 160
                // and MSR 200 gives 20 W.
                decimal mmioSetting = (decimal)(((mmioControl2Value < msrControl2Value && mmioControl2Value != 0) ? mmioControl2Value : msrControl2Value) * packagePowerUnit);

                // bootValue and activeValue only matter when partialLock is set. In that case they
                // are replaced by raw, unscaled readings and passed as the step cap to
                // GenerateSupportedValueList.
                decimal bootValue = mmioInitSetting;
                decimal activeValue = mmioSetting;
                bool partialLock = false;

                //determine the upper limits when only one of the interfaces is writeable
                if (tdpControlLocked == true && mmioTdpControlLocked == false)
                {
                    //MSR is locked, but MMIO is writeable - limit to the MSR settings
                    activeValue = msrControl2Value;
                    // The cap here stays in raw units because GenerateSupportedValueList compares
                    // it against a step count, not against watts.
                    bootValue = msrBootConfigTdp;
                    partialLock = true;

                    if (mmioboot == 0 && mmioControl2Value == 0)
                    {
                        // When both MMIO raw values read 0 there is no MMIO limit to honour, so
                        // the full range is offered instead of the MSR cap.
                        partialLock = false;
                    }
                }
                else if (tdpControlLocked == false && mmioTdpControlLocked == true)
                {
                    //MMIO is locked, but MSR is writeable - limit to the MMIO settings
                    activeValue = mmioControl2Value;
                    bootValue = mmioboot;
                    partialLock = true;
                }

                decimal enable;

                // This is true whenever either interface reports the feature enabled; only both
                // disabled yields DisabledValue.
                if ((msrTdpControlsEnabled && mmioTdpControlsEnabled) || (msrTdpControlsEnabled ^ mmioTdpControlsEnabled))
                {
                    enable = EnabledValue;
                }
                else
                {
                    enable = DisabledValue;
                }

                // The switch is settable only when neither interface is locked, since Write
                // changes both of them. Active, Default and AtBoot all start at the combined
                // reading.
                TuningControlData enableDisableControl = new TuningControlData
                {
                    ControlId = (uint)ControlId.EnableDisableTDPControl,

                    Active = enable,
                    Default = enable,
                    AtBoot = enable,
                    Settable = ((tdpControlLocked == false) && (mmioTdpControlLocked == false)),
                    SupportedValues = new[] { DisabledValue, EnabledValue }
                };

                // PL1 and PL2 stay settable while at least one interface is unlocked. The width
                // passed is 15, giving raw steps 0..32767 unless partialLock caps them.
                TuningControlData msrPl1Control = new TuningControlData
                {
                    ControlId = (uint)ControlId.Pl1FieldControl,
                    Active = mmioSetting,
                    Default = mmioSetting,
                    AtBoot = mmioSetting,
                    Settable = ((tdpControlLocked == false) || (mmioTdpControlLocked == false)),
                    SupportedValues = GenerateSupportedValueList(EnableOffset, (decimal)packagePowerUnit, partialLock, (double)activeValue)
                };

                TuningControlData mmioPl2Control = new TuningControlData
                {
                    ControlId = (uint)ControlId.Pl2FieldControl,
                    Active = mmioInitSetting,
                    Default = mmioInitSetting,
                    AtBoot = mmioInitSetting,
                    Settable = ((tdpControlLocked == false) || (mmioTdpControlLocked == false)),
                    SupportedValues = GenerateSupportedValueList(EnableOffset, (decimal)packagePowerUnit, partialLock, (double)bootValue),
                };

                // Write searches by ControlId, so this order only affects how the list appears
                // through TuningControls.
                tuningControls.Add(mmioPl2Control);
                tuningControls.Add(msrPl1Control);
                tuningControls.Add(enableDisableControl);
            }
            Log.LogImportant("HSW IVB-Based TDP Controls Initialized");
        }

        /// <summary>
        /// Returns WriteNotSupported for an unsupported platform, an unknown or unsettable control,
        /// or an id with no branch below. Returns WriteFailure for a value outside SupportedValues
        /// or for any exception from the register calls.
        /// </summary>
        public WriteResult Write(uint controlId, decimal value)
        {
            if (supported)
            {
                TuningControlData control = tuningControls.FirstOrDefault(v => v.ControlId == controlId);

                if ((control == null) || (control.Settable != true))
                {
                    Log.LogWarning("HswIvbTdpControls -> Write operation failed: control {0} does not exist, or is not settable", ControlIdHelper.ControlIdToString(controlId));

                    return WriteResult.WriteNotSupported;
                }

                Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

                //if the requested value is not supported, return failure
                if (control.SupportedValues.Contains(value) == false)
                {
                    // The check uses exact decimal equality, so a value between two steps, such as
                    // 25.06 with 0.125 W steps, is refused here.
                    Log.LogError("HswIvbTdpControls -> Write operation failure: Control {0} does not contain the requested value {1}", ControlIdHelper.ControlIdToString(controlId), value);
                    return WriteResult.WriteFailure;
                }

                try
                {

                    if ((controlId == (uint)ControlId.EnableDisableTDPControl))
                    {
                        bool enabled = (value == EnabledValue) ? true : false;

                        uint mmioPkgValue = mmioService.ReadMchBarOffset(MchBarOffset.DdrFreqLimit, 2);

                        // Keeps bits 0..14 of the low word and puts the new enable bit in bit 15.
                        // The ushort cast limits the result to the 2 bytes written back.
                        mmioPkgValue = (ushort)((mmioPkgValue & MchBarDataMask) | (enabled ? EnableDataValue : DisableDataValue) << EnableOffset);

                        mmioService.WriteMchBarOffset(MchBarOffset.DdrFreqLimit, mmioPkgValue, 2);

                        // The MMIO write happens first; if this MSR write throws, the catch below
                        // returns WriteFailure without undoing the MMIO write.
                        msrAccess.WriteMsr(MsrFieldId.CONFIG_TDP_CONTROL, (ulong)(enabled ? 1 : 0));

                        control.Active = (enabled) ? EnabledValue : DisabledValue;
                        return WriteResult.WriteSuccess;
                    }
                    else
                    {
                        // Converts watts back to raw units; for example, 25 W / 0.125 = 200.
                        // Accepted values are steps from SupportedValues, at most 32767 of them,
                        // so the quotient fits in 15 bits.
                        ushort wholeValue = (ushort)((double)value / packagePowerUnit);

                        switch (controlId)
                        {
                            case (uint)ControlId.Pl1FieldControl:
                                {
                                    uint mmioPkgValue = mmioService.ReadMchBarOffset(MchBarOffset.DdrFreqLimit, 2);

                                    // Clears bits 0..14 of the 2-byte read while keeping bit 15,
                                    // the enable bit, then inserts the raw limit.
                                    ushort tmp = (ushort)((mmioPkgValue & (0xFFFFFFFF & ~MchBarDataMask)) | wholeValue);
                                    mmioService.WriteMchBarOffset(MchBarOffset.DdrFreqLimit, tmp, 2);

                                    msrAccess.WriteMsr(MsrFieldId.PACKAGE_RAPL_LIMIT_HI, wholeValue);

                                    control.Active = value;
                                    return WriteResult.WriteSuccess;
                                }
                            case (uint)ControlId.Pl2FieldControl:
                                {
                                    // PL2 uses the ShortTermPowerLimit register and
                                    // CONFIG_TDP_BOOT in place of the PL1 registers, with the same
                                    // masking.
                                    uint mmioPkgValue = mmioService.ReadMchBarOffset(MchBarOffset.ShortTermPowerLimit, 2);

                                    ushort tmp = (ushort)((mmioPkgValue & (0xFFFFFFFF & ~MchBarDataMask)) | wholeValue);
                                    mmioService.WriteMchBarOffset(MchBarOffset.ShortTermPowerLimit, tmp, 2);

                                    msrAccess.WriteMsr(MsrFieldId.CONFIG_TDP_BOOT, wholeValue);

                                    control.Active = value;
                                    return WriteResult.WriteSuccess;
                                }
                            default:
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "HswIvbTdpControls -> Failed during Write Operation");

                    return WriteResult.WriteFailure;
                }
            }
            return WriteResult.WriteNotSupported;
        }

        /// <summary>
        /// Returns 0 for every id; current values are exposed through the Active field of
        /// TuningControls instead.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        /// <summary>
        /// Gets the supported value list
        /// </summary>
        /// <param name="bitFieldWidth">width of the bit field</param>
        /// <param name="multiplier">Multiplier to be applied</param>
        /// <param name="partialLock">To indicate partial lock in MMIO and MSR</param>
        /// <param name="max">Highest step allowed in case of partial lock</param>
        /// <returns>List of supported values</returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, decimal multiplier, bool partialLock, double max)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            List<decimal> supportedValues = new List<decimal>();

            //width set will be 2^width minus one
            double numberOfSteps = Pow(2, bitFieldWidth) - 1;

            //adjust limit to set in case of partial lock
            if (partialLock == true)
            {
                // Under partialLock the raw cap limits the highest step. For example, a cap of 80
                // with 0.125 W steps yields raw steps 0..80, which is 0..10 W.
                numberOfSteps = (max < numberOfSteps) ? max : numberOfSteps;
            }

            for (int i = 0; i <= numberOfSteps; i++)
            {
                supportedValues.Add(i * multiplier);
            }

            //Last value is kept even if it falls outside the range below
            decimal lastValue = supportedValues.LastOrDefault();

            //enforce a reasonable range for the control
            supportedValues = supportedValues.Where(item => item >= 1 && item <= 1000).ToList();
            // Example: width 15 and 0.125 W give values 0..4095.875; the filter keeps 1..1000, and
            // this line appends 4095.875. With a cap of 80 the filtered list already ends at 10,
            // so 10 is appended a second time. If nothing passes the filter, the last value is the
            // only entry.
            supportedValues.Add(lastValue);

            return supportedValues;
        }
    }
}
