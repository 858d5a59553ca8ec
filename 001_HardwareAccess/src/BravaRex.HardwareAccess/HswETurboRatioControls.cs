/*
 * Builds the turbo ratio limit controls on processors whose family is reported as HswE: one
 * control per physical core count, plus one combined processor core ratio control. Initialize
 * reads MSRs, OC mailbox fields and a PCI register once. From these it derives each control's
 * active value, default and allowed range, and it records lock state in fields that Write later
 * reads. Write checks a request against the stored control list. It then sends the value to PCI
 * (single-core control only), to the MSR and to the mailbox, in an order chosen by whether the
 * ratio rises or falls. Initialize must run before Write, because Write depends on the control
 * list and lock flags that Initialize fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using Math = System.Math;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    ///   Implements Haswell-E Turbo Ratio Limit Controls
    /// </summary>
    public class HswETurboRatioControls : IHardwareAccessDevice
    {
        /// <summary>
        /// One byte per ratio field. GenerateSupportedValueList turns this into an 8-bit width, so
        /// no supported value can exceed 255.
        /// </summary>
        private const uint TurboDataWidthInBytes = 1;
        private const uint RegDataWidthInBytes = 4;
        /// <summary>
        /// Clears the low byte of the PCI limit register during the read-modify-write in Write,
        /// leaving the upper bits, including bit 31, as they were.
        /// </summary>
        private const uint MchBarDataMask = 0xFF;
        private const uint RuntimeTurboMask = 0xFF;
        private const byte RuntimeTurboInactive = 0xFF;
        private const uint ProcessorCoreRatioControlId = 3489660933;
        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IOcMailboxAccess mailboxAccess;
        private readonly IPciHardwareService hardwareService;

        /// <summary>
        /// Initialize fills this once: one entry per physical core count, then the combined
        /// processor ratio control. Write looks controls up here and updates their Active value.
        /// </summary>
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// Set from the processor family at the start of Initialize. While it is false, Write
        /// returns ControlNotSupported for every control.
        /// </summary>
        private bool supported;
        /// <summary>
        /// When true, WriteMsrValue skips the per-core MSR write, and Initialize narrows each
        /// control's range.
        /// </summary>
        private bool msrTurboRatioLock;
        /// <summary>
        /// Taken from bit 31 of the PCI limit register during Initialize.
        /// </summary>
        private bool pcilock;
        private bool processorRatioSettable;
        /// <summary>
        /// These combined values start at uint.MaxValue so that the first Math.Min in the core loop
        /// takes that core's value. The minimum starts at zero to suit the matching Math.Max.
        /// </summary>
        private decimal processorRatioActive = uint.MaxValue;
        private decimal processorRatioDefault = uint.MaxValue;
        private decimal processorRatioAtBoot = uint.MaxValue;
        private uint processorRatioMaxValue = uint.MaxValue;
        private uint processorRatioMinValue;

        /// <summary>
        ///   Constructor. Initializes the object with the provided interfaces used
        ///   for control initialization and control writes.
        /// </summary>
        /// <param name="msrAccess"> An MsrAccess implementation. </param>
        /// <param name="mailboxAccess"> A MailboxAccess implementation. </param>
        /// <param name="platformInfo"> The platform information, as exported by the core services </param>
        /// <param name="pciHardwareSvc">The PCI hardware service.</param>
        public HswETurboRatioControls(IMsrAccess msrAccess, IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, IPciHardwareService pciHardwareSvc)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mailboxAccess = mailboxAccess;
            hardwareService = pciHardwareSvc;
        }

        #region IHardwareAccessDevice Implementation

        /// <summary>
        ///   Return false to indicate that this control does not have a default value.
        /// </summary>
        public bool SuppliesDefaultValue => false;

        /// <summary>
        ///   Always true for a control registered as realtime support.
        /// </summary>
        public bool IsRealTimeDevice => true;

        /// <summary>
        ///   Set to true to indicate whether this driver/device wants to see all other driver's data values as they are written
        /// </summary>
        public bool PromiscuousListener => false;

        /// <summary>
        ///   Gets the tuning controls.
        /// </summary>
        /// <value> The tuning controls. </value>
        public IEnumerable<TuningControlData> TuningControls => tuningControls;

        /// <summary>
        ///   Initialize the control list
        /// </summary>
        [InjectionMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Turbo ratio controls need to be done differently than this")]
        public void Initialize()
        {
            supported = platformInfo.ProcessorFamily == ProcessorFamily.HswE;

            if (supported)
            {
                if (!platformInfo.TurboIsEnabled)
                {
                    Log.LogInformation("Turbo-less CPU detected. No Turbo Ratio Limit Controls will be generated.");
                    // Returning here leaves the control list empty and skips the final log.
                    // Supported stays true, so a later Write finds no control and returns
                    // ControlNotSupported.
                    return;
                }

                Log.LogImportant("Initializing HSW-E-Based Turbo Ratio Limit Controls");

                // Initialize OC behaviors
                var ocLock = msrAccess.ReadMsr(MsrFieldId.MsrOverClockingLock) != 0;
                bool turboIsEnabled = platformInfo.IsTurboCapable && platformInfo.TurboIsEnabled;
                // Ratios count as MSR-locked when the overclocking lock MSR is non-zero or when
                // the platform info reserved field reads zero.
                msrTurboRatioLock = ocLock || msrAccess.ReadMsr(MsrFieldId.PlatformInfoReserved) == 0;
                pcilock = false;

                // Maps core counts 1..NumPhysicalCpuCores to raw ratio-limit MSR values. The loop
                // below overwrites these entries in place with clamped values.
                var msrValues = MsrReadValues();

                var ppersDefMax = (uint)msrAccess.ReadMsr(MsrFieldId.TurboRatioPriceLevel);
                var ppersActMax = (uint)msrAccess.ReadMsr(MsrFieldId.MaxEfficiencyRatio);

                // mbxval holds the runtime turbo limit only when the mailbox overclocking lock
                // field is non-zero. Otherwise mbxvalid is false and mbxval is zero.
                bool mbxvalid = ReadMailboxValues(out uint mbxval);
                uint mbxFusedMaxTurbo = mailboxAccess.ReadMailboxValue(MailboxFieldId.FusedMaxTurbo);
                // This is a second, separate read, so ffmMsrVals keeps the raw MSR values after
                // msrValues has been overwritten with clamped ones.
                Dictionary<uint, ulong> ffmMsrVals = MsrReadValues(); // fused factory maximum values

                // Whole band registers. GetFusedMaxMailboxValue later pulls out the field for each
                // core count, using the low band for IDs below 42 and the high band otherwise.
                uint mbxLowBandFFMOcMax = mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.OcLowBand1C);
                uint mbxHighBandFFMOcMax = mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.OcHighBand5C);

                // 0xFF is the fallback when the PCI read fails, so the first clamp in the loop
                // leaves any MSR value up to 255 unchanged.
                byte maxEffPPERS = 0xFF;

                try
                {
                    // The low byte of the register gives the efficiency limit and bit 31 gives the
                    // PCI lock. Example: 0x80000028 gives maxEffPPERS 0x28 and pcilock true.
                    uint pciRatios = (uint)hardwareService.ReadPciData(PciAddress.PpersLimit);
                    maxEffPPERS = (byte)(pciRatios & 0xFF);
                    pcilock = (pciRatios >> 31) > 0;
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception caught while reading PCI for HSW-E turbo ratio support");
                    maxEffPPERS = 0xFF;
                }

                // The controls are only settable if the MSR lock and the PCI lock are not both set
                bool initialSettable = platformInfo.IsUnlockedPart && turboIsEnabled && !(msrTurboRatioLock && pcilock);

                // Same dictionary instance as msrValues, not a copy, so writes through either name
                // change both.
                Dictionary<uint, ulong> coreRatioLimitMsrValues = msrValues;

                uint controlId = 29;
                // Core counts run from 1 to the number of entries read, producing one control per
                // core count.
                for (uint i = 1; i <= coreRatioLimitMsrValues.Count; ++i)
                {
                    ulong coreRatioMsrValue = ppersDefMax;
                    if (coreRatioLimitMsrValues.TryGetValue(i, out coreRatioMsrValue))
                    {
                        // Clamps the raw ratio. Example: raw 45, maxEffPPERS 40, ppersDefMax 36.
                        // The first line gives 40, the second keeps 40 since it is not below 36,
                        // and a non-zero mbxval of 38 then stores 38.
                        coreRatioMsrValue = (coreRatioMsrValue < maxEffPPERS) ? coreRatioMsrValue : maxEffPPERS;
                        coreRatioMsrValue = (coreRatioMsrValue < ppersDefMax) ? maxEffPPERS : coreRatioMsrValue;

                        if (mbxvalid)
                        {
                            //Don't use a mailbox value of zero as the maximum - use the CoreRatioLimit/PpersDef max instead
                            if (mbxval != 0)
                            {
                                // When present, the mailbox runtime limit caps the stored value.
                                coreRatioLimitMsrValues[i] = Math.Min(coreRatioMsrValue, mbxval);
                            }
                            else
                            {
                                coreRatioLimitMsrValues[i] = coreRatioMsrValue;
                            }
                        }
                        else
                        {
                            coreRatioLimitMsrValues[i] = coreRatioMsrValue;
                        }
                    }

                    // Maps the core count to this device's control ID. WriteMsrValue and
                    // GetFusedMaxMailboxValue use the same IDs to pick MSR indexes and mailbox
                    // fields.
                    switch (i)
                    {
                        case 1:
                            controlId = 29;
                            break;
                        case 2:
                            controlId = 30;
                            break;
                        case 3:
                            controlId = 31;
                            break;
                        case 4:
                            controlId = 32;
                            break;
                        case 5:
                            controlId = 42;
                            break;
                        case 6:
                            controlId = 43;
                            break;
                        case 7:
                            controlId = 96;
                            break;
                        case 8:
                            controlId = 97;
                            break;
                    }

                    // The fused factory maximum is this core count's band field, capped by the
                    // fused max turbo mailbox value.
                    uint resolvedFusedFactoryMax = Math.Min(
                        controlId < 42
                        ? GetFusedMaxMailboxValue(controlId, mbxLowBandFFMOcMax)
                        : GetFusedMaxMailboxValue(controlId, mbxHighBandFFMOcMax),
                        mbxFusedMaxTurbo);
                    ulong activeValue = coreRatioMsrValue;
                    // Key i is always present, so activeValue becomes the clamped value stored
                    // above rather than its initial raw value.
                    coreRatioLimitMsrValues.TryGetValue(i, out activeValue);
                    ulong resolvedDefault = activeValue;
                    // When a bin count is configured, the default is the fused band ratio minus
                    // the overclocking bins read from the MSR. Otherwise the default equals the
                    // active value. Example: fused 44 and 4 bins give a default of 40.
                    if (platformInfo.NumAllowedOCTurboBins != -1)
                    {
                        int numOcBinsAllowed = (int)msrAccess.ReadMsr(MsrFieldId.OverClockingBins);
                        uint fusedRatio = GetFusedMaxMailboxValue(
                            controlId,
                            controlId < 42 ? mbxLowBandFFMOcMax : mbxHighBandFFMOcMax);
                        resolvedDefault = fusedRatio - (ulong)numOcBinsAllowed;
                    }

                    // Range before any lock applies: from the smaller of the two MSR ratios up to
                    // the fused factory maximum.
                    uint tmpMax = resolvedFusedFactoryMax;//no msr value for this one
                    uint tmpMin = Math.Min(ppersDefMax, ppersActMax);

                    // With only the MSR lock set, the raw MSR ratio for this core count further
                    // caps the maximum, and the minimum becomes the max efficiency ratio.
                    if (!pcilock && msrTurboRatioLock)
                    {
                        tmpMax = Math.Min(tmpMax, (uint)ffmMsrVals[i]);
                        tmpMin = ppersActMax;
                    }
                    else if (pcilock)
                    {
                        // With the PCI lock set, the minimum is the smaller of ppersDefMax and
                        // maxEffPPERS. Only when the MSR lock is clear is the maximum also capped
                        // by maxEffPPERS, and a zero maxEffPPERS does not cap it.
                        tmpMin = (ppersDefMax > maxEffPPERS) ? maxEffPPERS : ppersDefMax;
                        if (!msrTurboRatioLock)
                        {
                            tmpMax = (tmpMax < maxEffPPERS) || maxEffPPERS == 0 ? tmpMax : maxEffPPERS;
                        }
                    }

                    // The combined control takes the lowest default, active value and maximum
                    // across core counts, and the highest minimum, so its range fits inside every
                    // per-core control's range.
                    processorRatioDefault = Math.Min(processorRatioDefault, resolvedDefault);
                    processorRatioActive = Math.Min(processorRatioActive, activeValue);
                    processorRatioAtBoot = Math.Min(processorRatioAtBoot, activeValue);
                    processorRatioMaxValue = Math.Min(processorRatioMaxValue, tmpMax);
                    processorRatioMinValue = Math.Max(processorRatioMinValue, tmpMin);

                    // Becomes true once any pass is settable. initialSettable does not change
                    // inside the loop, so after the loop this matches it whenever the loop ran.
                    if (initialSettable)
                    {
                        processorRatioSettable = initialSettable;
                    }

                    tuningControls.Add(
                        new TuningControlData
                        {
                            ControlId = controlId,
                            Active = activeValue,
                            Default = resolvedDefault,
                            AtBoot = activeValue,
                            Settable = initialSettable,
                            SupportedValues =
                                GenerateSupportedValueList((ushort)(TurboDataWidthInBytes * 8), tmpMax, tmpMin)
                        });
                }

                // Must come after the loop, because it reads the combined fields the loop
                // computed.
                ProcessorCoreRatioIntialize();
            }

            Log.LogImportant("HSW-E-Based Turbo Ratio Limit Controls Initialized");
        }

        #endregion

        /// <summary>
        /// Adds the combined processor core ratio control from the minimum and maximum values
        /// gathered in Initialize. Its range is built the same 8-bit way as the per-core controls.
        /// </summary>
        public void ProcessorCoreRatioIntialize()
        {
            tuningControls.Add(new TuningControlData
            {
                ControlId = ProcessorCoreRatioControlId,
                Active = processorRatioActive,
                Default = processorRatioDefault,
                AtBoot = processorRatioAtBoot,
                Settable = processorRatioSettable,
                SupportedValues = GenerateSupportedValueList(
                    (ushort)(TurboDataWidthInBytes * 8), processorRatioMaxValue, processorRatioMinValue),
            });
        }

        /// <summary>
        ///   This method can be used to write a value.
        /// </summary>
        /// <param name="controlId"> being written. </param>
        /// <param name="value"> to write to the device </param>
        public WriteResult Write(uint controlId, decimal value)
        {
            // Rejects IDs that the helper does not class as turbo ratio controls, before any other
            // check.
            if (!ControlIdHelper.IsTurboRatioControl(controlId))
            {
                return WriteResult.ControlNotSupported;
            }

            if (supported)
            {
                // Get the control being written to
                var control = tuningControls.FirstOrDefault(v => v.ControlId == controlId);
                // Controls are created unsettable when the part is locked or turbo is off, and
                // writes to them are refused here.
                if (control == null || !control.Settable)
                {
                    Log.LogWarning(
                        "HswETurboRatioControls -> Write operation failed: control {0} does not exist, or is not settable",
                        ControlIdHelper.ControlIdToString(controlId));
                    return WriteResult.ControlNotSupported;
                }

                Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

                // The value must be one of the whole numbers generated for this control, so
                // fractional or out-of-range values fail here without touching hardware.
                if (!(control.SupportedValues.Contains(value)))
                {
                    Log.LogError(
                        "HswETurboRatioControls -> Write operation failure: Control {0} does not contain the requested value {1}",
                        ControlIdHelper.ControlIdToString(controlId), value);
                    return WriteResult.Error;
                }

                try
                {
                    // Only the single-core control also updates the PCI limit register.
                    if (controlId == 29)
                    {
                        try
                        {
                            var rOldVal = hardwareService.ReadPciData(PciAddress.PpersLimit);
                            // Read-modify-write of the low byte. Example: old 0x80000028 and value
                            // 44 give 0x8000002C, keeping bit 31.
                            var wNewVal = (rOldVal & ~(ulong)MchBarDataMask) | (byte)value;

                            uint writeResult = hardwareService.WritePciData(PciAddress.PpersLimit, wNewVal);

                            if (writeResult != 0)
                            {
                                Log.LogError("PCI hardware service write returned error code: {0}", writeResult);
                                return WriteResult.Error;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogError(e + "Exception caught attempting to write HSW-E turbo ratio value to PCI space");
                            return WriteResult.Error;
                        }
                    }

                    // If we are reducing the frequency, be safe and first write to the mailbox before MSR
                    // If we are increasing the frequency, be safe and first write to the MSR before mailbox
                    if (control.Active > value)
                    {
                        WriteMailboxValue(controlId, value);
                        WriteMsrValue(controlId, value);
                    }
                    else
                    {
                        WriteMsrValue(controlId, value);
                        WriteMailboxValue(controlId, value);
                    }

                    // Active is updated after both writes, so the next Write picks its write order
                    // from the last value written.
                    control.Active = value;

                    return WriteResult.Success;
                }
                catch (Exception e)
                {
                    Log.LogError(e + "HswTurboRatioControls -> Failed during Write Operation");
                    return WriteResult.Error;
                }
            }

            // Reached when the processor family is not HswE.
            return WriteResult.ControlNotSupported;
        }

        /// <summary>
        ///   Gets the tuning control by ID.
        /// </summary>
        /// <param name="controlID"> The control ID. </param>
        /// <returns> </returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // Returns zero for every ID; it does not consult tuningControls.
            return 0;
        }

        #region Private Implementation

        /// <summary>
        ///   Generates the supported value list for turbo control
        /// </summary>
        /// <param name="bitFieldWidth"> Width of the bit field being accessed. </param>
        /// <param name="maxValue"> The max value. </param>
        /// <param name="minValue"> The min value </param>
        /// <returns> </returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            var list = new List<decimal>();
            // For width 8 the maximum is 255, then lowered to maxValue. Example: min 12 and max 44
            // give the 33 values 12..44. A minimum above the maximum gives an empty list.
            double max = Math.Pow(2, bitFieldWidth) - 1.0f;
            max = (max < maxValue) ? max : maxValue;

            for (uint i = minValue; i <= max; ++i)
            {
                list.Add(i);
            }

            return list;
        }

        /// <summary>
        ///   Reads the mailbox values.
        /// </summary>
        /// <param name="mailboxValue"> The mailbox value. </param>
        /// <returns> </returns>
        private bool ReadMailboxValues(out uint mailboxValue)
        {
            mailboxValue = 0;
            var result = false;

            try
            {
                // Runtime limits are read only when the overclocking lock field is non-zero. An
                // exception is logged and leaves the result false, unless the lock read already
                // succeeded; in that case the result stays true and mailboxValue stays zero.
                result = mailboxAccess.ReadMailboxValue(MailboxFieldId.OverclockingLock) != 0;

                if (result)
                {
                    mailboxValue = mailboxAccess.ReadMailboxValue(MailboxFieldId.RuntimeTurboLimits);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Failed to read the Turbo Ratio Limit value from OC Mailbox");
            }

            return result;
        }

        /// <summary>
        ///   MSRs the read values.
        /// </summary>
        /// <returns> </returns>
        private Dictionary<uint, ulong> MsrReadValues()
        {
            var values = new Dictionary<uint, ulong>();
            var addr = MsrFieldId.Index33;

            // Keys are core counts starting at 1. Core count i reads MSR index i + 32, so 1 reads
            // Index33 and 8 reads Index40.
            for (uint i = 1; i <= platformInfo.NumPhysicalCpuCores; ++i)
            {
                var index = i + 32;
                switch (index)
                {
                    case 33:
                        addr = MsrFieldId.Index33;
                        break;
                    case 34:
                        addr = MsrFieldId.Index34;
                        break;
                    case 35:
                        addr = MsrFieldId.Index35;
                        break;
                    case 36:
                        addr = MsrFieldId.Index36;
                        break;
                    case 37:
                        addr = MsrFieldId.Index37;
                        break;
                    case 38:
                        addr = MsrFieldId.Index38;
                        break;
                    case 39:
                        addr = MsrFieldId.Index39;
                        break;
                    case 40:
                        addr = MsrFieldId.Index40;
                        break;
                }

                values.Add(i, msrAccess.ReadMsr(addr));
            }

            return values;
        }

        /// <summary>
        ///   Write to OC Mailbox
        /// </summary>
        /// <param name="controlId"> </param>
        /// <param name="value"> </param>
        private void WriteMailboxValue(uint controlId, decimal value)
        {
            // Only the single-core control has a mailbox counterpart, and it is written only while
            // the mailbox overclocking lock field is non-zero. Other IDs return without writing.
            if (controlId == 29)
            {
                var readMailboxValue = mailboxAccess.ReadMailboxValue(MailboxFieldId.OverclockingLock);
                if (readMailboxValue > 0)
                {
                    mailboxAccess.WriteMailboxValue(MailboxFieldId.RuntimeTurboLimits, (uint)value);
                }
            }
        }

        /// <summary>
        ///   Writes to the MSR
        /// </summary>
        /// <param name="controlId"> </param>
        /// <param name="value"> </param>
        private void WriteMsrValue(uint controlId, decimal value)
        {
            // Per-core MSR writes happen only when Initialize found no MSR turbo ratio lock. Each
            // such write is followed by setting the overclocking lock MSR to 1.
            if (!msrTurboRatioLock)
            {
                var address = MsrFieldId.Index33;

                // Control IDs map back to the same MSR indexes that Initialize read them from.
                switch (controlId)
                {
                    case 29:
                        address = MsrFieldId.Index33;
                        break;
                    case 30:
                        address = MsrFieldId.Index34;
                        break;
                    case 31:
                        address = MsrFieldId.Index35;
                        break;
                    case 32:
                        address = MsrFieldId.Index36;
                        break;
                    case 42:
                        address = MsrFieldId.Index37;
                        break;
                    case 43:
                        address = MsrFieldId.Index38;
                        break;
                    case 96:
                        address = MsrFieldId.Index39;
                        break;
                    case 97:
                        address = MsrFieldId.Index40;
                        break;
                }

                Log.LogImportant("Writing MSR for turbo ratio control {0} with value: {1}", controlId, value);

                msrAccess.WriteMsr(address, (ulong)value);
                msrAccess.WriteMsr(MsrFieldId.OverClockingLock, 1);
            }

            if (controlId == 29)
            {
                // The shift places the ratio in bits 8 to 15, matching the 0xFF00 part of the mask
                // passed to the multi-core write. This runs even when the MSR lock is set.
                var writeValue = ((ulong)value) << 8;
                msrAccess.WriteMultiCoreMsr(MsrFieldId.PpersOverride, ulong.MaxValue, 0x10000FF00, writeValue);
            }
        }

        /// <summary>
        ///   Gets the fused max mailbox value.
        /// </summary>
        /// <param name="controlId"> </param>
        /// <param name="mailboxData"> </param>
        /// <returns> </returns>
        private uint GetFusedMaxMailboxValue(uint controlId, uint mailboxData)
        {
            // 80 is returned unchanged for IDs outside the eight known controls.
            uint result = 80;
            var mailboxFieldInfo = new MailboxFieldInfo();

            switch (controlId)
            {
                case 29:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcLowBand1C);
                    break;
                case 30:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcLowBand2C);
                    break;
                case 31:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcLowBand3C);
                    break;
                case 32:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcLowBand4C);
                    break;
                case 42:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcHighBand5C);
                    break;
                case 43:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcHighBand6C);
                    break;
                case 96:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcHighBand7C);
                    break;
                case 97:
                    mailboxFieldInfo = mailboxAccess.GetFieldInfo(MailboxFieldId.OcHighBand8C);
                    break;
                default:
                    return result;
            }

            // Extracts the bit field at the given offset and length. Example: data 0x2C2D with
            // offset 8 and length 8 gives 0x2C, which is 44.
            var resultIntermediate = mailboxData >> (byte)mailboxFieldInfo.Offset;
            result = resultIntermediate & (uint)(Math.Pow(2, mailboxFieldInfo.Length) - 1);

            // Field lengths of 63 or more replace the mask computed above.
            if (mailboxFieldInfo.Length == 63)
            {
                result = resultIntermediate & 0x7FFFFFFF;
            }
            else if (mailboxFieldInfo.Length > 63)
            {
                result = resultIntermediate & uint.MaxValue;
            }

            return result;
        }

        #endregion
    }
}
