/*
 * Turns processor overclocking mailbox fields into tuning controls that can be read and written by
 * control id. Initialize registers control ids against mailbox field ids in mailboxMap, based on
 * what the platform reports it supports. It then inverts that map into reverseMailboxMap and reads
 * each field to build a MailboxTuningControl with its display-to-raw value mapping. Writes run as
 * a transaction: one special control id clears writeValueCache, ordinary Write calls turn display
 * values into raw field values held in that cache, and a commit id sends the cache to hardware and
 * merges the per-control results. GetActiveValuesMap re-reads hardware through the same population
 * pass, filling activeValues instead of tuningControls. After every population pass, the unlimited
 * IccMax flags can override the values just read.
 */
#define CODE_ANALYSIS

namespace BravaRex.HardwareAccess
{
    using IntelOverclockingSDK.Common;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using BravaRex.HardwareServices.Contracts;
    using Microsoft.Practices.Unity;
    using PlatformDetection;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Initialize must run before any other member is useful, because tuningControls starts empty
    /// and both CacheWriteValue and GetDisplayValue look controls up only there.
    /// </summary>
    public class OcMailboxTuning : IHardwareAccessDevice
    {
        private IOcMailboxAccess mailboxAccess;
        private IPlatformInformation platformInfo;
        /// <summary>
        /// Holds only the controls whose first mailbox field was read and mapped during Initialize,
        /// so a control that failed to initialize can never be written or given a display value.
        /// </summary>
        private List<MailboxTuningControl> tuningControls = new List<MailboxTuningControl>();
        /// <summary>
        /// Maps a control id to the mailbox field ids it drives; InitializeControl reads only the
        /// first field, while CacheWriteValue caches the same raw value into every field. Because
        /// each entry goes in through Add, each control id may be registered only once, or
        /// Initialize throws.
        /// </summary>
        private Dictionary<uint, IEnumerable<uint>> mailboxMap = new Dictionary<uint, IEnumerable<uint>>();
        /// <summary>
        /// Maps a mailbox field id back to its control id, so completion codes, which are keyed by
        /// field, can be reported per control. Write adds an extra entry here for field 309 when
        /// control 10007 needs it.
        /// </summary>
        private Dictionary<uint, uint> reverseMailboxMap = new Dictionary<uint, uint>();
        /// <summary>
        /// Holds the raw values waiting for commit, keyed by field id. It is cleared when a write
        /// starts and again in CommitWriteCache's finally block, so values never carry over between
        /// transactions.
        /// </summary>
        private Dictionary<uint, uint> writeValueCache = new Dictionary<uint, uint>();
        private OcMailboxValueConversion valueConverter;
        /// <summary>
        /// Control ids forced to read-only no matter whether the part is locked; InitializeControl
        /// checks this list when it sets ReadOnly.
        /// </summary>
        private List<uint> readonlyControls = new List<uint>();
        private IPlatformDetect platformDetect;
        /// <summary>
        /// Filled only by the non-init population pass and handed to callers as the same instance,
        /// so each call to GetActiveValuesMap clears what an earlier caller holds.
        /// </summary>
        private Dictionary<uint, decimal> activeValues = new Dictionary<uint, decimal>();

        /// <summary>
        /// Each dependency is asserted non-null before it is stored, since every other method
        /// dereferences these fields without checking.
        /// </summary>
        public OcMailboxTuning(IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, OcMailboxValueConversion valueConverter, IPlatformDetect platformDetect)
        {
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(valueConverter != null, "valueConverter must not be null");
            Contract.Assert(platformDetect != null, "platformDetect must not be null");
            this.mailboxAccess = mailboxAccess;
            this.platformInfo = platformInfo;
            this.valueConverter = valueConverter;
            this.platformDetect = platformDetect;
        }

        /// <summary>
        /// Links a tuning control id to the mailbox field that holds its numeric current limit and
        /// to the field that holds its unlimited flag.
        /// </summary>
        public struct IccControlSet
        {
            public uint ControlId;
            public uint MailboxId;
            public uint UnlimitedMailboxId;
            public IccControlSet(uint controlId, uint mailboxId, uint unlimitedMailboxId)
            {
                ControlId = controlId;
                MailboxId = mailboxId;
                UnlimitedMailboxId = unlimitedMailboxId;
            }
        }

        /// <summary>
        /// Shared by CheckForUnlimitedIccMax and WriteUnlimitedIccMax. MailboxId is the field those
        /// methods look for in the write cache and use to find the VR address, and
        /// UnlimitedMailboxId is the flag field read and written at that address.
        /// </summary>
        private static List<IccControlSet> _IccMaxControls = new List<IccControlSet>
        {
            new IccControlSet(103u,                                  Constants.IccMaxController.SA_IccMax,      Constants.IccMaxController.SA_IccMaxGT),
            new IccControlSet(TuningIds.ProcessorGraphicsMaxCurrent, MailboxFieldId.GraphicsMaxCurrent,         Constants.IccMaxController.Gfx_IccMaxGT),
            new IccControlSet(105u,                                  Constants.IccMaxController.PlatformIccMax, Constants.IccMaxController.PlatformIccMaxGT),
            new IccControlSet(TuningIds.ProcessorCoreMaxCurrent,     MailboxFieldId.ProcessorCoreMaxCurrent,    Constants.IccMaxController.CPU_IccMaxGT),
            new IccControlSet(TuningIds.RingMaxCurrent,              MailboxFieldId.RingMaxCurrent,             Constants.IccMaxController.Ring_IccMaxGT)
        };

        public static List<IccControlSet> IccMaxControls
        {
            get { return _IccMaxControls; }
        }

        /// <summary>
        /// The projection runs again on each enumeration, so it always reflects the current list.
        /// </summary>
        public static IEnumerable<uint> IccMaxMailboxIds
        {
            get { return IccMaxControls.Select(x => x.MailboxId); }
        }

