/*
 * Builds turbo ratio tuning controls for BroadwellE processors and applies writes to them.
 * Initialize, run through Unity's injection attribute, reads the turbo lock state, per-core ratio
 * limits from MSRs, ceilings from the OC mailbox and a limit byte plus lock bit from a PCI
 * register. From these it adds one control per physical core, up to ten fixed ids, and then a
 * combined control whose range is the overlap of the per-core ranges. Write finds a control in
 * that list and checks that it is settable and that the value is in its supported list. It then
 * writes PCI (control 29 only), the mapped MSR and a multi-core MSR, and updates Active last. The
 * lock flags and supported flag that Write depends on are set only by Initialize, so Write returns
 * Unsupported until Initialize has run on a supported part.
 */
namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Turbo ratio limit controls for BDW-E processors, backed by MSR, OC mailbox and PCI accesses
    /// </summary>
    public class BdwETurboRatioControls : IHardwareAccessDevice
    {
        private const uint TurboDataWidthInBytes = 1;
        private const uint RegDataWidthInBytes = 4;
        /// <summary>
        /// Keeps the low byte of the PCI dword, which Initialize uses as the BIOS ratio limit.
        /// </summary>
        private const uint MchBarDataMask = 0xFF;
        private const uint RuntimeTurboMask = 0xFF;
        /// <summary>
        /// Fallback limit when the PCI read fails; as the largest byte value, the Math-style
        /// minimum at the first clamp then keeps the MSR value.
        /// </summary>
        private const byte RuntimeTurboInactive = 0xFF;
        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IOcMailboxAccess mailboxAccess;
        /// <summary>
        /// Unlike the other three dependencies, this one is not asserted non-null; any exception
        /// from using it is caught in Initialize and Write.
        /// </summary>
        private readonly IPciHardwareService hardwareService;
        /// <summary>
        /// False until Initialize runs and stays false for any family other than BroadwellE, in
        /// which case Write returns Unsupported for turbo ratio ids.
        /// </summary>
        private bool supported;
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// True when the global turbo lock MSR is nonzero or the unlock MSR reads zero; then Write
        /// rejects every control except 29 and WriteMsrValue skips its MSR write.
        /// </summary>
        private bool msrTurboRatioLock;
        /// <summary>
        /// Bit 31 of the PCI overclocking dword; stays false when that read throws.
        /// </summary>
        private bool pcilock;
        /// <summary>
        /// These three start at uint.MaxValue so the first Math.Min in the per-core loop replaces
        /// them; if no per-core control is built, the combined control keeps this starting value.
        /// </summary>
        private decimal processorRatioActive = uint.MaxValue;
        private decimal processorRatioDefault = uint.MaxValue;
        private decimal processorRatioAtBoot = uint.MaxValue;
        /// <summary>
        /// Set to true once any per-core control is settable and never reset to false.
        /// </summary>
        private bool processorRatioSettable;
        /// <summary>
        /// Shrinks with Math.Min per core, while the minimum below starts at 0 and grows with
        /// Math.Max, so together they give the overlap of all per-core ranges.
        /// </summary>
        private uint processorRatioMaxValue = uint.MaxValue;
        private uint processorRatioMinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="BdwETurboRatioControls" /> class.
        /// </summary>
        /// <param name="msrAccess">MSR Driver Access IOC</param>
        /// <param name="mailboxAccess">OC Mailbox Access IOC</param>
        /// <param name="platformInfo">Platform Information IOC</param>
        /// <param name="pciHardwareSvc">PCI Hardware Service IOC</param>
        public BdwETurboRatioControls(
            IMsrAccess msrAccess,
            IOcMailboxAccess mailboxAccess,
            IPlatformInformation platformInfo,
            IPciHardwareService pciHardwareSvc)
        {
            // Only three of the four dependencies are checked here; the PCI service is not.
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mailboxAccess = mailboxAccess;
            this.hardwareService = pciHardwareSvc;
        }

        /// <inheritdoc />
        public bool SuppliesDefaultValue
        {
            get
            {
                return false;
            }
        }

        /// <inheritdoc />
        public bool IsRealTimeDevice
        {
            get
            {
                return true;
            }
        }

        /// <inheritdoc />
        public bool PromiscuousListener
        {
            get
            {
                return false;
            }
        }

        /// <inheritdoc />
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // Returns the live list, so controls added by Initialize and Active values changed
                // by Write show through it.
                return this.tuningControls;
            }
        }

        /// <inheritdoc />

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
             Justification = "Turbo ratio controls need to be done differently than this")]
        [InjectionMethod]
        public void Initialize()
        {
            // For any other family, no controls are added and only the final log line runs.
            this.supported = this.platformInfo.ProcessorFamily == ProcessorFamily.BroadwellE;

            if (this.supported)
            {
                // In order to support Turbo Ratio Limit Ratio Control, the platform has to be Turbo capable as well.
                if (!this.platformInfo.TurboIsEnabled)
                {
                    // Returning here leaves supported true but the list empty, so Write finds no
                    // control and returns Unsupported, and the final initialized message is not
                    // logged.
                    Log.LogInformation("Turbo-less CPU detected. No Turbo Ratio Limit Controls will be generated.");
                    return;
                }
                else
                {
                    Log.LogImportant("Initializing BDW-E -Based Turbo Ratio Limit Controls");
                }

                // Read more static/common data for the controls
                var globalTurboLock = this.msrAccess.ReadMsr(MsrFieldId.TurboLockEnableMsr) != 0;
                // The earlier return on TurboIsEnabled being false means this reduces to
                // IsTurboCapable at this point.
                var turboIsEnabled = this.platformInfo.IsTurboCapable
                                     && this.platformInfo.TurboIsEnabled;
                // Either source of MSR lock is enough to treat all turbo ratio MSRs as locked.
                this.msrTurboRatioLock = globalTurboLock || this.msrAccess.ReadMsr(MsrFieldId.TurboRatioUnlockMsr) == 0;
                // Cleared before the PCI read so a failed read leaves the PCI side unlocked.
                this.pcilock = false;

                // Read more Values from MSRs
                var msrSafeValues = this.MsrReadValues();
                var mailboxCeiling = uint.MaxValue;

                // MSRs contain Silicon limits.   These are the KEY limits.  They are fused in.
                uint maxRatioAllowed = (uint)this.msrAccess.ReadMsr(MsrFieldId.MaxAllowedRatio);

                // The one place you can find the real core ratio
                var resultingCoreRatio = (uint)this.msrAccess.ReadMsr(MsrFieldId.PlatResultingRatioMsr);

                // Returns whether the TurboBins mailbox field is nonzero and false if that read
                // throws.
                var ringRatioLimitEnabled = this.ReadMailboxValues(out mailboxCeiling);
                var peciMkMultiPackages = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.PriorityRingTraffic);
                var mkIndividualPackageRatio = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboBins);
                // A second, separate read of the same MSRs; unlike msrSafeValues it is not clamped
                // in the loop, so the MSR-locked branch can cap against the raw MSR limit.
                var msrRatioLimits = this.MsrReadValues();
                // Whole mailbox words from which GetFusedMaxMailboxValue extracts fields: group 1
                // for control ids below 42, group 5 for ids 42 to 106 and ring group 3 for 107 and
                // above.
                var turboRatioGroup1Data = this.mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.TurboRatioGroup1);
                var turboRatioGroup5Data = this.mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.TurboRatioGroup5);
                var ringGroup3Data =
                    this.mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.RingGroup3);
                byte limitMacRatioBios = RuntimeTurboInactive;
                uint pciDevs1006DWord = 0;

                try
                {
                    // Low byte is the BIOS ratio limit and bit 31 the PCI lock; for example a
                    // dword of 0x8000002A gives a limit of 42 and sets pcilock.
                    pciDevs1006DWord = (uint)this.hardwareService.ReadPciData(PciAddress.Overclocking0A3);
                    limitMacRatioBios = (byte)(pciDevs1006DWord & MchBarDataMask);
                    this.pcilock = (pciDevs1006DWord >> 31) != 0;
                }
                catch (Exception pciException)
                {
                    // The limit is reset to the inactive value so the failure does not cap
                    // per-core ratios; pcilock stays false.
                    Log.LogError(pciException + "Exception caught while reading PCI for BDW-E turbo ratio support");
                    limitMacRatioBios = RuntimeTurboInactive;
                }

                // Settable needs an unlocked part with turbo, and at least one of the MSR and PCI
                // paths unlocked; the same value applies to every per-core control.
                var isSettable =
                    this.platformInfo.IsUnlockedPart
                    && turboIsEnabled != false && (!this.msrTurboRatioLock || !this.pcilock);

                // Aliases the same dictionary, so the clamped values written in the loop replace
                // the values in msrSafeValues.
                var msrDataDictionary = msrSafeValues;

                // set a default value
                uint controlId = 29;

                // For each core, write out a control
                for (uint index = 1; index <= msrDataDictionary.Count; index++)
                {
                    // Get the control maximum value for this core
                    if (msrDataDictionary.TryGetValue(
                        index,
                        out ulong maxAllowedRuntimeRatioBios))
                    {
                        // Clamps the core's MSR ratio to the BIOS PCI limit, for example MSR 45
                        // and limit 40 give 40.
                        maxAllowedRuntimeRatioBios =
                            maxAllowedRuntimeRatioBios < limitMacRatioBios ? maxAllowedRuntimeRatioBios : limitMacRatioBios;

                        // This is to suppress anything outside the actual high end
                        maxAllowedRuntimeRatioBios = maxAllowedRuntimeRatioBios < maxRatioAllowed
                                                  ? limitMacRatioBios
                                                  : maxAllowedRuntimeRatioBios;

                        // The clamped value is written back to the dictionary so the active value
                        // read below uses it.
                        if (ringRatioLimitEnabled)
                        {
                            if (mailboxCeiling != 0)
                            {
                                // Math.Min here uses ulong, so the uint ceiling is widened before
                                // comparing.
                                msrDataDictionary[index] = Math.Min(
                                    maxAllowedRuntimeRatioBios,
                                    mailboxCeiling);
                            }
                            else
                            {
                                msrDataDictionary[index] = maxAllowedRuntimeRatioBios;
                            }
                        }
                        else
                        {
                            msrDataDictionary[index] = maxAllowedRuntimeRatioBios;
                        }
                    }

                    // Compute all of our data that we need up front
                    switch (index)
                    {
                        // Maps core index 1 to 10 to the fixed control ids that WriteMsrValue,
                        // GetFusedMaxMailboxValue and GetDefaultMailboxValue also switch on.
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
                        case 9:
                            controlId = 107;
                            break;
                        case 10:
                            controlId = 108;
                            break;
                    }

                    // TryGetValue assigns its out variable even on a miss, so this initializer is
                    // replaced by the stored clamped value, or by 0 if the key is missing.
                    var activeValue = maxAllowedRuntimeRatioBios;
                    msrDataDictionary.TryGetValue(
                        index,
                        out activeValue);

                    // Re-read for each core and used both as a subtraction offset and as a
                    // selector in the maximum below.
                    var archSpecificFusedRatioLimit = (int)this.msrAccess.ReadMsr(MsrFieldId.FusedRatioOffsetMsr);

                    var fusedMax = activeValue;

                    // When NumAllowedOCTurboBins is -1, Default equals the active value; otherwise
                    // it is this control's mailbox field minus the fused offset, for example field
                    // 44 and offset 2 give 42.
                    if (this.platformInfo.NumAllowedOCTurboBins != -1)
                    {
                        // The whole word is chosen by id range, while the field offset and length
                        // come from the control's own field inside GetFusedMaxMailboxValue.
                        var localRatioLimit = this.GetFusedMaxMailboxValue(
                            controlId,
                            controlId < 42
                                ? turboRatioGroup1Data
                                : controlId < 107 ? turboRatioGroup5Data : ringGroup3Data);

                        fusedMax = localRatioLimit - (ulong)archSpecificFusedRatioLimit;
                    }

                    // With a nonzero TurboBins value, an offset of 7 uses the PriorityRingTraffic
                    // mailbox value, and any other offset adds the offset to the control's default
                    // mailbox value, for example 40 plus 3 gives 43; with TurboBins zero the
                    // default value is used alone.
                    var maxSupported = (uint)(
                        (mkIndividualPackageRatio > 0)
                            ? ((archSpecificFusedRatioLimit == 7)
                                ? peciMkMultiPackages
                                : this.GetDefaultMailboxValue(controlId) + archSpecificFusedRatioLimit)
                            : this.GetDefaultMailboxValue(controlId));

                    // The lowest selectable ratio is the smaller of the fused maximum allowed
                    // ratio and the resulting core ratio.
                    var minSupported = Math.Min(
                        maxRatioAllowed,
                        resultingCoreRatio);

                    // MSR will be locked as a group but PCI can override if not locked

                    if (!this.pcilock && this.msrTurboRatioLock)
                    {
                        // With MSRs locked but PCI open, the range is capped by the raw MSR limit
                        // and the minimum is fixed to the resulting core ratio.
                        maxSupported = Math.Min(maxSupported, (uint)msrRatioLimits[index]);
                        minSupported = resultingCoreRatio;
                    }

                    // PCI Locked
                    else if (this.pcilock)
                    {
                        // With PCI locked, the minimum becomes the smaller of the BIOS limit and
                        // the fused maximum allowed ratio.
                        if (limitMacRatioBios < maxRatioAllowed)
                        {
                            minSupported = limitMacRatioBios;
                        }
                        else
                        {
                            minSupported = maxRatioAllowed;
                        }

                        if (!this.msrTurboRatioLock)
                        {
                            // If MSRs are still open, the maximum is lowered to the BIOS limit
                            // unless that limit is 0, which leaves the maximum unchanged.
                            maxSupported = maxSupported < limitMacRatioBios
                                     || limitMacRatioBios == 0
                                     ? maxSupported : limitMacRatioBios;
                        }
                    }

                    // Folds this core into the combined control: lowest default, active and
                    // maximum, highest minimum, so core ranges 30 to 45 and 32 to 43 combine to 32
                    // to 43.
                    this.processorRatioDefault = Math.Min(this.processorRatioDefault, (decimal)fusedMax);
                    this.processorRatioActive = Math.Min(this.processorRatioActive, (decimal)activeValue);
                    this.processorRatioAtBoot = Math.Min(this.processorRatioAtBoot, (decimal)activeValue);
                    this.processorRatioMaxValue = Math.Min(this.processorRatioMaxValue, maxSupported);
                    this.processorRatioMinValue = Math.Max(this.processorRatioMinValue, minSupported);

                    // Only raises the shared flag, so once a core is settable the combined control
                    // is settable too.
                    if (isSettable)
                    {
                        this.processorRatioSettable = isSettable;
                    }

                    // Supported values use an 8-bit width, so no control offers a ratio above 255.
                    this.tuningControls.Add(
                        new TuningControlData
                        {
                            ControlId = controlId,
                            Active = (decimal)activeValue,
                            Default = (decimal)fusedMax,
                            AtBoot = (decimal)activeValue,
                            Settable = isSettable,
                            SupportedValues =
                                GenerateSupportedValueList(8, maxSupported, minSupported)
                        });
                }

                // Must run after the loop because the combined control is built from the
                // aggregates the loop leaves behind.
                this.ProcessorCoreRatioIntialize();
            }

            // Also logged for unsupported families, where nothing was initialized.
            Log.LogImportant("BDW-E -Based Turbo Ratio Limit Controls Initialized");
        }

        /// <summary>
        /// Initializes Processor Core Ratio Control
        /// </summary>
        public void ProcessorCoreRatioIntialize()
        {
            // Add the new jRemapped "global ratio" for use by "Legacy Tools"
            this.tuningControls.Add(
                new TuningControlData
                {
                    ControlId = 0xD0000005,
                    Active = this.processorRatioActive,
                    Default = this.processorRatioDefault,
                    AtBoot = this.processorRatioAtBoot,
                    Settable = this.processorRatioSettable,
                    SupportedValues = GenerateSupportedValueList(
                        8,
                        this.processorRatioMaxValue,
                        this.processorRatioMinValue)
                });
        }

        /// <summary>
        /// Write a control with the given value
        /// </summary>
        /// <param name="controlId">control id to be written</param>
        /// <param name="value">value to be written</param>
        /// <returns>
        /// Success if write is successful
        /// Unsupported if control id isn't supported by this write method
        /// Failure with a reason otherwise
        /// </returns>
        /// <remarks>
        /// This Turbo Ratio Limit Control will use PCI, Mailbox and MSR write methods for its write operation.
        /// </remarks>
        public WriteResult Write(uint controlId, decimal value)
        {
            // Ignore values outside of our domain
            if (!ControlIdHelper.IsTurboRatioControl(controlId))
            {
                // Ids outside the turbo ratio domain are rejected before the supported flag is
                // checked.
                return WriteResult.Unsupported;
            }

            if (this.supported)
            {
                // Takes the first control with this id; a missing control and an unsettable one
                // both give Unsupported.
                if (!(this.tuningControls.FirstOrDefault(v => v.ControlId == controlId) is TuningControlData control)
                    || !control.Settable)
                {
                    Log.LogWarning(
                        "BdwXTurboRatioControls -> " + "Write operation failed: control {0} does not exist, or is not settable",
                        ControlIdHelper.ControlIdToString(controlId));
                    return WriteResult.Unsupported;
                }

                Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

                // Only exact members pass, so a fractional value such as 35.5, or one outside the
                // control's range, returns Failure before any hardware write.
                if (!control.SupportedValues.Contains(value))
                {
                    Log.LogError(
                        "BdwXTurboRatioControls -> " +
                        "Write operation failure: Control {0} does not contain the requested value {1}",
                        ControlIdHelper.ControlIdToString(controlId),
                        value);

                    return WriteResult.Failure;
                }

                try
                {
                    // The first turbo ratio control is also written to the overclocking PCI register
                    if (controlId == 29)
                    {
                        // The inner try returns Failure on a PCI problem before any MSR is
                        // touched.
                        try
                        {
                            // For example, a register of 0x8000002A and a value of 40 become
                            // 0x80000028, so the lock bit and upper bits are kept.
                            var pciDevs1006 = this.hardwareService.ReadPciData(PciAddress.Overclocking0A3);

                            // Replace only the low byte and keep the rest of the register
                            var pciDevs1006Modified = (pciDevs1006 & 0xFFFFFFFFFFFFFF00) | (byte)value;

                            var pciSuccess = this.hardwareService.WritePciData(
                                PciAddress.Overclocking0A3,
                                pciDevs1006Modified);

                            // A nonzero return from the PCI write is treated as an error code.
                            if (pciSuccess != 0)
                            {
                                Log.LogError("PCI hardware service write returned error code: {0}", pciSuccess);
                                return WriteResult.Failure;
                            }
                        }
                        catch (Exception pciException)
                        {
                            Log.LogError(
                                pciException + "Exception caught attempting to write HSW-E turbo ratio value to PCI space");

                            return WriteResult.Failure;
                        }
                    }

                    // Under MSR lock only control 29 gets past here, after its PCI write; for that
                    // control WriteMsrValue then writes no MSR.
                    if (this.msrTurboRatioLock && controlId != 29)
                    {
                        return WriteResult.Failure;
                    }

                    if (control.Active > value)
                    {
                        this.WriteMsrValue(controlId, value);
                    }
                    else
                    {
                        this.WriteMsrValue(controlId, value);
                    }

                    // Propagate the new limits to all cores
                    if (this.platformInfo.HwpEnabled)
                    {
                        // With HWP enabled, two OC performance limit MSRs are written on every
                        // core using the arguments shown.
                        this.msrAccess.WriteMultiCoreMsr(
                            MsrFieldId.OcPerformanceLimitRegister,
                            ulong.MaxValue,
                            0x10000FF00,
                            0xFF00);
                        this.msrAccess.WriteMultiCoreMsr(
                            MsrFieldId.OcPerformanceLimitRegisterMemoryRatioLimit,
                            ulong.MaxValue,
                            0x100FF0000,
                            0xFF0000);
                    }
                    else
                    {
                        // Without HWP, the ErrantBitMsr value (the MSR mapped to control 29),
                        // shifted left by 8, is written to ConfigTdpNominal on every core.
                        var msrData1Ah = this.msrAccess.ReadMsr(MsrFieldId.ErrantBitMsr) << 8;
                        this.msrAccess.WriteMultiCoreMsr(
                            MsrFieldId.ConfigTdpNominal,
                            ulong.MaxValue,
                            0x10000FF00,
                            msrData1Ah);
                    }

                    // Update the tuning control
                    control.Active = value;
                    // Active changes only on this control after every hardware write succeeded;
                    // the combined control is not updated by a per-core write.
                    return WriteResult.Success;
                }
                catch (Exception exception)
                {
                    // Active is left unchanged here, although PCI or MSR writes made before the
                    // exception remain in effect.
                    Log.LogError(exception + "BdwXTurboRatioControls -> Failed during Write Operation");

                    return WriteResult.Failure;
                }
            }

            return WriteResult.Unsupported;
        }

        /// <inheritdoc />
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0x0;
        }

        /// <summary>
        /// Returns every integer from minValue up to the smaller of maxValue and 2^width - 1, so
        /// width 8, min 32 and max 300 give 32 to 255. The cap also stops a uint.MaxValue maximum
        /// from making the loop run near forever, and a minimum above the cap gives an empty list,
        /// which makes every Write to that control fail.
        /// </summary>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");
            var supportedValues = new List<decimal>();
            var maxVal = (Math.Pow(2, bitFieldWidth) - 1) < maxValue
                   ? (Math.Pow(2, bitFieldWidth) - 1)
                   : maxValue;

            // maxVal is a double, so turboValue is widened for the comparison and the loop ends
            // after adding maxVal itself.
            for (var turboValue = minValue; turboValue <= maxVal; turboValue++)
            {
                supportedValues.Add(turboValue);
            }

            return supportedValues;
        }

        /// <summary>
        /// Swallows and logs any mailbox exception so Initialize continues with the limit treated
        /// as disabled; the out value is set to 0 on every path.
        /// </summary>
        private bool ReadMailboxValues(out uint mailboxValue)
        {
            mailboxValue = 0;
            var limitEnabled = false;

            try
            {
                limitEnabled = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboBins) != 0;
            }
            catch (Exception exception)
            {
                Log.LogError(exception + "Failed to read the Turbo Ratio Limit value from OC Mailbox");
            }

            return limitEnabled;
        }

        /// <summary>
        /// Reads one MSR per physical core into a dictionary keyed from 1, using the same order of
        /// MSRs as WriteMsrValue's control-id table, so index n here matches the control written
        /// for core n. With zero cores the dictionary is empty and Initialize adds only the
        /// combined control with its starting values.
        /// </summary>
        private Dictionary<uint, ulong> MsrReadValues()
        {
            var msrDataDictionary = new Dictionary<uint, ulong>();
            var turboReg = MsrFieldId.ErrantBitMsr;

            // Each core index is read from the MSR picked below, once per call, so calling this
            // twice reads the hardware twice.
            for (uint core = 1; core <= this.platformInfo.NumPhysicalCpuCores; core++)
            {
                switch (core)
                {
                    case 1:
                        turboReg = MsrFieldId.ErrantBitMsr;
                        break;
                    case 2:
                        turboReg = MsrFieldId.PkgCoolingAirReduction;
                        break;
                    case 3:
                        turboReg = MsrFieldId.PkgHiIoTdpRdc;
                        break;
                    case 4:
                        turboReg = MsrFieldId.PkgMediumIotdpReduction;
                        break;
                    case 5:
                        turboReg = MsrFieldId.PwrStrapMsr;
                        break;
                    case 6:
                        turboReg = MsrFieldId.ConfigTdpActivate;
                        break;
                    case 7:
                        turboReg = MsrFieldId.AppConfigDataRegMsr;
                        break;
                    case 8:
                        turboReg = MsrFieldId.ConfigTdpControl;
                        break;
                    case 9:
                        turboReg = MsrFieldId.PkgPowerInfoMsr;
                        break;
                    case 10:
                        turboReg = MsrFieldId.PpinCtlMsr;
                        break;
                }

                // wholesale msr reads;
                msrDataDictionary.Add(core, this.msrAccess.ReadMsr(turboReg));
            }

            return msrDataDictionary;
        }

        /// <summary>
        /// Does nothing while the MSR lock is set; otherwise writes the value to the MSR mapped to
        /// the control id, and an unmapped id falls back to ErrantBitMsr.
        /// </summary>
        private void WriteMsrValue(uint controlId, decimal value)
        {
            if (!this.msrTurboRatioLock)
            {
                var turboMsr = MsrFieldId.ErrantBitMsr;
                switch (controlId)
                {
                    case 29:
                        turboMsr = MsrFieldId.ErrantBitMsr;
                        break;
                    case 30:
                        turboMsr = MsrFieldId.PkgCoolingAirReduction;
                        break;
                    case 31:
                        turboMsr = MsrFieldId.PkgHiIoTdpRdc;
                        break;
                    case 32:
                        turboMsr = MsrFieldId.PkgMediumIotdpReduction;
                        break;
                    case 42:
                        turboMsr = MsrFieldId.PwrStrapMsr;
                        break;
                    case 43:
                        turboMsr = MsrFieldId.ConfigTdpActivate;
                        break;
                    case 96:
                        turboMsr = MsrFieldId.AppConfigDataRegMsr;
                        break;
                    case 97:
                        turboMsr = MsrFieldId.ConfigTdpControl;
                        break;
                    case 107:
                        turboMsr = MsrFieldId.PkgPowerInfoMsr;
                        break;
                    case 108:
                        turboMsr = MsrFieldId.PpinCtlMsr;
                        break;
                    default:
                        break;
                }

                Log.LogInformation("Writing MSR for turbo ratio control {0} with value: {1}", controlId, value);
                // The decimal is cast to ulong, which drops any fraction; Write has already
                // limited values to whole numbers from the supported list.
                this.msrAccess.WriteMsr(turboMsr, (ulong)value);
                // Follows every ratio MSR write made by this method.
                this.msrAccess.WriteMsr(MsrFieldId.MsrForced50Writes, 0x1);
            }
        }

        /// <summary>
        /// Shifts the given mailbox word right by the control's field offset and masks it to the
        /// field length; for example offset 8, length 8 and word 0x00002C00 give 44. Unknown
        /// control ids return 80 without reading field info.
        /// </summary>
        private uint GetFusedMaxMailboxValue(uint controlId, uint mailboxData)
        {
            const uint DefaultResult = 80;
            var offsetAndLength = new MailboxFieldInfo();
            uint isolatedField;

            switch (controlId)
            {
                case 29:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup1);
                    break;
                case 30:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup2);
                    break;
                case 31:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup3);
                    break;
                case 32:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup4);
                    break;
                case 42:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup5);
                    break;
                case 43:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.TurboRatioGroup6);
                    break;
                case 96:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.RingGroup1);
                    break;
                case 97:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.RingGroup2);
                    break;
                case 107:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.RingGroup3);
                    break;
                case 108:
                    offsetAndLength = this.mailboxAccess.GetFieldInfo(MailboxFieldId.RingGroup4);
                    break;
                default:
                    return DefaultResult;
            }

            // The offset is narrowed to a byte before shifting; C# uses only the low five bits of
            // a uint shift count.
            isolatedField = mailboxData >> (byte)offsetAndLength.Offset;

            // Isolate the field
            var p = offsetAndLength.Length;
            // The mask is built as a double and cast to uint below.
            var mask = Math.Pow(2, p) - 1;

            var result = isolatedField & (uint)mask;

            // This is to handle the one case where we need to use an alternative mask
            if (offsetAndLength.Length == 63)
            {
                // 31 bits
                result = isolatedField & 0x7FFFFFFF;
            }
            else if (offsetAndLength.Length > 63)
            {
                result = isolatedField & uint.MaxValue;
            }

            return result;
        }

        /// <summary>
        /// Returns the control's mailbox field as read directly from the mailbox, performing a
        /// fresh read on each call; unknown control ids return 80 without a read.
        /// </summary>
        private uint GetDefaultMailboxValue(uint controlId)
        {
            const uint DefaultResult = 80;

            switch (controlId)
            {
                case 29:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup1);
                case 30:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup2);
                case 31:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup3);
                case 32:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup4);
                case 42:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup5);
                case 43:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.TurboRatioGroup6);
                case 96:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.RingGroup1);
                case 97:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.RingGroup2);
                case 107:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.RingGroup3);
                case 108:
                    return this.mailboxAccess.ReadMailboxValue(MailboxFieldId.RingGroup4);
                default:
                    break;
            }

            return DefaultResult;
        }
    }
}