        //Controls that are disabled on locked systems
        private static IEnumerable<uint> controlsDisabledOnLockedSystems = new List<uint>
        {
            TuningIds.AvxRatioOffsetAbove256,
            TuningIds.AvxScaleFactorAbove256,
            TuningIds.AvxRatioOffsetAbove512,
            TuningIds.AvxScaleFactorAbove512,
            191u,
            85u,
            10001u,
            TuningIds.ProcessorCoreMaxCurrent,
            TuningIds.ThermalVelocityBoost
        }
        .Concat(ControlIdHelper.CacheVFPointVoltageOffset)
        .Concat(ControlIdHelper.CoreVFPointRatio)
        .Concat(ControlIdHelper.CoreVFPointVoltageOffset);

        public bool SuppliesDefaultValue => false;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        /// <summary>
        /// Builds a fresh TuningControlData per control on each enumeration, so it picks up
        /// ActiveValue changes made later by CacheWriteValue or CheckForUnlimitedIccMax. Default
        /// repeats the value read from hardware, because no separate default is kept, and
        /// SupportedValues lists the display values of the mapping.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls => tuningControls.Select(v => new TuningControlData
        {
            ControlId = v.ControlId,
            Settable = !v.ReadOnly,
            RebootRequired = false,
            Active = v.ActiveValue,
            Default = v.ActiveValue,
            SupportedValues = v.ValueMapping.Select(vm => vm.DisplayValue)
        });

        /// <summary>
        /// The Add* calls must all finish before reverseMailboxMap is built and before hardware is
        /// read, because both steps walk mailboxMap as it stands at that moment.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing OC Mailbox Tuning");

            AddFivrAndSvidControls();
            AddThermalVelocityBoostControl();
            AddVmaxStressControl();
            AddPerPointVoltageOffsetControls();
            AddAVXControls();
            AddRingToCoreOffsetDisableControl();
            AddETVBDisableControl();

            // If two controls list the same field, the control enumerated later claims the field
            // in the reverse map.
            foreach (var mapping in mailboxMap)
            {
                foreach (uint fieldid in mapping.Value)
                {
                    reverseMailboxMap[fieldid] = mapping.Key;
                }
            }

            PopulateHardwareAccessInfo();
            
            Log.LogImportant("OC Mailbox Tuning Initialized");
        }

        /// <summary>
        /// Runs in two modes. With isInit set, it appends controls to tuningControls; otherwise it
        /// records only their active values in activeValues, which the caller must have emptied,
        /// because Add throws on a repeated key. An exception for one control is logged and that
        /// control is skipped, so the remaining controls are still processed.
        /// </summary>
        private void PopulateHardwareAccessInfo(bool isInit = true)
        {
            foreach (KeyValuePair<uint, IEnumerable<uint>> control in mailboxMap)
            {
                try
                {
                    var tuningControl = InitializeControl(control.Key, control.Value);

                    if (tuningControl != null)
                    {
                        if (isInit)
                        {
                            Log.LogInformation("+ Added MAILBOX control {0} ({1}). Active Value = {2}",
                           ControlIdHelper.ControlIdToString(control.Key), control.Value, tuningControl.ActiveValue);
                            tuningControls.Add(tuningControl);
                        }
                        else
                        {
                            activeValues.Add(control.Key, tuningControl.ActiveValue);
                        }
                    }
                    else
                    {
                        Log.LogInformation("- No control data generated for {0} ({1}); ignoring control.",
                            ControlIdHelper.ControlIdToString(control.Key), control.Value);
                    }
                }
                catch (Exception ex)
                {
                    if (isInit)
                    {
                        Log.LogError("- Failed to initialize Mailbox Control for {0} ({1}); exception caught.",
                            ControlIdHelper.ControlIdToString(control.Key), control.Value);
                        Log.LogError(ex.ToString());
                    }
                    else
                    {
                        Log.LogError("- Failed to get active value for Mailbox Control {0} ({1}); exception caught.",
                            ControlIdHelper.ControlIdToString(control.Key), control.Value);
                        Log.LogError(ex.ToString());
                    }
                }
            }

            // Runs after the loop, because it overrides active values the loop has just produced
            // whenever the hardware reports an unlimited IccMax.
            CheckForUnlimitedIccMax(isInit);
            Log.LogImportant("OC Mailbox Tuning Initialized");
        }

        /// <summary>
        /// Adds controls for each supported domain and for other supported registers.
        /// </summary>
        private void AddFivrAndSvidControls()
        {
            // Every value of MailboxDomain is passed on; domains with no case in
            // AddSupportedDomainControls add nothing.
            foreach (MailboxDomain mailboxDomain in Enum.GetValues(typeof(MailboxDomain)))
            {
                AddSupportedDomainControls(mailboxDomain);
            }

            //Do not add these if the system is locked
            if (platformInfo.OverclockingIsEnabled)
            {
                mailboxMap.Add(TuningIds.PSysCriticalTemp, FefiMailbox.SetPcriticalLimit);
                mailboxMap.Add(TuningIds.PsysOffset, FefiMailbox.SetPsysOffset);

                readonlyControls.Add(TuningIds.Iaa);
            }
        }

        private void AddETVBDisableControl()
        {
            // The disable-ETVB control is added only if its field is valid on this platform, so
            // InitializeControl never meets an invalid field for it.
            if (mailboxAccess.IsMailboxValidForThisPlatform(MailboxFieldId.DisableETVB))
            {
                mailboxMap.Add(TuningIds.DisableEntryThermalVelocityBoost, MailboxFieldId.DisableETVB);
            }
        }

        private void AddRingToCoreOffsetDisableControl()
        {
            // Control 10000 is registered against field 13 only when field 13 is valid on this
            // platform.
            if (mailboxAccess.IsMailboxValidForThisPlatform(13u))
            {
                mailboxMap.Add(10000u, 13u);
            }
        }

        /// <summary>
        /// Adds mailbox tuning control for TVB
        /// </summary>
        private void AddThermalVelocityBoostControl()
        {
            // TVB reads and writes through the TDP-levels config field, with its value inverted on
            // both paths.
            if (mailboxAccess.IsMailboxValidForThisPlatform(MailboxFieldId.TvbConfigTdpLevels))
            {
                mailboxMap.Add(TuningIds.ThermalVelocityBoost, MailboxFieldId.TvbConfigTdpLevels);
            }
        }

        /// <summary>
        /// Maps the mailbox ID of core vmax stress to the XTU tuning control ID.
        /// </summary>
        private void AddVmaxStressControl()
        {
            if (mailboxAccess.IsMailboxValidForThisPlatform(MailboxFieldId.VmaxStress))
            {
                mailboxMap.Add(TuningIds.CoreVmaxStress, MailboxFieldId.VmaxStress);
            }
        }

        /// <summary>
        /// Maps the mailbox ID of the per point voltage offset to the XTU tuning control ID.
        /// </summary>
        private void AddPerPointVoltageOffsetControls()
        {
            // Adds three controls for each of the VfPoints indexes: core offset, cache offset and
            // core ratio. It does so only when the processor supports per-point offsets and
            // under-volt protection is off. All three arrays are indexed by the same i, so they
            // must have at least VfPoints entries each.
            if (platformInfo.ProcessorConstants.SupportsPerPointVoltageOffset && !platformInfo.IsUnderVoltProtectionEnabled)
            {
                for (int i = 0; i < MailboxFieldId.VfPoints; i++)
                {
                    mailboxMap.Add(ControlIdHelper.CoreVFPointVoltageOffset[i], MailboxFieldId.CoreVFPointVoltageOffset[i]);
                    mailboxMap.Add(ControlIdHelper.CacheVFPointVoltageOffset[i], MailboxFieldId.CacheVFPointVoltageOffset[i]);
                    mailboxMap.Add(ControlIdHelper.CoreVFPointRatio[i], MailboxFieldId.CoreVFPointRatio[i]);
                }
            }
        }

        private void AddAVXControls()
        {
            // The checks nest. The 256 scale factor also needs AVX2 scale-factor support, the 512
            // ratio needs AVX512, and the 512 scale factor needs both AVX512 and AVX512
            // scale-factor support. AVXIccMax is added whenever AVX2 is supported.
            if (platformInfo.ProcessorConstants.SupportsAVX2Instructions)
            {
                //Ratio
                mailboxMap.Add(TuningIds.AvxRatioOffsetAbove256, MailboxFieldId.RatioOffsetAbove256);


                if (platformInfo.ProcessorConstants.SupportsAVX2ScaleFactor)
                {
                    mailboxMap.Add(TuningIds.AvxScaleFactorAbove256, MailboxFieldId.ScaleFactorAbove256);
                }

                if (platformInfo.ProcessorConstants.SupportsAVX512Instructions)
                {
                    mailboxMap.Add(TuningIds.AvxRatioOffsetAbove512, MailboxFieldId.RatioOffsetAbove512);

                    if (platformInfo.ProcessorConstants.SupportsAVX512ScaleFactor)
                    {
                        mailboxMap.Add(TuningIds.AvxScaleFactorAbove512, MailboxFieldId.ScaleFactorAbove512);
                    }
                }
                mailboxMap.Add(TuningIds.AVXIccMax, MailboxFieldId.AVXIccMax);
            }
        }

        /// <summary>
        /// Adds the supported tuning controls for the domain to the mailbox map
        /// </summary>
        /// <param name="domain">Mailbox domain to check</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Mailbox map should have been added differently than this")]
        private void AddSupportedDomainControls(MailboxDomain domain)
        {
            // All four capability queries run for every domain, even though some cases use only a
            // few of the results.
            bool ratioSupported = mailboxAccess.RatioSupported(domain);
            bool voltageOverrideSupported = mailboxAccess.VoltageOverrideSupported(domain);
            bool voltageOffsetSupported = mailboxAccess.VoltageOffsetSupported(domain);
            bool iccmax = mailboxAccess.IccMaxVRSupported(domain);

            switch (domain)
            {
                case MailboxDomain.Core:
                    // Voltage mode is added whenever override is supported. The override and
                    // offset controls are skipped on per-core-voltage platforms, where Write
                    // spreads those control ids across per-core ids instead.
                    if (voltageOverrideSupported)
                    {
                        mailboxMap.Add(TuningIds.ProcessorCoreVoltageMode, MailboxFieldId.ProcessorCoreVoltageMode);
                        //OC Mailboxes cannot be used to control voltage per core in FIVR platforms
                        if (!platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
                        {
                            mailboxMap.Add(TuningIds.ProcessorCoreVoltageOverride, MailboxFieldId.ProcessorCoreVoltageOverride);
                        }
                    }

                    //OC Mailboxes cannot be used to control voltage per core in FIVR platforms
                    if (voltageOffsetSupported && !platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
                    {
                        mailboxMap.Add(TuningIds.CoreVoltageOffset, MailboxFieldId.CoreVoltageOffset);
                    }

                    //Icc max VR supported
                    if (iccmax)
                    {
                        // One IccMax capability registers both the core max current and the core
                        // SVID TDC controls.
                        mailboxMap.Add(TuningIds.ProcessorCoreMaxCurrent, MailboxFieldId.ProcessorCoreMaxCurrent);

                        //SVID TDC Add
                        mailboxMap.Add(TuningIds.CoreSlowSVIDSocClassTDC, MailboxFieldId.CoreSlowSVIDTDC);
                    }
                    break;

                case MailboxDomain.GT:
                    // Graphics IccMax is registered only when integrated graphics is detected and
                    // the domain reports IccMax VR support.
                    if (platformDetect.IsiGfxPresent)
                    {
                        //Icc Max
                        if (iccmax)
                        {
                            mailboxMap.Add(TuningIds.ProcessorGraphicsMaxCurrent, MailboxFieldId.GraphicsMaxCurrent);
                        }
                    }
                    break;

                case MailboxDomain.Ring:
                    //Icc Max
                    if (iccmax)
                    {
                        mailboxMap.Add(TuningIds.RingMaxCurrent, MailboxFieldId.RingMaxCurrent);
                    }
                    break;

                case MailboxDomain.SystemAgent:
                    // On IceLakeU, nothing at all is registered for the system agent domain.
                    if (platformInfo.ProcessorFamily != ProcessorFamily.IceLakeU)
                    {
                        if (voltageOverrideSupported)
                        {
                            mailboxMap.Add(191u, 87u);
                            mailboxMap.Add(10001u, 33u);
                        }

                        if (voltageOffsetSupported)
                        {
                            mailboxMap.Add(85u, 12u);
                        }

                        //SA Icc Max
                        if (iccmax)
                        {
                            mailboxMap.Add(103u, 64u);
                        }
                    }
                    break;

                case MailboxDomain.IOAnalog:
                    if (voltageOffsetSupported)
                    {
                        mailboxMap.Add(112u, 81u);
                    }
                    break;

                case MailboxDomain.CBOvoltage:
                    // Cache voltage controls are added only if at least one core reports the
                    // uncore architecture.
                    if (platformInfo.Cores.Where(x => x.Arch == CoreArchitecture.CoreArchUncore).Any())
                    {
                        if (voltageOverrideSupported)
                        {
                            mailboxMap.Add(TuningIds.CacheVoltageOverride, MailboxFieldId.CacheVoltageOverride);
                            mailboxMap.Add(TuningIds.CacheVoltageMode, MailboxFieldId.CacheVoltageMode);
                        }

                        if (voltageOffsetSupported)
                        {
                            mailboxMap.Add(TuningIds.CacheVoltageOffset, MailboxFieldId.CacheVoltageOffset);
                        }
                    }
                    break;

                case MailboxDomain.PSys:
                    // Control 10009 needs both override and offset support, 10007 needs override
                    // only, and 10008 needs offset only. As a result, field 309 is absent from the
                    // maps whenever offset is unsupported, which is the case Write handles for
                    // 10007.
                    if (voltageOverrideSupported)
                    {
                        mailboxMap.Add(10007u, 308u);

                        if (voltageOffsetSupported)
                        {
                            mailboxMap.Add(10009u, 309u);
                        }
                    }

                    if (voltageOffsetSupported)
                    {
                        mailboxMap.Add(10008u, 310u);
                    }
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Reads a mailbox value and logs errors.
        /// </summary>
        /// <param name="mailbox">Mailbox FieldID to read</param>
        /// <param name="value">Value reported from the mailbox.</param>
        /// <returns>True if successful, false otherwise.</returns>
        private bool TryReadMailbox(uint mailbox, out uint value)
        {
            // Value is 0 on every failure path, so a caller that ignores the return value, such as
            // GetTuningControlByID, goes on with 0. An invalid field is logged as an error, while
            // a read exception is logged as a warning.
            value = 0;
            try
            {
                if (mailboxAccess.IsMailboxValidForThisPlatform(mailbox))
                {
                    value = mailboxAccess.ReadMailboxValue(mailbox, true);
                }
                else
                {
                    Log.LogError(string.Format("MAILBOX {0} is not supported on this platform", mailbox));
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to read mailbox {0}", mailbox.ToString());
                Log.LogWarning(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Control ids 3758096386, 3758096387 and 3758096388 drive the write transaction. Every
        /// other id is checked and staged through CacheWriteValue, except processor core voltage
        /// mode on per-core platforms, which goes straight to hardware.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", Justification = "Bug in FXCop with case statements, this will not overflow")]
        public TuningResult Write(uint controlId, decimal value)
        {
            Contract.Assert(tuningControls != null, "tuningControls must not be null");

            // The undefined sentinel is rejected before any special-id handling, so even the
            // transaction ids do nothing when they carry that value.
            if (value.Equals(Constants.TuningControlUndefinedValue))
            {
                Log.LogWarning("Attempted to write undefined value to mailbox, it will be ignored.");
                return new TuningResult(controlId, TuningErrorCode.NotUpdated);
            }

            // On per-core-voltage platforms, core offset and override are spread over one per-core
            // control per physical P-core. For example, with NumPhysicalPCores at 8, only the
            // first 8 per-core ids get the value. Voltage mode skips the cache and is written at
            // once, and its completion code becomes the result.
            if (platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
            {
                IEnumerable<uint> perCoreControlIds = new List<uint>();
                switch (controlId)
                {
                    case TuningIds.CoreVoltageOffset:
                        perCoreControlIds = ControlIdHelper.ProcessorCoreVoltageOffset;
                        break;
                    case TuningIds.ProcessorCoreVoltageOverride:
                        perCoreControlIds = ControlIdHelper.ProcessorCoreVoltageOverride;
                        break;
                    case TuningIds.ProcessorCoreVoltageMode:
                        return new TuningResult(controlId, ((MailboxCompletionCode)mailboxAccess.WriteMailboxValue(MailboxFieldId.ProcessorCoreVoltageMode, (uint)value)).ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient));
                }

                if (perCoreControlIds.Any())
                {
                    foreach (var perCoreControlId in perCoreControlIds.Take((int)platformInfo.NumPhysicalPCores))
                    {
                        var result = CacheWriteValue(perCoreControlId, value);
                        // The loop stops at the first per-core result whose code, after
                        // SelectMostSpecific with NotUpdated, differs from NotUpdated, and returns
                        // it under the original control id. If no result differs, the method
                        // reports NotUpdated.
                        if (result.GeneralCode.SelectMostSpecific(TuningErrorCode.NotUpdated) != TuningErrorCode.NotUpdated)
                        {
                            return new TuningResult(controlId, result.GeneralCode);
                        }
                    }

                    return new TuningResult(controlId, TuningErrorCode.NotUpdated);
                }
            }

            switch (controlId)
            {
                // Starts a transaction by dropping any staged values; it returns NotUpdated with
                // no control id.
                case 3758096386u:
                    Log.LogInformation("Write operation started, clearing OC mailbox write cache");
                    writeValueCache.Clear();
                    return new TuningResult(TuningErrorCode.NotUpdated);
                // Both ids commit the staged values and return the merged result.
                case 3758096387u:
                case 3758096388u:
                    return CommitWriteCache();
                // Mirrors the inversion in InitializeControl, so any positive display value caches
                // as 0 and zero or below caches as 1. For example, a write of 1 looks up display
                // value 0 in the mapping.
                case TuningIds.ThermalVelocityBoost:
                    //TVB ON and OFF mode is represented as inverted control.
                    if (value > 0)
                    {
                        value = 0;
                    }
                    else
                    {
                        value = 1;
                    }
                    return CacheWriteValue(controlId, value);
                // When the PSys offset is unsupported, a zero write caches nothing; it reports
                // UnlimitedUvpEnabled if under-volt protection is on and NotUpdated otherwise.
                case 10007u:
                    if (!mailboxAccess.VoltageOffsetSupported(MailboxDomain.PSys))
                    {
                        if (value.Equals(decimal.Zero))
                        {
                            if (platformInfo.IsUnderVoltProtectionEnabled) return new TuningResult(controlId, TuningErrorCode.UnlimitedUvpEnabled);
                            return new TuningResult(controlId, TuningErrorCode.NotUpdated);
                        }

                        // For a non-zero write, the raw value 1 is staged directly in field 309,
                        // bypassing any value mapping. Field 309 is also registered under 10007 so
                        // its completion code is reported for that control. Its control 10009 is
                        // never registered in this case, so no earlier reverse entry exists.
                        writeValueCache[309u] = 1;
                        reverseMailboxMap[309u] = 10007u;
                    }
                    return CacheWriteValue(controlId, value);
                default:
                    return CacheWriteValue(controlId, value);
            }
        }

        /// <summary>
        /// Removes each valid IccMax field from the write cache and writes it here, returning
        /// completion codes keyed by field id. An unlimited sentinel sets the unlimited flag to 1
        /// at the field's VR address. Any other value clears the flag and writes the limit together
        /// in one multi-write. Fields whose VR address is uint.MaxValue stay in the cache for the
        /// generic write.
        /// </summary>
        private Dictionary<uint, uint> WriteUnlimitedIccMax()
        {
            Dictionary<uint, uint> writeResults = new Dictionary<uint, uint>();
            foreach (var iccSet in IccMaxControls)
            {
                if (mailboxAccess.IsMailboxValidForThisPlatform(iccSet.MailboxId))
                {
                    // The cache is changed inside this loop, but the break after each handled
                    // entry leaves the loop before the enumerator moves again.
                    foreach (var fieldIDValuePair in writeValueCache)
                    {
                        if (fieldIDValuePair.Key == iccSet.MailboxId)
                        {
                            uint iccVR = mailboxAccess.GetVrAddress(iccSet.MailboxId);
                            if (iccVR == uint.MaxValue) break;
                            writeValueCache.Remove(fieldIDValuePair.Key);
                            MailboxFieldInfo eInfo = mailboxAccess.GetFieldInfo(iccSet.UnlimitedMailboxId);
                            if (fieldIDValuePair.Value.Equals(Constants.TuningControlUnlimitedValue))
                            {
                                // The VR address and field info are narrowed with unchecked byte
                                // casts, so only the low 8 bits of each are passed.
                                writeResults[fieldIDValuePair.Key] = mailboxAccess.WriteMailboxValue(
                                    eInfo.WriteCommand, eInfo.ReadCommand, (byte)iccVR, (byte)eInfo.Param2, 
                                    (byte)eInfo.Offset, (byte)eInfo.Length, 1);
                            }
                            else
                            {
                                // Both writes go in one list: the unlimited flag is cleared to 0
                                // first, then the numeric limit is written.
                                var fieldValueList = new List<MailboxWriteValue>()
                                {
                                    new MailboxWriteValue()
                                    {
                                        FieldId = iccSet.UnlimitedMailboxId,
                                        Cores = new List<int>(),
                                        WriteValue = 0,
                                    },
                                    new MailboxWriteValue()
                                    {
                                        FieldId = iccSet.MailboxId,
                                        Cores = new List<int>(),
                                        WriteValue = fieldIDValuePair.Value
                                    }
                                };
                                // The numerically largest completion code of the two writes is
                                // recorded as the single result for the field.
                                writeResults[fieldIDValuePair.Key] = mailboxAccess.WriteMultiMailboxValues(fieldValueList).Values.Max();
                            }
                            break;
                        }
                    }
                }
            }
            return writeResults;
        }

        /// <summary>
        /// For each IccMax set whose unlimited field is valid and whose VR address is known, it
        /// reads the unlimited flag. A flag of 1 replaces the control's active value with the
        /// unlimited sentinel, in tuningControls during init and in activeValues during a refresh.
        /// One try covers the whole loop, so an exception stops the remaining sets from being
        /// checked.
        /// </summary>
        private void CheckForUnlimitedIccMax(bool isInit)
        {
            try
            {
                foreach (IccControlSet iccSet in IccMaxControls)
                {
                    if (mailboxAccess.IsMailboxValidForThisPlatform(iccSet.UnlimitedMailboxId))
                    {
                        uint iccVR = mailboxAccess.GetVrAddress(iccSet.MailboxId);
                        MailboxFieldInfo eInfo = mailboxAccess.GetFieldInfo(iccSet.UnlimitedMailboxId);
                        if (iccVR != uint.MaxValue)
                        {
                            if (mailboxAccess.ReadMailboxValue(
                                eInfo.ReadCommand, (byte)iccVR, (byte)eInfo.Param2, (byte)eInfo.Offset, (byte)eInfo.Length, true).Equals(1U))
                            {
                                if (isInit)
                                {
                                    var control = tuningControls.FirstOrDefault(x => x.ControlId == iccSet.ControlId);
                                    if (control != null)
                                    {
                                        if (!control.ActiveValue.Equals(Constants.TuningControlUnlimitedValue))
                                        {
                                            // The same object is removed and appended again, so
                                            // the control moves to the end of tuningControls and
                                            // of the TuningControls output order.
                                            tuningControls.Remove(control);
                                            control.ActiveValue = (decimal)Constants.TuningControlUnlimitedValue;
                                            tuningControls.Add(control);
                                        }
                                    }
                                }
                                else
                                {
                                    // Only controls that already got an active value in this pass
                                    // are overridden; no new keys are added.
                                    if (activeValues.Keys.Contains(iccSet.ControlId))
                                    {
                                        if (!activeValues[iccSet.ControlId].Equals(Constants.TuningControlUnlimitedValue))
                                        {
                                            activeValues[iccSet.ControlId] = (decimal)Constants.TuningControlUnlimitedValue;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex?.ToString() + "Exception encountered while checking for unlimited IccMax");
            }
        }

        /// <summary>
        /// Commits the write cache to the hardware.
        /// </summary>
        private TuningResult CommitWriteCache()
        {
            // The NotUpdated seed keeps the list non-empty, because Aggregate without a seed
            // throws on an empty sequence; with an empty cache it becomes the whole result.
            List<TuningResult> tuningResults = new List<TuningResult>
            {
                // This is required in case the tuning write cache is empty:
                new TuningResult(TuningErrorCode.NotUpdated),
            };

            if (writeValueCache.Count > 0)
            {
                Log.LogInformation("OcMailboxTuning committing write cache to CPU");

                try
                {
                    // Write the per point voltage offsets individually
                    if (platformInfo.ProcessorConstants.SupportsPerPointVoltageOffset)
                    {
                        // Removal is deferred until after the loop, because removing from a
                        // dictionary while enumerating it throws.
                        var tempList = new List<uint>();
                        foreach (var kvp in writeValueCache)
                        {
                            if (MailboxFieldId.CoreVFPointVoltageOffset.Contains(kvp.Key) ||
                                MailboxFieldId.CacheVFPointVoltageOffset.Contains(kvp.Key))
                            {
                                MailboxCompletionCode completionCode = (MailboxCompletionCode)mailboxAccess.WriteMailboxValue(kvp.Key, kvp.Value);
                                tempList.Add(kvp.Key);
                                tuningResults.Add(new TuningResult(reverseMailboxMap[kvp.Key], completionCode.ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient)));
                            }
                        }

                        foreach (var field in tempList)
                        {
                            writeValueCache.Remove(field);
                        }
                    }

                    // Must run before the generic write, because it removes the IccMax fields it
                    // handles from the cache.
                    var unlimitedIccWriteResult = WriteUnlimitedIccMax();

                    tuningResults.AddRange(ConvertMailboxCompletionCodesToTuningResults(unlimitedIccWriteResult));

                    // The multi-write is skipped when the earlier steps have used up every staged
                    // field.
                    if (writeValueCache.Count != 0)
                    {
                        var buildList = writeValueCache.Select(v => new MailboxWriteValue()
                        {
                            FieldId = v.Key,
                            WriteValue = v.Value,
                            Cores = new List<int>()
                        });
                        var writeResult = mailboxAccess.WriteMultiMailboxValues(buildList.ToList());
                        tuningResults.AddRange(ConvertMailboxCompletionCodesToTuningResults(writeResult));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex?.ToString() + "Exception encountered committing write cache to the OC mailbox access layer");
                    // After an exception, each field still staged is reported as Failed for its
                    // control. Fields already written keep the results collected before the
                    // exception.
                    tuningResults.Add(CreateErrorTuningResultFromWriteValueCache());
                }
                finally
                {
                    // Clearing in finally means a failed commit still starts the next transaction
                    // with an empty cache.
                    writeValueCache.Clear();
                }
            }

            // Results are folded left to right with TuningResult.Merge, starting from the
            // NotUpdated seed.
            return tuningResults.Aggregate((tr1, tr2) => TuningResult.Merge(tr1, tr2));

        }

        /// <summary>
        /// Fields with no entry in the reverse map are left out of the result.
        /// </summary>
        private TuningResult CreateErrorTuningResultFromWriteValueCache()
        {
            Dictionary<uint, TuningErrorCode> errorResult = new Dictionary<uint, TuningErrorCode>();

            foreach (uint fieldID in writeValueCache.Keys)
            {
                uint controlID;
                if (reverseMailboxMap.TryGetValue(fieldID, out controlID))
                {
                    errorResult[controlID] = TuningErrorCode.Failed;
                }
            }

            return new TuningResult(errorResult);
        }

        /// <summary>
        /// Completion codes are converted to tuning error codes according to whether the processor
        /// is a client part. Fields missing from the reverse map are logged and skipped rather than
        /// reported.
        /// </summary>
        private IEnumerable<TuningResult> ConvertMailboxCompletionCodesToTuningResults(Dictionary<uint, uint> writeResults)
        {
            List<TuningResult> convertedResult = new List<TuningResult>();
            foreach (KeyValuePair<uint, uint> cachedResult in writeResults)
            {
                uint controlID;
                if (reverseMailboxMap.TryGetValue(cachedResult.Key, out controlID))
                {
                    convertedResult.Add(new TuningResult(controlID, ((MailboxCompletionCode)cachedResult.Value).ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient)));
                }
                else
                {
                    Log.LogWarning(string.Format("Could not find {0} in reverse mailbox map", cachedResult.Key));
                }
            }

            return convertedResult;
        }

        /// <summary>
        /// Finds the writable control and matches the value against its display values. It then
        /// stages the matching raw WriteValue in every field of the control and updates ActiveValue
        /// right away, before any commit. Ids with no writable control, whether unknown or
        /// read-only, return Success without staging anything.
        /// </summary>
        private BravaRex.Common.TuningResult CacheWriteValue(uint controlId, decimal value)
        {
            var control = tuningControls.Where(v => !v.ReadOnly).FirstOrDefault(v => v.ControlId == controlId);

            if (control != null)
            {
                Log.LogInformation("Received Mailbox Write for control {0} -> {1}", BravaRex.Common.ControlIdHelper.ControlIdToString(controlId), value);

                if (value.Equals(Constants.TuningControlUndefinedValue))
                {
                    Log.LogInformation("Write of Undefined for control {0} will be ignored.", ControlIdHelper.ControlIdToString(controlId));
                    return new TuningResult(controlId, TuningErrorCode.NotUpdated);
                }

                // Decimal equality ignores scale, so a request of 1.0 matches a display value of
                // 1.
                MailboxValueMapping mapping = control.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));

                if (mapping == null)
                {
                    Log.LogError("Write of value {0} failed for control {1}; value is not supported.", value, ControlIdHelper.ControlIdToString(controlId));
                    return new TuningResult(controlId, TuningErrorCode.ValueNotSupported);
                }

                foreach (var fieldId in control.MailboxFieldId)
                {
                    // Fields checked and staged before a failing field remain in the cache.
                    if (!mailboxAccess.IsMailboxValidForThisPlatform(fieldId))
                    {
                        Log.LogError("Mailbox {0} is not valid for {1} platform", control.MailboxFieldId.ToString(), platformInfo.ProcessorFamily.ToString());
                        return new TuningResult(controlId, TuningErrorCode.NotSupported);
                    }

                    // A second write to the same field in one transaction is refused with
                    // NotSupported until the cache is cleared.
                    if (writeValueCache.ContainsKey(fieldId))
                    {
                        Log.LogError("Field {0} for control id {1} already present in write value cache", control.MailboxFieldId,ControlIdHelper.ControlIdToString(controlId));
                        return new TuningResult(controlId, TuningErrorCode.NotSupported);
                    }

                    Log.LogInformation("-> OCMailbox caching field {0} value {1:X}h", control.MailboxFieldId, mapping.WriteValue);
                    writeValueCache.Add(fieldId, mapping.WriteValue);
                }

                control.ActiveValue = mapping.DisplayValue;

                return new TuningResult(controlId, TuningErrorCode.Success);
            }
            else
            {
                return new TuningResult(controlId, TuningErrorCode.Success);
            }
        }

        /// <summary>
        /// Initializes a control, which includes reading it from the hardware, and getting its value mapping.
        /// </summary>
        /// <param name="controlId">ID of the control.</param>
        /// <param name="mailboxIds">IDs of the mailboxes that use this control.</param>
        /// <returns>The fully initialized control, or null if initialization failed.</returns>
        private MailboxTuningControl InitializeControl(uint controlId, IEnumerable<uint> mailboxIds)
        {
            // Only the first mailbox field is read. The raw value is then matched to a mapping
            // whose MappedValues contain it, and the closest mapping is used when none does. A
            // control with no fields, an invalid field, a failed read or no usable mapping returns
            // null, and the caller skips it.
            decimal activeValue;
            if ((mailboxIds == null) || !mailboxIds.Any())
            {
                Log.LogError(string.Format("- Couldn't initialize {0} because it had no associated mailboxIds.", controlId));
                return null;
            }

            uint mailboxForControl = mailboxIds.First();

            var mailboxMiscInfo = mailboxAccess.GetFieldInfo(mailboxForControl);

            if (!mailboxAccess.IsMailboxValidForThisPlatform(mailboxForControl))
            {
                Log.LogError("- Mailbox {0} is invalid for this platform", mailboxForControl);
                return null;
            }

            uint value;

            if (!TryReadMailbox(mailboxForControl, out value))
            {
                Log.LogError("- Failed to read MAILBOX {0}", mailboxForControl);
                return null;
            }

            activeValue = value;
            // A raw TVB value of 0 becomes active value 1, and any non-zero raw value becomes 0.
            if (controlId == TuningIds.ThermalVelocityBoost)
            {
                //TVB ON and OFF mode is represented as inverted control.
                activeValue = activeValue > 0 ? 0 : 1;
            }

            IEnumerable<MailboxValueMapping> valueMap = valueConverter.GetMailboxValueMapping(mailboxMiscInfo, (uint)activeValue);
            MailboxValueMapping mapping = valueMap.FirstOrDefault(m => m.MappedValues.Contains((uint)activeValue));

            if (mapping == null) // value is out of range for this platform & tuning control, so the closest value is used instead.
            {
                Log.LogInformation("- Value {0} out of range for Control {1}, so matching closest value from XTU.", activeValue, ControlIdHelper.ControlIdToString(controlId));
                
                // When no mapping contains the raw value, UpdateToClosestValue picks one from the
                // same list. A null result makes the control null.
                mapping = valueConverter.UpdateToClosestValue(activeValue, valueMap);

                if (mapping != null)
                {
                    Log.LogInformation("- Value {0} out of range for Control {1}, updated to {2}.", activeValue, ControlIdHelper.ControlIdToString(controlId), mapping.WriteValue);
                }
            }
            if (mapping != null)
            {
                activeValue = mapping.DisplayValue;

                // A control is read-only if it is listed in readonlyControls, or if it is in the
                // locked-system list while the part is locked or overclocking is disabled. For
                // example, control 85 is writable only on an unlocked part with overclocking
                // enabled.
                return new MailboxTuningControl
                {
                    MailboxFieldId = mailboxIds,
                    ControlId = controlId,
                    ActiveValue = activeValue,
                    ReadOnly = readonlyControls.Contains(controlId) ||
                        ((!platformInfo.IsUnlockedPart || !platformInfo.OverclockingIsEnabled) &&
                            controlsDisabledOnLockedSystems.Contains(controlId)),
                    ValueMapping = valueMap
                };
            }
            else // If the active value doesn't exist in the supported value list, skip it since its out of scope.
            {
                Log.LogError("- Could not map active value of {0} for Control {1} to any value in XTU.", activeValue, ControlIdHelper.ControlIdToString(controlId));
                return null;
            }
        }

        /// <summary>
        /// Get the current XTU control value
        /// </summary>
        /// <param name="controlID">Control ID for the XTU control</param>
        /// <returns>XTU control value - 0 if set to default, current negative/positive value if set otherwise</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // Only core voltage override, offset and mode are read from hardware; any other id
            // returns 0 without a read. A failed read leaves the value at 0, which still goes
            // through GetDisplayValue.
            uint value = 0;
            switch (controlID)
            {
                case TuningIds.ProcessorCoreVoltageOverride:
                    TryReadMailbox(MailboxFieldId.ProcessorCoreVoltageOverride, out value);
                    break;
                case TuningIds.CoreVoltageOffset:
                    TryReadMailbox(MailboxFieldId.CoreVoltageOffset, out value);
                    break;
                case TuningIds.ProcessorCoreVoltageMode:
                    TryReadMailbox(MailboxFieldId.ProcessorCoreVoltageMode, out value);
                    break;
                default:
                    return (decimal)value;
            }

            return GetDisplayValue(controlID, value);
        }

        /// <summary>
        /// Builds one mapping per ACPI value that falls inside the mailbox display range. Each ACPI
        /// value claims the mailbox values from the previous cutoff up to the midpoint before the
        /// next ACPI value, and the last one reaches to decimal.MaxValue. Example: mailbox display
        /// values 10, 20, 30 and 40 (raw 1 to 4) with ACPI values 15 and 35 give 15 covering
        /// [10,25) with raw 1 and 2, and 35 covering [25,MaxValue) with raw 3 and 4.
        /// </summary>
        internal IEnumerable<MailboxValueMapping> MapFrequencies(IEnumerable<decimal> acpiValues, IEnumerable<OcMailboxSupportedValue> mailboxValues)
        {
            Contract.Assert(acpiValues != null, "acpiValues must not be null");
            Contract.Assert(mailboxValues != null, "mailboxValues must not be null");

            List<MailboxValueMapping> retVal = new List<MailboxValueMapping>();

            IEnumerable<decimal> mbDisplayVals = mailboxValues.Select(v => v.DisplayValue);
            // Min and Max throw on an empty sequence, so mailboxValues must hold at least one
            // entry.
            decimal minimumMailboxValue = mbDisplayVals.Min();
            decimal maximumMailboxValue = mbDisplayVals.Max();

            List<decimal> validAcpiValues = acpiValues.Where(val => (val >= minimumMailboxValue) && (val <= maximumMailboxValue)).ToList();

            decimal lboundValue = minimumMailboxValue;

            for (int i = 0; i < validAcpiValues.Count; i++)
            {
                decimal nextAcpiValue = (i + 1 == validAcpiValues.Count) ? decimal.MaxValue : validAcpiValues[i + 1];
                // Halving the difference before adding it keeps the last cutoff below
                // decimal.MaxValue. For 15 and 35 the cutoff is 15 + 10 = 25.
                decimal nextCutoff = validAcpiValues[i] + ((nextAcpiValue - validAcpiValues[i]) / 2);

                IEnumerable<OcMailboxSupportedValue> mappedMailboxValues = mailboxValues.Where(v => (v.DisplayValue >= lboundValue) && (v.DisplayValue < nextCutoff));

                // A skipped ACPI value gets no mapping, and lboundValue stays where it was, so its
                // range passes on to the next ACPI value.
                if (!mappedMailboxValues.Any()) // No match on this step; skip to next.
                {
                    continue;
                }

                decimal displayValue = validAcpiValues[i];

                // Ties go to the later element, because the comparison is strict. In the example,
                // 10 and 20 are both 5 away from 15, so 20 and its raw value 2 become the
                // WriteValue.
                decimal closestMappedValue = mappedMailboxValues.Aggregate((x, y) => Math.Abs(x.DisplayValue - displayValue) < Math.Abs(y.DisplayValue - displayValue) ? x : y).DisplayValue;

                MailboxValueMapping newMapping = new MailboxValueMapping
                {
                    DisplayValue = displayValue,
                    WriteValue = mappedMailboxValues.FirstOrDefault(v => v.DisplayValue.Equals(closestMappedValue)).WriteValue,
                    MappedValues = mappedMailboxValues.Select(v => v.WriteValue).ToList(),
                };

                retVal.Add(newMapping);

                lboundValue = nextCutoff;
            }

            return retVal;
        }

        /// <summary>
        /// Gets the value for a control from SDK to be displayed in the GUI
        /// </summary>
        /// <param name="controlID">Control ID for the control</param>
        /// <param name="activeValue">Active value obtained from the CPU/SDK</param>
        /// <returns>Value parsed from the CPU/SDK to be displayed in the GUI</returns>
        private decimal GetDisplayValue(uint controlID, uint activeValue)
        {
            // A missing control, or a raw value outside every mapping, gives the undefined
            // sentinel rather than a number.
            var control = tuningControls.Where(item => item.ControlId == controlID).FirstOrDefault();
            MailboxValueMapping mapping = control?.ValueMapping.FirstOrDefault(m => m.MappedValues.Contains(activeValue));
            if (mapping == null)
            {
                return Constants.TuningControlUndefinedValue;
            }

            Log.LogInformation("Control Id - {0}, Hardware Value - {1}, Display Value - {2}", controlID.ToString(), activeValue.ToString(), mapping.DisplayValue.ToString());
            return mapping.DisplayValue;
        }

        /// <summary>
        /// Returns a list of activevalues for all the tuningcontrols supported by XTU 
        /// </summary>
        /// <returns>Returns a list of active conrgetitional values in key value pair</returns>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // Clearing comes first because the non-init pass adds with Add, which throws on keys
            // left over from an earlier call. The caller gets the internal dictionary itself.
            if (activeValues.Count > 0)
            {
                activeValues.Clear();
            }
            
            PopulateHardwareAccessInfo(false);
            return activeValues;
        }

        /// <summary>
        /// DisplayValue is the value seen by callers, WriteValue is the raw value staged for
        /// writes, and MappedValues lists every raw value that reads back as this display value.
        /// </summary>
        internal class MailboxValueMapping
        {
            public decimal DisplayValue { get; set; }
            public uint WriteValue { get; set; }
            public IEnumerable<uint> MappedValues { get; set; }
        }

        /// <summary>
        /// MailboxFieldId keeps every field the control writes, and ActiveValue is changed by
        /// CacheWriteValue and CheckForUnlimitedIccMax after creation.
        /// </summary>
        internal class MailboxTuningControl
        {
            public IEnumerable<uint> MailboxFieldId { get; set; }
            public uint ControlId { get; set; }
            public bool ReadOnly { get; set; }
            public bool RebootRequired { get; set; }
            public decimal ActiveValue { get; set; }
            public IEnumerable<MailboxValueMapping> ValueMapping { get; set; }
        }
    }
}
