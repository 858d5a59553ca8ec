/*
 * Works out how one set of proposed tuning values forces changes on other controls, and reports
 * those knock-on changes to the caller. ResolveDependencies takes a snapshot of every control,
 * re-enables them, runs each resolver in dependencyResolvers in list order on the same control
 * objects, and then returns a DependencyItem for each control whose Proposed or Enabled value
 * moved. The constructor reads processor registers and mailbox support into static fields and
 * trims the static control-id arrays to the detected platform; the resolvers read these later.
 * Resolvers either clamp a value to a control's SupportedValues, copy a value across related
 * controls, or reset a control to its default and disable it. A later resolver can overwrite what
 * an earlier one set, so the list order is part of the behaviour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using PlatformDetection;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// This class is responsible for resolving any interdependency between memory and cpu controls.  When one control is
    /// changed, it can influence other controls, so this class will establish those relationships.
    /// </summary>
    /// <remarks>As a developer, when adding new processor support, please use this class as your example and start by 
    /// cloning the class. Though there are many methods contained, it is up to the new developer to determine what
    /// methods are relevant to the new processor. Remove any irrelevant methods ensure navigation to the code is simple,
    /// and that Code Analysis warnings are not introduced. Please ensure any shared/common code is kept in the base class.</remarks>
    [SuppressMessage("Microsoft.Maintainability", 
        "CA1506:AvoidExcessiveClassCoupling", 
        Justification = "Avoid excessive class coupling")]
    internal class DependencyResolution : IDependencyResolution
    {
        #region Constants

        /// <summary>
        /// Resolvers compare a control's Proposed value against these two decimals to read
        /// switch-like controls as on (1.0) or off (0.0). SetDisabled also writes them as new
        /// values.
        /// </summary>
        private static readonly decimal EnabledValue = 1.0m;
        private static readonly decimal DisabledValue = 0.0m;
        /// <summary>
        /// Two disjoint bands of the memory clock ratio: 0.9 to 1.1 selects the "100" rules and
        /// 1.23 to 1.4 selects the "133" rules. A ratio in neither band, such as 1.2, triggers no
        /// memory multiplier adjustment.
        /// </summary>
        private static readonly decimal MemoryRatio100LowerTolerance = 0.9m;
        private static readonly decimal MemoryRatio100UpperTolerance = 1.1m;
        private static readonly decimal MemoryRatio133LowerTolerance = 1.23m;
        private static readonly decimal MemoryRatio133UpperTolerance = 1.4m;
        /// <summary>
        /// Multiplier bounds tied to the two bands: in the 100 band the multiplier must be at least
        /// 14, and in the 133 band it must be at most 20.
        /// </summary>
        private static readonly decimal LowestMultiplierAvailableAt100 = 14m;
        private static readonly decimal HighestMultiplierAvailableAt133 = 20m;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Register values read once in the constructor and kept in static fields. Every instance
        /// shares them, and the resolvers do not read them again per call, so a later hardware
        /// change is only seen after a new instance is constructed.
        /// </summary>
        private static ulong coreIaTdpLockValue;
        /// <summary>
        /// Starts at 2 and is replaced by a register read only when integrated graphics is
        /// detected. With no graphics it therefore stays positive, and SandybridgeGfxCoreLock
        /// treats a positive value as locked when no lock control is present.
        /// </summary>
        private static ulong coreGfxTdpLockValue;
        /// <summary>
        /// A zero in nhmTdpEnable or nhmTdcEnable makes NehalemTdpEnable or NehalemTdcEnable reset
        /// its power limit control to default.
        /// </summary>
        private static ulong nhmTdpEnable;
        private static ulong nhmTdcEnable;
        /// <summary>
        /// Kept per instance and passed to every resolver on each ResolveDependencies call, because
        /// the resolvers are static and take the platform data as arguments.
        /// </summary>
        private IPlatformInformation platformInformation;
        private IOcMailboxAccess mailboxAccess;
        /// <summary>
        /// Static map from mailbox domain to true when the mailbox reports ratio changes as
        /// unsupported. It is filled only on Broadwell or later, which is also the only case in
        /// which HaswellVoltageDefaultMode reads it.
        /// </summary>
        private static Dictionary<MailboxDomain, bool> domainRatioLocked = new Dictionary<MailboxDomain, bool>();

        /// <summary>
        /// Controls that TurboEnable resets to their defaults and disables whenever turbo ends up
        /// off. The list covers the per-count turbo ratios, the power and time limits, the core
        /// voltage offset and the two ratio controls.
        /// </summary>
        private static uint[] turboDependentItems =
        {
            TuningControlDataContainers.Core0Ratio.ControlId,
            TuningControlDataContainers.Core1Ratio.ControlId,
            TuningControlDataContainers.Core2Ratio.ControlId,
            TuningControlDataContainers.Core3Ratio.ControlId,
            TuningControlDataContainers.Core4Ratio.ControlId,
            TuningControlDataContainers.Core5Ratio.ControlId,
            TuningControlDataContainers.Core6Ratio.ControlId,
            TuningControlDataContainers.Core7Ratio.ControlId,
            TuningControlDataContainers.Core8Ratio.ControlId,
            TuningControlDataContainers.Core9Ratio.ControlId,
            TuningControlDataContainers.Core10Ratio.ControlId,
            TuningControlDataContainers.Core11Ratio.ControlId,
            TuningControlDataContainers.Core12Ratio.ControlId,
            TuningControlDataContainers.Core13Ratio.ControlId,
            TuningControlDataContainers.Core14Ratio.ControlId,
            TuningControlDataContainers.Core15Ratio.ControlId,
            TuningControlDataContainers.Core16Ratio.ControlId,
            TuningControlDataContainers.Core17Ratio.ControlId,
            TuningControlDataContainers.ShortDurationPowerLimit.ControlId,
            TuningControlDataContainers.LongDurationPowerLimit.ControlId,
            TuningControlDataContainers.TurboPowerLimit.ControlId,
            TuningControlDataContainers.CoreVoltageOffset.ControlId,
            TuningControlDataContainers.TurboTimeLimitRatio.ControlId,
            TuningControlDataContainers.TurboTimeLimitWindow.ControlId,
            TuningControlDataContainers.ProcessorCoreRatio.ControlId,
            TuningControlDataContainers.MaximumNonTurboRatio.ControlId
        };

        /// <summary>
        /// Turbo ratio controls in order of active core count: index 0 is the one-core ratio.
        /// PopulateRatioArray, ProposeRatioArray and TurboRatios map array positions to controls
        /// through this order, and the constructor may shorten it to the physical core count.
        /// </summary>
        private static uint[] turboCoreRatios =
        {
            TuningControlDataContainers.Core0Ratio.ControlId,
            TuningControlDataContainers.Core1Ratio.ControlId,
            TuningControlDataContainers.Core2Ratio.ControlId,
            TuningControlDataContainers.Core3Ratio.ControlId,
            TuningControlDataContainers.Core4Ratio.ControlId,
            TuningControlDataContainers.Core5Ratio.ControlId,
            TuningControlDataContainers.Core6Ratio.ControlId,
            TuningControlDataContainers.Core7Ratio.ControlId,
            TuningControlDataContainers.Core8Ratio.ControlId,
            TuningControlDataContainers.Core9Ratio.ControlId,
            TuningControlDataContainers.Core10Ratio.ControlId,
            TuningControlDataContainers.Core11Ratio.ControlId,
            TuningControlDataContainers.Core12Ratio.ControlId,
            TuningControlDataContainers.Core13Ratio.ControlId,
            TuningControlDataContainers.Core14Ratio.ControlId,
            TuningControlDataContainers.Core15Ratio.ControlId,
            TuningControlDataContainers.Core16Ratio.ControlId,
            TuningControlDataContainers.Core17Ratio.ControlId
        };

        /// <summary>
        /// Per-core ratio controls, trimmed like turboCoreRatios. On Skylake and CoffeeLake several
        /// resolvers rewrite every entry when the first turbo ratio changes.
        /// </summary>
        private static uint[] perCoreRatios =
        {   TuningControlDataContainers.PerCore0Ratio.ControlId,
            TuningControlDataContainers.PerCore1Ratio.ControlId,
            TuningControlDataContainers.PerCore2Ratio.ControlId,
            TuningControlDataContainers.PerCore3Ratio.ControlId,
            TuningControlDataContainers.PerCore4Ratio.ControlId,
            TuningControlDataContainers.PerCore5Ratio.ControlId,
            TuningControlDataContainers.PerCore6Ratio.ControlId,
            TuningControlDataContainers.PerCore7Ratio.ControlId,
            TuningControlDataContainers.PerCore8Ratio.ControlId,
            TuningControlDataContainers.PerCore9Ratio.ControlId,
            TuningControlDataContainers.PerCore10Ratio.ControlId,
            TuningControlDataContainers.PerCore11Ratio.ControlId,
            TuningControlDataContainers.PerCore12Ratio.ControlId,
            TuningControlDataContainers.PerCore13Ratio.ControlId,
            TuningControlDataContainers.PerCore14Ratio.ControlId,
            TuningControlDataContainers.PerCore15Ratio.ControlId,
            TuningControlDataContainers.PerCore16Ratio.ControlId,
            TuningControlDataContainers.PerCore17Ratio.ControlId,
        };

        /// <summary>
        /// Per-core voltage offset controls. PerCoreVoltageOffset fills them from the all-core
        /// offset divided by 1000.
        /// </summary>
        private static uint[] perCoreVoltageOffsetRatios =
        {
            TuningControlDataContainers.PerCoreVoltageOffset0.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset1.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset2.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset3.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset4.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset5.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset6.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset7.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset8.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset9.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset10.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset11.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset12.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset13.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset14.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset15.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset16.ControlId,
            TuningControlDataContainers.PerCoreVoltageOffset17.ControlId,
        };

        /// <summary>
        /// Per-core voltage target controls. PerCoreVoltageTarget copies the all-core voltage
        /// override into them unchanged.
        /// </summary>
        private static uint[] perCoreVoltageTargetRatios =
        {
            TuningControlDataContainers.PerCoreVoltageTarget0.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget1.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget2.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget3.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget4.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget5.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget6.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget7.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget8.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget9.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget10.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget11.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget12.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget13.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget14.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget15.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget16.ControlId,
            TuningControlDataContainers.PerCoreVoltageTarget17.ControlId,
        };

        /// <summary>
        /// Voltage override controls that SameAdressVRDependency handles as one group. Skylake and
        /// CoffeeLake remove the system agent entry here, in votageTargets and in voltageModes.
        /// </summary>
        private static uint[] voltageOverride = new uint[]
        { 
            TuningControlDataContainers.CoreVoltageOverride.ControlId,
            TuningControlDataContainers.PchOverride.ControlId,
            TuningControlDataContainers.CpuSaOverride.ControlId,
            TuningControlDataContainers.CpuGtOverride.ControlId
        };

        /// <summary>
        /// Voltage target group for SameAdressVRDependency. It is matched only when a proposal's id
        /// is not in voltageOverride, because the checks run as an else-if chain.
        /// </summary>
        private static uint[] votageTargets = new uint[]
        { 
            TuningControlDataContainers.CoreVoltageTarget.ControlId,
            TuningControlDataContainers.PchVoltageTarget.ControlId,
            TuningControlDataContainers.CpuSaVoltageTarget.ControlId,
            TuningControlDataContainers.CpuGtVoltageTarget.ControlId
        };

        /// <summary>
        /// Voltage mode group for SameAdressVRDependency. It is checked last in the else-if chain.
        /// </summary>
        private static uint[] voltageModes = new uint[]
        { 
            TuningControlDataContainers.CoreVoltageMode.ControlId,
            TuningControlDataContainers.PchVoltageMode.ControlId,
            TuningControlDataContainers.CpuSaVoltageMode.ControlId,
            TuningControlDataContainers.CpuGtVoltageMode.ControlId
        };

        /// <summary>
        /// Current limit controls that IccMaxDependency links through their mailbox readings. When
        /// overclocking is off, every one of them is reset to its default.
        /// </summary>
        private static uint[] iccMaxValue = new uint[] 
        {
            TuningControlDataContainers.IccMaxIa.ControlId,
            TuningControlDataContainers.IccMaxAtom.ControlId,
            TuningControlDataContainers.IccMaxGt.ControlId,
            TuningControlDataContainers.IccMaxGtsLiceSystemAgent.ControlId,
            TuningControlDataContainers.IccMaxRing.ControlId
        };

        /// <summary>
        /// Order matters: each resolver sees the values left by the ones before it. For example,
        /// TurboEnable runs after TurboRatios and can reset the ratios TurboRatios just adjusted,
        /// and ProcessorMaxRatiotuning runs near the end, after the per-core and TRL adjustments.
        /// </summary>
        private List<Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation, IOcMailboxAccess>> dependencyResolvers =
         new List<Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation, IOcMailboxAccess>>
          {
              TurboRatios,
              RefClockRatioEnable,
              RefClockRatioDisable,
              MemoryMultiplierLimits,
              SameAdressVRDependency,
              HaswellVoltageDefaultMode,
              PackagePowerLimitValues,
              HaswellGraphicsRatioLimit,
              IccMaxDependency,
              AvxControls,
              TurboEnable,
              TurboVoltageOverride,
              SandybridgeIACoreLock,
              SandybridgeIACoreEnable,
              SandybridgeGfxCoreLock,
              SandybridgeGfxCoreEnable,
              SandybridgePackageShortEnable,
              NehalemTdcEnable,
              NehalemTdpEnable,
              SandybridgeERuntimeTurboEnable,
              ConfigurableTdpEnable,
              HaswellSvidControlDisable,
              PerCoreTuneValues,
              ActiveCoreTuneValues,
              PerCoreVoltageOffset,
              PerCoreVoltageTarget,
              TRLTuneValue,
              ProcessorMaxRatiotuning,
              AVXRatio,
          };

        /// <summary>
        /// Control ids that SetAllEnabled skips, so these controls keep whatever Enabled value the
        /// caller passed in instead of being switched on before the resolvers run.
        /// </summary>
        private static uint[] realTimeMemoryControls =
        {
            192, 193, 195, 196, 197, 198, 199, 200, 201, 202, 203, 204, 205,
            206, 207, 208, 209, 210, 211, 212, 213, 214, 215, 216, 217
        };

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Because the id arrays and cached values are static, each construction rewrites state
        /// that every other instance also reads. Trimming with Take or Except gives the same result
        /// when it is repeated with the same core count.
        /// </summary>
        public DependencyResolution(
            IPlatformInformation platformInformation,
            IMsrAccess msrAccess,
            IPlatformDetect platformDetection,
            IOcMailboxAccess mailboxAccess)
        {
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(platformDetection != null, "platformDetection must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");

            this.platformInformation = platformInformation;
            this.mailboxAccess = mailboxAccess;

            // Failures while trimming are only logged, and the arrays keep their previous
            // contents, so resolvers can still refer to ids for cores that do not exist.
            try
            {
                if (this.platformInformation.ProcessorFamily == ProcessorFamily.Skylake || this.platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake || this.platformInformation.ProcessorFamily == ProcessorFamily.IceLake)
                {
                    // Take keeps the first NumPhysicalCores entries. A count of 18 or more leaves
                    // all 18 entries, and a count of 6 keeps the controls for core counts one to
                    // six.
                    turboCoreRatios = turboCoreRatios.Take((int)this.platformInformation.NumPhysicalCores).ToArray();
                    perCoreRatios = perCoreRatios.Take((int)this.platformInformation.NumPhysicalCores).ToArray();
                    perCoreVoltageOffsetRatios = perCoreVoltageOffsetRatios.Take((int)this.platformInformation.NumPhysicalCores).ToArray();
                    perCoreVoltageTargetRatios = perCoreVoltageTargetRatios.Take((int)this.platformInformation.NumPhysicalCores).ToArray();
                }
            }
            catch (Exception exception)
            {
                Log.LogInformation("Error filtering out unwanted Active cores/ Per Cores, Voltage Offset and Voltage Target controls from pre defined array list " + exception.Message.ToString());
            }
                

            // Except drops the system agent ids, so on these families SameAdressVRDependency never
            // groups the system agent override, target or mode with the other domains.
            if (this.platformInformation.ProcessorFamily == ProcessorFamily.Skylake || this.platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake)
            {
                voltageOverride = voltageOverride.Except(new uint[] { TuningControlDataContainers.CpuSaOverride.ControlId }).ToArray();
                votageTargets = votageTargets.Except(new uint[] { TuningControlDataContainers.CpuSaVoltageTarget.ControlId }).ToArray();
                voltageModes = voltageModes.Except(new uint[] { TuningControlDataContainers.CpuSaVoltageMode.ControlId }).ToArray();
            }

            // Read once at construction. The two lock values feed SandybridgeIACoreLock and
            // SandybridgeGfxCoreLock; a positive value there means locked when no lock control is
            // exposed.
            coreIaTdpLockValue = msrAccess.ReadMsr(MsrFieldId.CoreIaTdpLock);
            coreGfxTdpLockValue = 2;

            nhmTdcEnable = msrAccess.ReadMsr(MsrFieldId.PackageTdcLock);
            nhmTdpEnable = msrAccess.ReadMsr(MsrFieldId.PackageTdp);

            // The graphics lock register is read only when integrated graphics is present;
            // otherwise the initial value of 2 is kept.
            if (platformDetection.IsiGfxPresent)
            {
                coreGfxTdpLockValue = msrAccess.ReadMsr(MsrFieldId.CoreGtTdpLock);
            }

            // The >= test compares the enum's underlying values, so it depends on ProcessorFamily
            // members being numbered in generation order. The same holds for the other family
            // comparisons in this class.
            if (platformInformation.ProcessorFamily >= ProcessorFamily.Broadwell)
            {
                MailboxDomain[] mailboxDomains = Enum.GetValues(typeof(MailboxDomain)) as MailboxDomain[];
                foreach (var domain in mailboxDomains)
                {
                    // A domain counts as locked when the mailbox reports ratio changes as
                    // unsupported. HaswellVoltageDefaultMode then pins that domain's mode control
                    // to enabled.
                    domainRatioLocked[domain] = !mailboxAccess.RatioSupported(domain);
                }
            }
        }

        #endregion Constructor

        #region Methods

        #region Internal Methods

        /// <summary>
        /// Resolves dependency between contorls based on the proposal of tuning controls
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        public IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal)
        {
            // Builds the result by comparing before and after; the resolvers themselves return
            // nothing.
            var dependencyList = new List<DependencyItem>();

            // ToList forces the copies now. A deferred Select would make its copies only after the
            // resolvers had run, and no change would ever be detected.
            var originalControls = tuningState.Select(v => CopyComparableTuningControls(v)).ToList();

            // Every control except the real-time memory ones is switched on first, and resolvers
            // then disable what the proposal rules out. A control a resolver leaves alone
            // therefore shows as a change if it came in disabled.
            SetAllEnabled(tuningState);
            // Each resolver changes the control objects that tuningState yields, so tuningState
            // must return the same instances every time it is enumerated. A sequence that builds
            // new objects on each pass would lose every change.
            dependencyResolvers.ForEach(resolver => resolver(tuningState,  tuningProposal, platformInformation, mailboxAccess));
            foreach (var originalControl in originalControls)
            {
                // Controls are matched by id with a linear search, so the comparison costs the
                // number of controls squared. With duplicate ids, only the first match is
                // compared.
                var controlInTuningState = tuningState.FirstOrDefault(v => v.ControlId == originalControl.ControlId);

                // Only Proposed and Enabled count as changes. Changes to RebootRequired or
                // Settable made by resolvers are not reported in the returned list.
                if (controlInTuningState != null && (controlInTuningState.Proposed != originalControl.Proposed || controlInTuningState.Enabled != originalControl.Enabled))
                {
                    dependencyList.Add(
                        new DependencyItem() 
                        { 
                            ControlId = controlInTuningState.ControlId, 
                            Value = controlInTuningState.Proposed, 
                            Enabled = controlInTuningState.Enabled
                        });
                }
            }

            return dependencyList;
        }

        /// <summary>
        /// Makes a detached snapshot so that later changes to the live control do not alter the
        /// copy. Only the listed fields are carried over, and SupportedValues and AtBoot are left
        /// unset.
        /// </summary>
        internal static ProposableTuningControl CopyComparableTuningControls(ProposableTuningControl control)
        {
            return new ProposableTuningControl
            {
                ControlId = control.ControlId,
                Default = control.Default,
                Proposed = control.Proposed,
                Enabled = control.Enabled,
                Settable = control.Settable
            };
        }

        /// <summary>
        /// Resets Enabled before resolution so that each call starts from scratch, instead of
        /// keeping disables left by a previous call.
        /// </summary>
        internal static void SetAllEnabled(IEnumerable<ProposableTuningControl> tuningState)
        {
            foreach (var control in tuningState)
            {
                if (!realTimeMemoryControls.Contains(control.ControlId))
                {
                    control.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Sets a forced value and locks the control. An id not present in tuningState is ignored.
        /// </summary>
        internal static void SetDisabled(IEnumerable<ProposableTuningControl> tuningState, uint controlId, decimal newValue)
        {
            var controlInTuningState = tuningState.FirstOrDefault(v => v.ControlId == controlId);

            if (controlInTuningState != null)
            {
                controlInTuningState.Proposed = newValue;
                controlInTuningState.Enabled = false;
            }
        }

        /// <summary>
        /// Applies the single-id overload to each id in turn; ids missing from tuningState are
        /// skipped.
        /// </summary>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds)
        {
            foreach (var controlId in controlIds)
            {
                SetDisabledDefault(tuningState, controlId);
            }
        }

        /// <summary>
        /// Reverts the control to its Default and disables it, which is how most resolvers express
        /// "this control cannot be changed".
        /// </summary>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, uint controlId)
        {
            var controlInTuningState = tuningState.FirstOrDefault(v => v.ControlId == controlId);

            if (controlInTuningState != null)
            {
                controlInTuningState.Proposed = controlInTuningState.Default;
                controlInTuningState.Enabled = false;
            }
        }

        /// <summary>
        /// Reads the proposed turbo ratios in core-count order. The result can be shorter than
        /// turboCoreRatios, but never longer.
        /// </summary>
        internal static decimal[] PopulateRatioArray(IEnumerable<ProposableTuningControl> tuningState)
        {
            var ratioArray = new decimal[turboCoreRatios.Length];
            int ratioCount;

            for (ratioCount = 0; ratioCount < turboCoreRatios.Length; ratioCount++)
            {
                var ratio = tuningState.FirstOrDefault(v => v.ControlId == turboCoreRatios[ratioCount]);
                // Stops at the first missing control, so a gap shortens the array. For example, if
                // the controls for core counts one to four exist but the fifth does not, the
                // result has four entries even when later controls exist.
                if (null == ratio)
                {
                    break;
                }

                ratioArray[ratioCount] = ratio.Proposed;
            }

            // Copies only the entries filled so far, so callers can use the array's Length as the
            // number of contiguous ratios found.
            var scaledRatioArray = new decimal[ratioCount];
            Array.Copy(ratioArray, scaledRatioArray, ratioCount);

            return scaledRatioArray;
        }

        /// <summary>
        /// Writes position i back to turboCoreRatios[i], so ratioArray must follow the same
        /// core-count order that PopulateRatioArray produced.
        /// </summary>
        internal static void ProposeRatioArray(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            for (var i = 0; i < ratioArray.Length; i++)
            {
                var ratio = tuningState.FirstOrDefault(v => v.ControlId == turboCoreRatios[i]);
                var supportedValues = ratio.SupportedValues.ToList();

                if (ratio != null)
                {
                    // A value the control cannot take is replaced by its highest supported value
                    // rather than the nearest one. For example, 47 with supported values 40 to 45
                    // becomes 45.
                    if (supportedValues.Contains(ratioArray[i]))
                    {
                        ratio.Proposed = ratioArray[i];
                    }
                    else
                    {
                        ratio.Proposed = supportedValues.Max();
                    }
                }
            }
        }

        /// <summary>
        /// Flags a reboot when a ratio is proposed above its boot value. A ratio equal to or below
        /// its boot value has the flag cleared.
        /// </summary>
        internal static void ProposeRatioArrayRebootProperty(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            for (var i = 0; i < ratioArray.Length; i++)
            {
                var ratio = tuningState.FirstOrDefault(v => v.ControlId == turboCoreRatios[i]);

                if (ratio != null)
                {
                    if (ratio.Proposed > ratio.AtBoot)
                    {
                        ratio.RebootRequired = true;
                    }
                    else
                    {
                        ratio.RebootRequired = false;
                    }
                }
            }
        }

        /// <summary>
        /// Makes the array non-increasing on both sides of index lowestProposed, keeping that entry
        /// as the anchor. Example: [40, 38, 42, 36] with anchor 1 gives [40, 38, 38, 36] and
        /// returns true. lowestProposed must be a valid index in the array.
        /// </summary>
        internal static bool EnforceRatioArray(decimal[] ratioArray, uint lowestProposed)
        {
            // A single ratio, or none, has no neighbours to order, so nothing changes.
            if (ratioArray.Length < 2)
            {
                return false;
            }

            bool modified = false;

            // work down the array until the lowest proposed value is reached. If a value is lower than the original
            // lowest proposed, raise it to the same value.
            for (uint i = lowestProposed; i > 0; i--)
            {
                if (ratioArray[i - 1] < ratioArray[i])
                {
                    ratioArray[i - 1] = ratioArray[i];
                    modified = true;
                }
            }

            // work up the array after the lowest proposed value. Any value greater than the original lowest proposed value will
            // be lowered to it.
            for (uint i = lowestProposed; i < ratioArray.Length - 1; i++)
            {
                if (ratioArray[i + 1] > ratioArray[i])
                {
                    ratioArray[i + 1] = ratioArray[i];
                    modified = true;
                }
            }

            return modified;
        }

        /// <summary>
        /// On Skylake and CoffeeLake a per-core ratio may not exceed the one-core turbo ratio.
        /// Proposing a higher per-core value lifts that turbo ratio to meet it.
        /// </summary>
        internal static void PerCoreTuneValues(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
             bool isProcessorFamily9thGeneration = platformInformation.ProcessorFamily == ProcessorFamily.Skylake ||
                platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake;

            if (!isProcessorFamily9thGeneration)
            {
                return;
            }

            foreach (var proposal in tuningProposal)
            {
                ProposableTuningControl activeRatio;
                // Only proposals for per-core ratios are considered here; the loop skips every
                // other proposal.
                if (perCoreRatios.Contains(proposal.ControlId))
                {
                    activeRatio = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.Core0Ratio.ControlId);
                    if (null != activeRatio && activeRatio.Proposed < proposal.ProposedValue)
                    {
                        // Lifts the turbo ratio to the highest supported value not above the
                        // per-core proposal. For example, a turbo ratio of 45 with a proposal of
                        // 47 and supported values up to 46 becomes 46.
                        activeRatio.Proposed = activeRatio.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                    }
                }
            }
        }


        /// <summary>
        /// Groups the active core ratios into turbo ratio limit ranges when a core ratio is proposed
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void TRLTuneValue(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // The grouping runs only for CoffeeLake. Exceptions are caught below, so a missing
            // control or an empty value set stops the grouping partway through and leaves the
            // changes made so far.
            bool isProcessorFamily10thGeneration = platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake;

            if (!isProcessorFamily10thGeneration)
            {
                return;
            }
            try
            {
                foreach (var proposal in tuningProposal)
                {
                    if (turboCoreRatios.Contains(proposal.ControlId))
                    {
                        // Collects the proposed value of every turbo ratio control. The array was
                        // trimmed to the core count on this family, so there is one entry per
                        // physical core.
                        var ratioArray = new List<decimal>();
                        foreach (var control in turboCoreRatios)
                        {
                            var activeRatio = tuningState.FirstOrDefault(v => v.ControlId == control);
                            ratioArray.Add(activeRatio.Proposed);
                        }

                        var totalCores = (int)platformInformation.NumPhysicalCores;
                        // Holds, for each group of equal ratios, the last core count in that
                        // group. Slots that are not used keep 255 and are never read, because the
                        // group loop below stops once every core is covered.
                        var coreIndexes = new int[] { 1, 255, 255, 255, 255, 255, 255, 255, 255, 255 };

                        // This loop calculates the staring index of core for which a ratio changes
                        int index = 0;
                        // Records each position where the ratio changes. Example with six cores
                        // and ratios [50, 50, 48, 48, 48, 46]: changes at 2 and 5, so coreIndexes
                        // becomes [2, 5, 6, 255, ...] after the closing entry is added.
                        for (int i = 1; i <= totalCores - 1; i++)
                        {
                            if (ratioArray[i - 1] != ratioArray[i])
                            {
                                coreIndexes[index] = i;
                                index++;

                                // Caps the number of groups at eight. The eighth group is closed
                                // at totalCores, so all remaining cores share the eighth value.
                                if (index == 7)
                                {
                                    coreIndexes[index] = totalCores;
                                    break;
                                }
                            }
                        }
                        // Closes the last group at the total core count, so the final group
                        // reaches the last core. When the cap above was hit, this writes the same
                        // value into the same slot again.
                        coreIndexes[index] = totalCores;
                        // Keeps one value per run of equal ratios, in order. [50, 50, 48, 48, 48,
                        // 46] gives [50, 48, 46], and a return to an earlier value such as [50,
                        // 48, 50] stays as three entries.
                        var filteredList = new List<decimal>();
                        for (int j = 0; j < ratioArray.Count; j++)
                        {
                            if (j == 0)
                            {
                                filteredList.Add(ratioArray[j]);
                            }
                            else if (ratioArray[j - 1] != ratioArray[j])
                            {
                                filteredList.Add(ratioArray[j]);
                            }
                        }

                        // this loop calculates the max ratio of the ring grouping ratios of core, at each stage
                        // Corridx tell the Core Ratio to be programmed
                        var corridx = 1;
                        // For group i, every core count from corridx up to coreIndexes[i-1] is set
                        // to that group's value. In the example, counts 1 and 2 get 50, counts 3
                        // to 5 get 48 and count 6 gets 46, then corridx reaches 7 and the loop
                        // ends.
                        for (int i = 1; i <= 8; i++)
                        {
                            if (corridx > platformInformation.NumPhysicalCores)
                            {
                                break;
                            }

                            // j is a one-based active core count, which GetActiveCoreControlID
                            // maps to the matching turbo ratio control.
                            for (int j = corridx; j <= coreIndexes[i - 1]; j++)
                            {
                                var activeRatio = tuningState.FirstOrDefault(v => v.ControlId == GetActiveCoreControlID(j));
                                // Each ratio is snapped to its highest supported value not above
                                // the group value, so a group value the control does not support
                                // is lowered rather than applied exactly.
                                activeRatio.Proposed = activeRatio.SupportedValues.Where(v => v <= filteredList[i - 1]).Max();
                                corridx++;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are only logged, and the remaining resolvers still run on whatever values
                // were set.
                Log.LogInformation("Error while TRL dependency" + exception.Message.ToString());
            }
           
        }

        /// <summary>
        /// Runs only for a proposal of the one-core turbo ratio on Skylake or CoffeeLake. The
        /// proposed value is taken from the proposal, not from the possibly adjusted tuning state.
        /// </summary>
        internal static void ActiveCoreTuneValues(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // When the first active core ratio is proposed, every per core ratio is brought down to the
            // highest supported value that does not exceed the proposed active core ratio

            bool isProcessorFamily9thGeneration = platformInformation.ProcessorFamily == ProcessorFamily.Skylake ||
                platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake;


            if (!isProcessorFamily9thGeneration)
            {
                return;
            }

            foreach (var proposal in tuningProposal)
            {
                if (proposal.ControlId == TuningControlDataContainers.Core0Ratio.ControlId)
                {
                    var activeRatio = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.Core0Ratio.ControlId);
                    var perCoreRatio = tuningState.FirstOrDefault(v => v.ControlId == perCoreRatios[0]);
                  
                    // The rewrite is skipped only when the proposal matches the turbo ratio's
                    // active value and the first per-core ratio is also unchanged from its active
                    // value, so re-proposing the current setting leaves per-core values alone.
                    if (activeRatio.Active != proposal.ProposedValue || perCoreRatio.Active != perCoreRatio.Proposed)
                    {
                        foreach (uint control in perCoreRatios)
                        {
                            var item = tuningState.FirstOrDefault(v => v.ControlId == control);
                            item.Proposed = item.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When SvidDisable is proposed as 0, the SVID voltage override is reset to default and
        /// disabled.
        /// </summary>
        internal static void HaswellSvidControlDisable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var svidDisable = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.SvidDisable.ControlId);

            if (null != svidDisable && svidDisable.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, TuningControlDataContainers.SvidVoltageOverride.ControlId);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity", 
            Justification = "voltage offsets and modes should have been checked differently than this")]
        internal static void HaswellVoltageDefaultMode(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Applies to Broadwell and later. For each voltage domain it decides whether the mode
            // control is usable, based on overclocking, turbo, the override value and domain ratio
            // locks.
            if (platformInformation.ProcessorFamily >= ProcessorFamily.Broadwell)
            {
                // Each tuple holds the mailbox domain, the mode control id and the override
                // control id, in that order.
                var haswellVoltageTuples = new Tuple<MailboxDomain, uint, uint>[]
                { 
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Core, TuningControlDataContainers.CoreVoltageMode.ControlId, TuningControlDataContainers.CoreVoltageOverride.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Pch, TuningControlDataContainers.PchVoltageMode.ControlId, TuningControlDataContainers.PchOverride.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Atom, TuningControlDataContainers.CpuSaVoltageMode.ControlId, TuningControlDataContainers.CpuSaOverride.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Ring, TuningControlDataContainers.CpuGtVoltageMode.ControlId, TuningControlDataContainers.CpuGtOverride.ControlId)
                };

                // Same layout, but the third item is the voltage target control id instead of the
                // override.
                var haswellVoltageTargetTuples = new Tuple<MailboxDomain, uint, uint>[]
                { 
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Core, TuningControlDataContainers.CoreVoltageMode.ControlId, TuningControlDataContainers.CoreVoltageTarget.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Pch, TuningControlDataContainers.PchVoltageMode.ControlId, TuningControlDataContainers.PchVoltageTarget.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Atom, TuningControlDataContainers.CpuSaVoltageMode.ControlId, TuningControlDataContainers.CpuSaVoltageTarget.ControlId),
                    new Tuple<MailboxDomain, uint, uint>(MailboxDomain.Ring, TuningControlDataContainers.CpuGtVoltageMode.ControlId, TuningControlDataContainers.CpuGtVoltageTarget.ControlId)
                };

                foreach (Tuple<MailboxDomain, uint, uint> item in haswellVoltageTuples)
                {
                    // The local named mode holds the override control (Item3) and the one named
                    // target holds the mode control (Item2); the branches below act on the mode
                    // control according to the override's value.
                    var mode = tuningState.FirstOrDefault(v => v.ControlId == item.Item3);
                    var target = tuningState.FirstOrDefault(v => v.ControlId == item.Item2);

                    // Without overclocking, and with no reboot pending on the mode control, both
                    // the mode and the override are returned to their defaults and disabled.
                    if (null != target  && !target.RebootRequired && !platformInformation.OverclockingIsEnabled)
                    {
                        SetDisabledDefault(tuningState, item.Item2);
                        SetDisabledDefault(tuningState, item.Item3);
                    }
                    else if (null != mode && null != target)
                    {
                        // An override proposed as 0 forces the mode control to 0 and disables it.
                        if (mode.Proposed == DisabledValue)
                        {
                            target.Enabled = false;
                            target.Proposed = 0;
                            SetDisabled(tuningState, item.Item2, target.Proposed);
                        }
                        else if (mode.Proposed == EnabledValue && !platformInformation.TurboIsEnabled)
                        {
                            // With the override at 1 and turbo off, the mode control ends up
                            // proposed as 1 and disabled, because SetDisabled clears Enabled
                            // again.
                            target.Enabled = true;
                            SetDisabled(tuningState, item.Item2, EnabledValue);
                        }
                        else
                        {
                            // Both the override and the mode control are present but neither
                            // earlier case matched. A locked domain still pins the mode control at
                            // 1 and disables it.
                            Contract.Assert(domainRatioLocked.ContainsKey(item.Item1), "Domain ratio locked collection must contain a value for the provided domain");
                            if (domainRatioLocked[item.Item1])
                            {
                                SetDisabled(tuningState, item.Item2, EnabledValue);
                            }
                        }
                    }
                }

                // The second pass resets the voltage targets under the same no-overclocking,
                // no-reboot condition, checked on the mode control of each domain.
                foreach (Tuple<MailboxDomain, uint, uint> item in haswellVoltageTargetTuples)
                {
                    var target = tuningState.FirstOrDefault(v => v.ControlId == item.Item2);

                    if (null != target && !target.RebootRequired && !platformInformation.OverclockingIsEnabled)
                    {
                        SetDisabledDefault(tuningState, item.Item3);
                    }
                }
            }
        }
        /// <summary>
        /// Without overclocking, the graphics ratio limit is reset unless it needs a reboot. The
        /// graphics voltage target offset is reset whether or not a reboot is needed.
        /// </summary>
        internal static void HaswellGraphicsRatioLimit(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var graphicsNormalRatioLimit = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.GraphicsNormalRatioLimit.ControlId);
            var graphicsVoltageTargetOffset = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.GraphicsVoltageTargetOffset.ControlId);

            if (null != graphicsNormalRatioLimit && !graphicsNormalRatioLimit.RebootRequired && !platformInformation.OverclockingIsEnabled)
            {
                SetDisabledDefault(tuningState, graphicsNormalRatioLimit.ControlId);
            }

            if (null != graphicsVoltageTargetOffset && !platformInformation.OverclockingIsEnabled)
            {
                SetDisabledDefault(tuningState, graphicsVoltageTargetOffset.ControlId);
            }
        }

        /// <summary>
        /// Resets the core voltage offset when the core voltage override is changed
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void TurboVoltageOverride(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Any override value other than the default resets the core voltage offset, so the
            // override and the offset are not both changed at once.
            var coreVoltageOverride = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreVoltageOverride.ControlId);

            if (null != coreVoltageOverride && coreVoltageOverride.Proposed != coreVoltageOverride.Default)
            {
                SetDisabledDefault(tuningState, TuningControlDataContainers.CoreVoltageOffset.ControlId);
            }
        }

        /// <summary>
        /// Keeps the turbo ratios non-increasing around the ratio the user changed, applies the
        /// minimum clock ratio override, and sets reboot flags. It skips all of this when the turbo
        /// time limit window is enabled.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Turbo ratio controls need to be done differently than this")]
        internal static void TurboRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // An empty array means the first turbo ratio control is absent, so there is nothing to
            // order.
            var ratioArray = PopulateRatioArray(tuningState);
            if (!ratioArray.Any())
            {
                return;
            }

            // A deferred query: it re-reads tuningProposal each time Any or Min is called below.
            var changedCoreRatios = from v in tuningProposal
                                    where turboCoreRatios.Contains(v.ControlId)
                                    select v.ControlId;

            var minClockRatioOverride = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.MinimumClockRatioOverride.ControlId);
            var turboRatio = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.Core0Ratio.ControlId);
            var modified = false;

            var turboTimeLimitWindow = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.TurboTimeLimitWindow.ControlId);
            var turboEnable = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.TurboEnable.ControlId);
          
            uint lowestIndex = 0;
            
            // An enabled turbo time limit window leaves the ratios exactly as proposed.
            if (null != turboTimeLimitWindow && turboTimeLimitWindow.Enabled)
            {
                return;
            }

            if (changedCoreRatios.Any())
            {
                // Takes the position in turboCoreRatios of the smallest proposed control id as the
                // anchor. With no turbo ratio proposal the anchor stays at 0.
                lowestIndex = (uint)turboCoreRatios.ToList().IndexOf(changedCoreRatios.Min());
            }

            // Picks one neighbour of the anchor to test against the minimum override: position 1
            // when the anchor is 0, otherwise position 0.
            uint highestIndex = (lowestIndex == 0) ? (uint)1 : 0;

            // determine if a request to read an array value from the proposal list stradles any locked ratios
            if (((null != minClockRatioOverride && ratioArray.Length > 1) && ((ratioArray[lowestIndex] < minClockRatioOverride.Proposed) || (ratioArray[highestIndex] < minClockRatioOverride.Proposed))) || !platformInformation.OverclockingIsEnabled)
            {
                // stradling locked ratio, force every entry in the array to the same value based on the lowest it can be without violating the locked parameter
                for (int i = 0; i < ratioArray.Count(); i++)
                {
                    // Every ratio takes the anchor's value. For example, [45, 44, 43] with anchor
                    // 1 becomes [44, 44, 44] before being snapped to the supported values.
                    ratioArray[i] = ratioArray[lowestIndex];
                }

                ProposeRatioArray(tuningState, ratioArray);
                modified = true;
            }
            else
            {
                // Only writes the array back when EnforceRatioArray actually changed something.
                if (EnforceRatioArray(ratioArray, lowestIndex))
                {
                    ProposeRatioArray(tuningState, ratioArray);
                    modified = true;
                }
            }

            // When the ratio array was rewritten and the one-core ratio differs from its active
            // value, Skylake and CoffeeLake pull every per-core ratio down to the largest
            // supported value not above it.
            if (modified && turboRatio.Active != turboRatio.Proposed)
            {
                var isProcessorFamily9thGeneration = platformInformation.ProcessorFamily == ProcessorFamily.Skylake ||
                    platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake;

                if (isProcessorFamily9thGeneration)
                {
                    foreach (uint control in perCoreRatios)
                    {
                        var item = tuningState.FirstOrDefault(v => v.ControlId == control);
                        item.Proposed = item.SupportedValues.Where(v => v <= turboRatio.Proposed).Max();
                    }
                }
            }

            // On families other than Sandybridge, with turbo on and overclocking off, and when the
            // turbo enable control is settable, each ratio is flagged to need a reboot when it
            // rises above its boot value.
            if (platformInformation.ProcessorFamily != ProcessorFamily.Sandybridge &&
                platformInformation.TurboIsEnabled && !platformInformation.OverclockingIsEnabled)
            {
                if (null != turboEnable && turboEnable.Settable)
                {
                    ProposeRatioArrayRebootProperty(tuningState, ratioArray);
                }
            }

            // Resolves a conflict between the one-core turbo ratio and the minimum clock ratio
            // override. Which side gives way depends on whether the user proposed a turbo ratio.
            if (null != minClockRatioOverride && minClockRatioOverride.Settable)
            {
                // Compares against the override's proposed value, which earlier resolvers in this
                // call may already have set.
                if (turboRatio.Proposed < minClockRatioOverride.Proposed)
                {
                    if (changedCoreRatios.Any())
                    {
                        // User is proposing a turbo ratio limited by a min ratio limit. set the max value based on min limit
                        minClockRatioOverride.Proposed = minClockRatioOverride.SupportedValues.Where(v => v <= turboRatio.Proposed).Max();
                    }
                    else
                    {
                        // No turbo ratio was proposed, so raise the turbo ratios to a value greater than or
                        // equal to the mrt setting.
                        turboRatio.Proposed = turboRatio.SupportedValues.FirstOrDefault(v => v >= minClockRatioOverride.Proposed);
                        // FirstOrDefault depends on SupportedValues being in ascending order to
                        // give the smallest value at or above the override. If none qualifies it
                        // gives 0, and every ratio is then set to that value.
                        for (int i = 0; i < ratioArray.Count(); i++)
                        {
                            ratioArray[i] = turboRatio.Proposed;
                        }

                        ProposeRatioArray(tuningState, ratioArray);
                    }
                }
            }

        }

        /// <summary>
        /// Keeps the uncore multiplier at least memory multiplier times r, where r depends on the
        /// processor model. Either the uncore value is raised or the memory value is lowered; the
        /// result is not snapped to SupportedValues.
        /// </summary>
        internal static void EnforceUncoreToMemoryMultiplierRatio(
            ProposableTuningControl uncoreMultiplier, 
            ProposableTuningControl memoryMultiplier,
            bool useMemoryMultiplier,
            ProcessorModel processorModel)
        {
            decimal r;
            // r is 2.0 for HaswellE, 1.5 for the three listed Haswell models, and 1.0 for any
            // other model.
            switch (processorModel)
            {
                case ProcessorModel.HaswellE:
                    // ratio is multiplied by 2.0
                    r = 2.0m;
                    break;
                case ProcessorModel.HaswellDt:
                case ProcessorModel.HaswellHalo:
                case ProcessorModel.HaswellUllt:
                    // ratio is multiplied by 1.5
                    r = 1.5m;
                    break;

                default:
                    // ratio is multiplied by a (constant) gear 1 ratio
                    r = 1.0m;
                    break;
            }

            // Memory leads: for HaswellE with memory 20, the uncore minimum is 40, so an uncore
            // value of 35 becomes 40.
            if (useMemoryMultiplier)
            {
                // If variable used to enforce is the memory multiplier
                var minClockRatio = memoryMultiplier.Proposed * r;

                if (uncoreMultiplier.Proposed < minClockRatio)
                {
                    // Memory Multiplier * r > UncoreMultiplier
                    uncoreMultiplier.Proposed = minClockRatio;
                }
            }
            else
            {
                // Uncore leads: for HaswellE with uncore 30, the memory maximum is 15, so a memory
                // value of 18 becomes 15. With r of 1.5 the limit can have a fraction, such as 30
                // / 1.5 = 20.
                var maxMemoryMultiplier = uncoreMultiplier.Proposed * (1.0m / r);

                if (memoryMultiplier.Proposed > maxMemoryMultiplier)
                {
                    // Memory Multiplier * r > UncoreMultiplier
                    memoryMultiplier.Proposed = maxMemoryMultiplier;
                }
            }
        }

        /// <summary>
        /// Works only when both controls exist. The later of the uncore and memory proposals, by
        /// order in tuningProposal, decides which side is adjusted.
        /// </summary>
        internal static void UncoreToMemoryMultiplier(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            // Attempting to enforce DDR ratio vs Uncore ratio is not meaningful unless
            // memory is controllable.
            var uncoreMultiplier = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.UncoreRatio.ControlId);
            var memoryMultiplier = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.MemMultiDRatio.ControlId);

            if (uncoreMultiplier != null && memoryMultiplier != null)
            {
                // Obtain the most recent proposal,
                var lastProposal = tuningProposal.LastOrDefault(v => (v.ControlId == TuningControlDataContainers.UncoreRatio.ControlId ||
                                                                     v.ControlId == TuningControlDataContainers.MemMultiDRatio.ControlId));
                // If the uncore ratio was proposed last, memory is lowered to fit it; otherwise
                // the uncore ratio is raised to fit memory.
                if (lastProposal.ControlId == TuningControlDataContainers.UncoreRatio.ControlId)
                {
                    EnforceUncoreToMemoryMultiplierRatio(
                        uncoreMultiplier, 
                        memoryMultiplier, 
                        false, 
                        platformInformation.ProcessorModel);
                }
                else
                {
                    EnforceUncoreToMemoryMultiplierRatio(
                        uncoreMultiplier, 
                        memoryMultiplier, 
                        true,
                        platformInformation.ProcessorModel);
                }
            }
        }

        /// <summary>
        /// Checks the dependency of Handles the dependency logic for Turbo Enable control
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void TurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Proposed values in the tuning state take priority over the platform's current EIST
            // and turbo state, so a proposal to switch either on or off is judged on the proposal.
            var turboEnable = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.TurboEnable.ControlId);
            var eistEnable = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.EistEnable.ControlId);

            var turboIsEnabled = platformInformation.TurboIsEnabled;
            var eistIsEnabled = platformInformation.EistIsEnabled;

            // EIST counts as on only when its control is proposed as exactly 1.
            if (eistEnable != null)
            {
                eistIsEnabled = eistEnable.Proposed == EnabledValue;
            }

            if (turboEnable != null)
            {
                turboIsEnabled = turboEnable.Proposed == EnabledValue;
            }

            // Turbo cannot stay on without EIST: turbo enable is forced to 0 and disabled, and the
            // turbo-dependent controls are then reset below.
            if (!eistIsEnabled)
            {
                SetDisabled(tuningState, TuningControlDataContainers.TurboEnable.ControlId, DisabledValue);
                turboIsEnabled = false;
            }

            // With turbo off, every turbo-dependent control goes back to its default and is
            // disabled, which undoes any ratio changes made earlier in this call.
            if (!turboIsEnabled)
            {
                SetDisabledDefault(tuningState, turboDependentItems);
            }
        }

        /// <summary>
        /// Checks the dependency between the current limit (IccMax) controls
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void IccMaxDependency(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Applies to KabyLake and later, judged by enum order.
            if (platformInformation.ProcessorFamily < ProcessorFamily.KabyLake)
            {
                return;
            }  

            // Without overclocking no current limit can change, so every one of them is reset and
            // the linking below is skipped.
            if (!platformInformation.OverclockingIsEnabled)
            {
                SetDisabledDefault(tuningState, iccMaxValue);
                return;
            }

            // Maps each current limit control to a mailbox reading. Controls with equal readings
            // are treated as linked. The pairings are fixed here, for example IccMaxGt is paired
            // with the ring reading and IccMaxRing with the core reading.
            var currentDictionary = new Dictionary<uint, uint>();
            currentDictionary.Add(TuningControlDataContainers.IccMaxIa.ControlId, mailboxAccess.ReadMailboxValue(MailboxFieldId.IaCurrentMax));
            currentDictionary.Add(TuningControlDataContainers.IccMaxAtom.ControlId, mailboxAccess.ReadMailboxValue(MailboxFieldId.AtomCurrentMax));
            currentDictionary.Add(TuningControlDataContainers.IccMaxGt.ControlId, mailboxAccess.ReadMailboxValue(MailboxFieldId.RingCurrentMax));
            currentDictionary.Add(TuningControlDataContainers.IccMaxGtsLiceSystemAgent.ControlId, mailboxAccess.ReadMailboxValue(MailboxFieldId.PchCurrentMax));
            currentDictionary.Add(TuningControlDataContainers.IccMaxRing.ControlId, mailboxAccess.ReadMailboxValue(MailboxFieldId.CoreCurrentMax));

            foreach (var proposal in tuningProposal)
            {
                if (iccMaxValue.Contains(proposal.ControlId))
                {
                    // Reads the mailbox value for the proposed control; every id in iccMaxValue
                    // has an entry, so a real reading is found.
                    var proposalCurrentVal = currentDictionary.FirstOrDefault(v => v.Key == proposal.ControlId).Value;

                    foreach (var control in iccMaxValue)
                    {
                        uint currentVal = currentDictionary.FirstOrDefault(u => u.Key == control).Value;
                        var item = tuningState.FirstOrDefault(v => v.ControlId == control);
                        // Copies the proposed value to every other current limit control with the
                        // same reading. For example, if the IA and core readings are both 5,
                        // proposing 100 for IccMaxIa also sets IccMaxRing to 100.
                        if ((item != null) && (proposal.ControlId != control) && (currentVal == proposalCurrentVal) && platformInformation.OverclockingIsEnabled)
                        {
                            item.Proposed = proposal.ProposedValue;
                        }
                    }
                }
            }        
        }

        /// <summary>
        /// Handles the dependency logic for software maximum ratio setting
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        [SuppressMessage("Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Complex conditional")]
        internal static void ProcessorMaxRatiotuning(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Keeps the software maximum ratio and the turbo ratios consistent in both directions:
            // a turbo ratio proposal moves the maximum, and a maximum ratio proposal moves the
            // ratios. Any exception is logged and ends the method.
            var softwareMaxRatioControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.ProcessorCoreRatio.ControlId);

            // Applies to Nehalem and later, and only when the software maximum ratio control
            // exists.
            if ((platformInformation.ProcessorFamily < ProcessorFamily.Nehalem) || (null == softwareMaxRatioControl))
            {
                return;
            }

            var activeRatio = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.MaximumNonTurboRatio.ControlId);

            // Max and Min mark the allowed range of the software maximum. An empty SupportedValues
            // throws here, outside the try block.
            var supportedValues = softwareMaxRatioControl.SupportedValues;
            var maximumsupportedmaxratio = supportedValues.Max();
            var minimumsupportedmaxratio = supportedValues.Min();

            try
            {
                // Keeps the turbo ratio controls that exist, in core-count order. If none exist,
                // the Last call throws and is caught below.
                var ratioArray = turboCoreRatios.Where(x => null != tuningState.FirstOrDefault(v => v.ControlId == x)).Select(x => tuningState.FirstOrDefault(v => v.ControlId == x)).ToList();
                var lastRatio = ratioArray.Last();
                var firstRatio = ratioArray.First();
                var proposals = tuningProposal as TuningProposal[] ?? tuningProposal.ToArray();
                // True when any proposal targets a turbo ratio that is present and has a non-zero
                // proposed value. In that case the turbo ratios drive the maximum, and a
                // simultaneous maximum ratio proposal is ignored.
                var isProposedValue = tuningProposal != null && proposals.Contains(x => ratioArray.FirstOrDefault(c => c.ControlId == x.ControlId) != null && ratioArray.FirstOrDefault(c => c.ControlId == x.ControlId).Proposed != 0);
                if (isProposedValue)
                {
                    if (lastRatio.Proposed <= maximumsupportedmaxratio && lastRatio.Proposed >= minimumsupportedmaxratio)
                    {
                        // The maximum follows the ratio for the highest core count. Out of range,
                        // it is clipped: with a range of 8 to 45, a ratio of 50 gives 45 and a
                        // ratio of 5 gives 8.
                        softwareMaxRatioControl.Proposed = lastRatio.Proposed;
                    }
                    else
                    {
                        // Not within supported ranges so adjust clipping as necessary
                        softwareMaxRatioControl.Proposed = lastRatio.Proposed >= maximumsupportedmaxratio ? maximumsupportedmaxratio : minimumsupportedmaxratio;
                    }
                }
                else if (proposals.Contains(x => x.ControlId == TuningControlDataContainers.ProcessorCoreRatio.ControlId))
                {
                    // If we are proposing a value for the software max ratio, we need
                    // to move the ratios accordingly.
                    if (softwareMaxRatioControl.Proposed < lastRatio.Proposed)
                    {
                        // Need to lower proposed core ratios
                        var lastItem = 1; // need to ignore instances where duplicate proposed values
                        // Counts runs of equal ratios starting from 1. Only ratios in the eighth
                        // run and later are set to the new maximum.
                        var lastProposedValue = firstRatio.Proposed;
                        foreach (var ctl in ratioArray)
                        {
                            if (lastProposedValue != ctl.Proposed)
                            {
                                lastItem++;
                            }

                            lastProposedValue = ctl.Proposed;

                            // Once eight runs have been counted, each remaining ratio in that run
                            // is set to the maximum; a later change pushes the count past 8 and
                            // stops the rewriting.
                            if (lastItem == 8)
                            {
                                ctl.Proposed = softwareMaxRatioControl.Proposed;
                            }
                        }

                        // If there are less than 8 ratios (for the number of cores), set the LFM to the proposed software max
                        if (lastItem < 8)
                        {
                            // With fewer than eight runs, only the highest core-count ratio is
                            // lowered. For example, [45, 45, 44, 43] with a maximum of 40 gives
                            // three runs, so 43 becomes 40 and the others stay.
                            lastRatio.Proposed = softwareMaxRatioControl.Proposed;
                        }
                    }
                    else
                    {
                        // Need to raise proposed core ratios
                        foreach (var ctl in ratioArray)
                        {
                            // A maximum at or above the last ratio lifts every lower ratio to it.
                            // For example, [45, 44, 38] with a maximum of 42 becomes [45, 44, 42].
                            if (softwareMaxRatioControl.Proposed > ctl.Proposed)
                            {
                                ctl.Proposed = softwareMaxRatioControl.Proposed;
                            }
                        }
                    }

                    // On CoffeeLake and Skylake, when the one-core ratio differs from its active
                    // value, every per-core ratio is set to the maximum exactly, without snapping
                    // to supported values.
                    if (platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake || platformInformation.ProcessorFamily == ProcessorFamily.Skylake)
                    {
                        if (firstRatio.Active != firstRatio.Proposed)
                        {
                            foreach (uint control in perCoreRatios)
                            {
                                var item = tuningState.FirstOrDefault(v => v.ControlId == control);
                                item.Proposed = softwareMaxRatioControl.Proposed;
                            }
                        }
                    }

                    // The maximum non-turbo ratio is lowered to the new maximum only when it is
                    // below that control's active value, not its proposed value.
                    if (null != activeRatio && softwareMaxRatioControl.Proposed < activeRatio.Active)
                    {
                        activeRatio.Proposed = softwareMaxRatioControl.Proposed;
                    }
                }
            }
            catch (Exception exception)
            {
                // Logged only; the resolvers after this one still run.
                Log.LogInformation("Error while max ratio dependency" + exception.Message.ToString());
            }
        }

        /// <summary>
        /// Checks the dependency of same VR/domain address controls
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void SameAdressVRDependency(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Applies to Haswell and later. Controls of the same kind whose domains give the same
            // mailbox reading are treated as sharing one voltage regulator.
            if (platformInformation.ProcessorFamily < ProcessorFamily.Haswell)
            {
                return;
            }

            // Reads one value per domain. The system agent controls map to the Atom domain through
            // GetControlMailboxDomain.
            var currentDictionary = new Dictionary<MailboxDomain, uint>();
            currentDictionary.Add(MailboxDomain.Core, mailboxAccess.ReadMailboxValue(MailboxFieldId.CoreCurrentMax));
            currentDictionary.Add(MailboxDomain.Pch, mailboxAccess.ReadMailboxValue(MailboxFieldId.PchCurrentMax));
            currentDictionary.Add(MailboxDomain.Atom, mailboxAccess.ReadMailboxValue(MailboxFieldId.AtomCurrentMax));
            currentDictionary.Add(MailboxDomain.Ring, mailboxAccess.ReadMailboxValue(MailboxFieldId.RingCurrentMax));

            // Each proposal is matched to at most one group: override first, then target, then
            // mode.
            foreach (var proposal in tuningProposal)
            {
                if (voltageOverride.Contains(proposal.ControlId))
                {
                    ProposeSameVRControl(tuningState, proposal, currentDictionary, voltageOverride);
                }
                else if (votageTargets.Contains(proposal.ControlId))
                {
                    ProposeSameVRControl(tuningState, proposal, currentDictionary, votageTargets);
                }
                else if (voltageModes.Contains(proposal.ControlId))
                {
                    ProposeSameVRControl(tuningState, proposal, currentDictionary, voltageModes);
                }
                else
                {
                    // This is not one of these controls, so go on with the next proposal
                    continue;
                }
            }
        }

        /// <summary>
        /// Enforese AVX ratio offset PBL requirement
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="proposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void AvxControls(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> proposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Applies to Skylake, CometLake and CoffeeLake only.
            var isSkylakeFamily = platformInformation.ProcessorFamily == ProcessorFamily.Skylake ||
                 platformInformation.ProcessorFamily == ProcessorFamily.CometLake ||
                 platformInformation.ProcessorFamily == ProcessorFamily.CoffeeLake;

            if (!isSkylakeFamily)
            {
                return;
            }

            // Without overclocking, both AVX offsets are reset to their defaults and disabled.
            if (!platformInformation.OverclockingIsEnabled)
            {
                SetDisabledDefault(tuningState, TuningControlDataContainers.AvxOffset2.ControlId);
                SetDisabledDefault(tuningState, TuningControlDataContainers.AvxOffset1.ControlId);
            }
        }

        /// <summary>
        /// Runs only when the all-core offset is proposed. An all-core value of -50 gives -0.05 for
        /// each per-core offset.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Added to avoid excessive cyclomatic complexity")]
        internal static void PerCoreVoltageOffset(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // The all-core offset is in mV, the per-core offsets in V.
            ProposePerCoreValues(tuningState, tuningProposal, TuningControlDataContainers.CoreVoltageOffset.ControlId, perCoreVoltageOffsetRatios, 1000);
        }

        /// <summary>
        /// The all-core override is copied unchanged to the per-core targets, and the all-core mode
        /// is copied to each id in ControlIdHelper.ProcessorCoreVoltageMode. Each copy happens only
        /// when its all-core control was proposed.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity", 
            Justification = "Added to avoid excessive cyclomatic complexity")]
        internal static void PerCoreVoltageTarget(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            ProposePerCoreValues(tuningState, tuningProposal, TuningControlDataContainers.CoreVoltageOverride.ControlId, perCoreVoltageTargetRatios, 1);
            // The second call depends on the mode proposal independently of the first, so either
            // copy can happen without the other.
            ProposePerCoreValues(tuningState, tuningProposal, TuningControlDataContainers.CoreVoltageMode.ControlId, ControlIdHelper.ProcessorCoreVoltageMode, 1);
        }

        /// <summary>
        /// When an all-core control is proposed, proposes its value, divided into the per-core unit, to each per-core control
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="controlId">The all-core control</param>
        /// <param name="perCoreControls">The per-core controls it stands for</param>
        /// <param name="divisor">The all-core unit in per-core units</param>
        private static void ProposePerCoreValues(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, uint controlId, IEnumerable<uint> perCoreControls, decimal divisor)
        {
            // Copies the all-core control's current proposed value from the tuning state, which
            // earlier resolvers may have changed, rather than the raw proposal value.
            var allCoreControl = tuningState.FirstOrDefault(v => v.ControlId == controlId);
            if (null == allCoreControl || !tuningProposal.Contains(p => p.ControlId == controlId))
            {
                return;
            }

            foreach (uint control in perCoreControls)
            {
                var item = tuningState.FirstOrDefault(v => v.ControlId == control);
                if (null != item)
                {
                    // The result is not snapped to SupportedValues, so a per-core control can
                    // receive a value it does not list.
                    item.Proposed = allCoreControl.Proposed / divisor;
                }
            }
        }

        /// <summary>
        /// Keeps AvxOffset2 no greater than AvxOffset1, whichever of the two is proposed. The
        /// proposal's own value sets the bound.
        /// </summary>
        internal static void AVXRatio(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            foreach (var proposal in tuningProposal)
            {
                if (proposal.ControlId == TuningControlDataContainers.AvxOffset1.ControlId)
                {
                    var avxOffset1 = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.AvxOffset1.ControlId);
                    var avxOffset2 = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.AvxOffset2.ControlId);

                    if (null != avxOffset2 && null != avxOffset1 && avxOffset1.Proposed < avxOffset2.Proposed)
                    {
                        // Offset 1 dropped below offset 2: offset 2 takes its largest supported
                        // value not above the new offset 1. For example, offset 1 at 2 pulls
                        // offset 2 from 3 down to 2.
                        avxOffset2.Proposed = avxOffset2.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                    }
                }

                if (proposal.ControlId == TuningControlDataContainers.AvxOffset2.ControlId)
                {
                    var avxOffset1 = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.AvxOffset1.ControlId);
                    var avxOffset2 = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.AvxOffset2.ControlId);

                    if (null != avxOffset2 && null != avxOffset1 && avxOffset2.Proposed > avxOffset1.Proposed)
                    {
                        // Offset 2 raised above offset 1: offset 1 takes its largest supported
                        // value not above the proposed offset 2, so it can end up equal to offset
                        // 2.
                        avxOffset1.Proposed = avxOffset1.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                    }
                }

            }
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Propose a single new value to a VR control has been accepted, as well as the rest of its VR controls.
        /// If the values are not all the same, then the new proposed value will be accepted to all the other controls
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="proposal">Collection of proposed controls</param>
        /// <param name="dictionary">Dictionary of controls</param>
        /// <param name="voltageControlArray">Selected array of controls</param>
        private static void ProposeSameVRControl(IEnumerable<ProposableTuningControl> tuningState, TuningProposal proposal, Dictionary<MailboxDomain, uint> dictionary, IEnumerable<uint> voltageControlArray)
        {
            // currentVal is the mailbox reading of the proposed control's domain; other controls
            // with the same reading count as sharing its voltage regulator.
            var controlIdDomain = GetControlMailboxDomain(proposal.ControlId);
            var currentVal = dictionary.FirstOrDefault((KeyValuePair<MailboxDomain, uint> v) => v.Key == controlIdDomain).Value;
            var proposedVal = 0.0m;
            var allowSameMutableValues = true;
            // proposedVal ends up as the highest proposed value in the group, but it is only used
            // when every control found is still at its boot value.
            foreach (uint item in voltageControlArray)
            {
                var control = tuningState.FirstOrDefault(v => v.ControlId == item);
                if (null != control)
                {
                    // The maximum is taken before the boot check, so the loop can stop partway;
                    // the maximum is then not used.
                    proposedVal = Math.Max(proposedVal, control.Proposed);

                    // the values at boot need to be the same in order to set them all to be equal
                    if (control.AtBoot != control.Proposed)
                    {
                        allowSameMutableValues = false;
                        break;
                    }
                }
            }

            // No control in the group has moved from its boot value, so all of them get the
            // group's highest proposed value.
            if (allowSameMutableValues)
            {
                foreach (uint item in voltageControlArray)
                {
                    var control = tuningState.FirstOrDefault(v => v.ControlId == item);
                    if (null != control)
                    {
                        control.Proposed = proposedVal;
                    }
                }
            }
            else
            {
                // if the VR values are not equal to each other, then propose the same host domain
                // value to all the other VR controls in the same domain.  If the host domain value
                // is the same, propose the new value
                foreach (uint control in voltageControlArray)
                {
                    // At least one control has moved from its boot value, so only controls whose
                    // domain reading matches the proposed one are changed.
                    var controlIdDomain2 = GetControlMailboxDomain(control);
                    var currentVal2 = dictionary.FirstOrDefault((KeyValuePair<MailboxDomain, uint> u) => u.Key == controlIdDomain2).Value;
                    var item = tuningState.FirstOrDefault(v => v.ControlId == control);

                    // Example: core and graphics both read 3 and PCH reads 1. Proposing 1.2 for
                    // the core override sets the graphics override to 1.2 and leaves the PCH
                    // override unchanged.
                    if ((item != null) && (proposal.ControlId != control) && (currentVal2 == currentVal))
                    {
                        item.Proposed = proposal.ProposedValue;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each voltage override, target and mode id to its mailbox domain; the system agent
        /// ids map to Atom.
        /// </summary>
        private static MailboxDomain GetControlMailboxDomain(uint controlId)
        {
            switch (controlId)
            {
                // Core voltage
                case TuningControlDataContainers.CoreVoltageOverride.ControlId:
                case TuningControlDataContainers.CoreVoltageTarget.ControlId:
                case TuningControlDataContainers.CoreVoltageMode.ControlId:
                    return MailboxDomain.Core;

                // Pch voltage
                case TuningControlDataContainers.PchOverride.ControlId:
                case TuningControlDataContainers.PchVoltageMode.ControlId:
                case TuningControlDataContainers.PchVoltageTarget.ControlId:
                    return MailboxDomain.Pch;

                // System agent voltage
                case TuningControlDataContainers.CpuSaOverride.ControlId:
                case TuningControlDataContainers.CpuSaVoltageMode.ControlId:
                case TuningControlDataContainers.CpuSaVoltageTarget.ControlId:
                    return MailboxDomain.Atom;

                // Graphics voltage
                case TuningControlDataContainers.CpuGtVoltageMode.ControlId:
                case TuningControlDataContainers.CpuGtOverride.ControlId:
                case TuningControlDataContainers.CpuGtVoltageTarget.ControlId:
                    return MailboxDomain.Ring;

                // Any id not listed maps to Core, so it is grouped with the core readings.
                default:
                    return MailboxDomain.Core;
            }
        }

        /// <summary>
        /// Gets the turbo ratio control for the given number of active cores
        /// </summary>
        /// <param name="activeCores">Number of active cores</param>
        /// <returns>Control id of the matching turbo ratio</returns>
        private static uint GetActiveCoreControlID(int activeCores)
        {
            // activeCores is one-based: 1 gives Core0Ratio and 18 gives Core17Ratio.
            switch (activeCores)
            {
                case 1:
                    return TuningControlDataContainers.Core0Ratio.ControlId;
                case 2:
                    return TuningControlDataContainers.Core1Ratio.ControlId;
                case 3:
                    return TuningControlDataContainers.Core2Ratio.ControlId;
                case 4:
                    return TuningControlDataContainers.Core3Ratio.ControlId;
                case 5:
                    return TuningControlDataContainers.Core4Ratio.ControlId;
                case 6:
                    return TuningControlDataContainers.Core5Ratio.ControlId;
                case 7:
                    return TuningControlDataContainers.Core6Ratio.ControlId;
                case 8:
                    return TuningControlDataContainers.Core7Ratio.ControlId;
                case 9:
                    return TuningControlDataContainers.Core8Ratio.ControlId;
                case 10:
                    return TuningControlDataContainers.Core9Ratio.ControlId;
                case 11:
                    return TuningControlDataContainers.Core10Ratio.ControlId;
                case 12:
                    return TuningControlDataContainers.Core11Ratio.ControlId;
                case 13:
                    return TuningControlDataContainers.Core12Ratio.ControlId;
                case 14:
                    return TuningControlDataContainers.Core13Ratio.ControlId;
                case 15:
                    return TuningControlDataContainers.Core14Ratio.ControlId;
                case 16:
                    return TuningControlDataContainers.Core15Ratio.ControlId;
                case 17:
                    return TuningControlDataContainers.Core16Ratio.ControlId;
                case 18:
                    return TuningControlDataContainers.Core17Ratio.ControlId;
                // A count outside 1 to 18 falls back to the one-core control, so an out-of-range
                // index rewrites Core0Ratio.
                default:
                    return TuningControlDataContainers.Core0Ratio.ControlId;
            }
        }

        #endregion Private Methods

        #region Domain-Specific Methods

        /// <summary>
        /// Resolves any constraints placed on fusing by the reference clock ratio
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void RefClockRatioEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // A reference clock away from its default resets the core voltage offset and target,
            // moves the LLC dynamic periods control to at least 1, and enables the core voltage
            // override.
            var voltageControls = new uint[]
            { 
                TuningControlDataContainers.CoreVoltageOffset.ControlId,
                TuningControlDataContainers.CoreVoltageTarget.ControlId
            };

            ProposableTuningControl bitClock = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.BitClock.ControlId);

            // RefClockRatioDisable handles the opposite case. When the BitClock control exists,
            // exactly one of the two acts on each call.
            if (bitClock != null && bitClock.Proposed != bitClock.Default)
            {
                SetDisabledDefault(tuningState, voltageControls);
                
                var llcDynamicPeriods = tuningState.FirstOrDefault(v => v.ControlId==TuningControlDataContainers.LlcDynamicPeriods.ControlId);
                
                // Needs supported values; FirstOrDefault takes the first one at or above 1 in list
                // order, or 0 if none qualifies.
                if (llcDynamicPeriods != null && llcDynamicPeriods.Proposed < EnabledValue && llcDynamicPeriods.SupportedValues != null)
                {
                    llcDynamicPeriods.Enabled = true;
                    llcDynamicPeriods.Proposed = llcDynamicPeriods.SupportedValues.FirstOrDefault(v => v >= EnabledValue);
                }

                var adaptiveVoltageMode = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreVoltageOverride.ControlId);

                // Enables the core voltage override after the offset and target were disabled, so
                // a voltage setting remains available.
                if (adaptiveVoltageMode != null)
                {
                    adaptiveVoltageMode.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Resolves any constraints placed on fusing when the reference clock ratio is disabled
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void RefClockRatioDisable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // With the reference clock at its default, the LLC control is reset and disabled, and
            // the core voltage offset and target are enabled again.
            var voltageControls = new uint[]
            { 
                TuningControlDataContainers.CoreVoltageOffset.ControlId,
                TuningControlDataContainers.CoreVoltageTarget.ControlId
            };
           
            ProposableTuningControl bitClock = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.BitClock.ControlId);

            // ignore change if reference clock ratio is not supported.
            if (bitClock != null && bitClock.Proposed == bitClock.Default)
            {
                // The LLC control is reset here; resolvers running later can still disable the
                // voltage controls enabled below.
                SetDisabledDefault(tuningState, TuningControlDataContainers.LlcDynamicPeriods.ControlId);
          

                // Enables only controls that are present; missing ids are skipped.
                foreach (var control in voltageControls)
                {
                    var item = tuningState.FirstOrDefault(v => v.ControlId == control);

                     if (item != null)
                     {
                         item.Enabled = true;
                     }
                }
            }
        }

        /// <summary>
        /// Helper function to determine if the memory multiplier and clock ratio controls are in violation
        /// at 100 and 133 clock ratios
        /// </summary>
        /// <param name="memoryClockRatioControl">Memory clock ratio control</param>
        /// <param name="memoryMultiplierControl">Memory multiplier control</param>
        internal static void ProposeValidMemoryMultiplier(
            ProposableTuningControl memoryClockRatioControl, 
            ProposableTuningControl memoryMultiplierControl)
        {
            // Adjusts the multiplier after a clock ratio proposal. If no supported value meets the
            // limit, the multiplier is left unchanged.
            IEnumerable<decimal> adjustmentAvailableValues = null;
            var adjustmentRequired100 = 
                (memoryClockRatioControl.Proposed >= MemoryRatio100LowerTolerance) &&
                (memoryClockRatioControl.Proposed <= MemoryRatio100UpperTolerance);
            var adjustmentRequired133 =  
                (memoryClockRatioControl.Proposed >= MemoryRatio133LowerTolerance) && 
                (memoryClockRatioControl.Proposed <= MemoryRatio133UpperTolerance);

            // Example: clock ratio 1.0 with multiplier 12 raises the multiplier to the smallest
            // supported value of 14 or more.
            if (adjustmentRequired100 && 
                (memoryMultiplierControl.Proposed < LowestMultiplierAvailableAt100))
            {
                adjustmentAvailableValues = memoryMultiplierControl.SupportedValues.Where(v => v >= LowestMultiplierAvailableAt100);
                if (adjustmentAvailableValues.Any())
                {
                    memoryMultiplierControl.Proposed = adjustmentAvailableValues.Min();
                }
            }

            // Example: clock ratio 1.33 with multiplier 22 lowers the multiplier to the largest
            // supported value of 20 or less. The two bands are disjoint, so at most one adjustment
            // happens.
            if (adjustmentRequired133 && 
                (memoryMultiplierControl.Proposed > HighestMultiplierAvailableAt133))
            {
                adjustmentAvailableValues = memoryMultiplierControl.SupportedValues.Where(v => v <= HighestMultiplierAvailableAt133);
                if (adjustmentAvailableValues.Any())
                {
                    memoryMultiplierControl.Proposed = adjustmentAvailableValues.Max();
                }
            }
        }

        /// <summary>
        /// Helper function to determine if the memory multiplier and clock ratio controls are in violation
        /// at 100 and 133 clock ratios
        /// </summary>
        /// <param name="memoryClockRatioControl">Memory clock ratio control</param>
        /// <param name="memoryMultiplierControl">Memory multiplier control</param>
        internal static void ProposeValidMemoryClockRatio(
            ProposableTuningControl memoryClockRatioControl, 
            ProposableTuningControl memoryMultiplierControl)
        {
            // Adjusts the clock ratio after a multiplier proposal by moving to the other band,
            // keeping the multiplier as proposed.
            IEnumerable<decimal> adjustmentAvailableValues = Enumerable.Empty<decimal>();
            var adjustmentRequired100 = 
                (memoryClockRatioControl.Proposed >= MemoryRatio100LowerTolerance) &&
                (memoryClockRatioControl.Proposed <= MemoryRatio100UpperTolerance);
            var adjustmentRequired133 =  
                (memoryClockRatioControl.Proposed >= MemoryRatio133LowerTolerance) && 
                (memoryClockRatioControl.Proposed <= MemoryRatio133UpperTolerance);

            if (adjustmentRequired100 && 
                (memoryMultiplierControl.Proposed < LowestMultiplierAvailableAt100))
            {
                // A multiplier below 14 in the 100 band moves the clock ratio to a supported value
                // in the 133 band.
                adjustmentAvailableValues = memoryClockRatioControl.SupportedValues.Where(
                    v => (
                        (v >= MemoryRatio133LowerTolerance) 
                        && (v <= MemoryRatio133UpperTolerance)));
            }

            if (adjustmentRequired133 && 
                (memoryMultiplierControl.Proposed > HighestMultiplierAvailableAt133))
            {
                // A multiplier above 20 in the 133 band moves the clock ratio to a supported value
                // in the 100 band.
                adjustmentAvailableValues = memoryClockRatioControl.SupportedValues.Where(
                    v => (
                        (v >= MemoryRatio100LowerTolerance) && 
                        (v <= MemoryRatio100UpperTolerance)));
            }
            
            // First takes the first matching value in SupportedValues order. With no match, the
            // clock ratio stays as proposed.
            if (adjustmentAvailableValues.Any())
            {
                memoryClockRatioControl.Proposed = adjustmentAvailableValues.First();
            }
        }

        /// <summary>
        /// Resolves any constraints placed on the memory multipliers
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void MemoryMultiplierLimits(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Both controls must exist and be settable, and the proposals decide which of them
            // gives way.
            var memoryClockRatioControl = tuningState.FirstOrDefault( 
                v => v.ControlId == TuningControlDataContainers.MemoryClockRatio.ControlId);
            var memoryMultiplierControl = tuningState.FirstOrDefault(
                v => v.ControlId == TuningControlDataContainers.MemMultiDRatio.ControlId);
            if (
                (memoryMultiplierControl == null) ||
                (memoryClockRatioControl == null) )
            {
                return;
            }
            // If either control cannot be set, the pair is left as proposed.
            if (!memoryMultiplierControl.Settable ||
                !memoryClockRatioControl.Settable)
            {
                return;
            }

            // If both were proposed, the multiplier is adjusted first and the clock ratio is then
            // checked against the adjusted multiplier.
            if (tuningProposal.Any(v => v.ControlId == TuningControlDataContainers.MemoryClockRatio.ControlId))
            {
                ProposeValidMemoryMultiplier(memoryClockRatioControl, memoryMultiplierControl);
            }

            if (tuningProposal.Any(v => v.ControlId == TuningControlDataContainers.MemMultiDRatio.ControlId))
            {
                ProposeValidMemoryClockRatio(memoryClockRatioControl, memoryMultiplierControl);
            }
        }

        /// <summary>
        /// Resolves the detailed MSR access for TDP locking
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void NehalemTdpEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // A zero value cached from the package register resets the long duration power limit.
            var nehalemTdpControls = new uint[]
            { 
                TuningControlDataContainers.LongDurationPowerLimit.ControlId
            };

            // The value comes from the constructor, so this decision does not change between calls
            // on the same instance.
            if (nhmTdpEnable == 0)
            {
                SetDisabledDefault(tuningState, nehalemTdpControls);
            }
        }

        /// <summary>
        /// Resolves the detailed MSR access for TDC locking
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        internal static void NehalemTdcEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Decides whether the short duration power limit must be reset. The local named
            // turboEnableControl actually holds the turbo power limit control.
            var nehalemTdcControls = new uint[]
            { 
                TuningControlDataContainers.ShortDurationPowerLimit.ControlId
            };

            // When the turbo power limit control exists, its proposal decides: 0 means reset.
            var turboEnableControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.TurboPowerLimit.ControlId);

            bool siliconResetState = false;

            // The cached register value is used only when the control is absent, so the control
            // takes priority over the register.
            if (null != turboEnableControl)
            {
                siliconResetState = turboEnableControl.Proposed == DisabledValue;
            }
            else if (nhmTdcEnable == 0)
            {
                siliconResetState = true;
            }

            if (siliconResetState)
            {
                SetDisabledDefault(tuningState, nehalemTdcControls);
            }
        }

        /// <summary>
        /// Resolves the graphics core lock detailed MSR access.  If it is locked, then the graphics voltage
        /// and BREL voltage target must be disabled as they cannot be changed.  If it is not locked,
        /// but there is a difference between the proposed and the actual tuning controls, then the
        /// lock interface is exposed and must be settable.
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        internal static void SandybridgeGfxCoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Judges the graphics lock from the lock control when it exists, otherwise from the
            // cached register value.
            var gfxSandyIaTdpLockControls = new uint[]
            { 
                TuningControlDataContainers.CoreGtVoltageLimit.ControlId,
                TuningControlDataContainers.SandyBridgeGraphicsVoltageTargetOffset.ControlId
            };

            var gfxLockControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreGtVoltageLimitLock.ControlId);

            bool siliconResetState = false;

            // If the locked information is exposed on the platform, then determine what it is.
            if (null != gfxLockControl)
            {
                // Locked when the lock control's active value is 1; its proposed value is not
                // considered.
                siliconResetState = gfxLockControl.Active == EnabledValue;
            }
            else if (coreGfxTdpLockValue > 0)
            {
                // Lock information is not exposed. Check the BREL value to determine if the prepwork 
                // actions that were taken are still in place.
                siliconResetState = true;
                // With no lock control and a positive register value, the graphics voltage limit
                // and target offset are reset; this also happens when no graphics was detected,
                // since the value then stays 2.
                SetDisabledDefault(tuningState, gfxSandyIaTdpLockControls);
            }

            // If the value is locked, check for changes between the proposed and
            // locked values in the tuning state.  If there are no changes, then everything is fine.
            if (siliconResetState && null != gfxLockControl)
            {
                // While locked, any dependent control whose proposed value differs from its active
                // value makes the lock control settable and proposes unlocking it.
                foreach (uint control in gfxSandyIaTdpLockControls)
                {
                    var item = tuningState.FirstOrDefault(v => v.ControlId == control);

                    if ((item != null) && (item.Proposed != item.Active))
                    {
                        // Stops at the first difference found, since one is enough to require
                        // unlocking.
                        gfxLockControl.Proposed = DisabledValue;
                        gfxLockControl.Settable = true;
                        return;
                    }
                }
            }
            else if (null != gfxLockControl)
            {
                // Unlocked, the lock control is made not settable. When locked with no
                // differences, Settable is left unchanged.
                gfxLockControl.Settable = false;
            }
        }

        /// <summary>
        /// Resolves the detailed MSR access for the graphics core locks.
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        internal static void SandybridgeGfxCoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var gfxSandyIaTdpLockControls = new uint[]
            { 
                TuningControlDataContainers.SandyBridgeGraphicsVoltageTargetOffset.ControlId,
            };

            // The graphics voltage limit proposed as 0 resets the graphics voltage target offset.
            var gfxOverrideControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreGtVoltageLimit.ControlId);

            if (null != gfxOverrideControl && gfxOverrideControl.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, gfxSandyIaTdpLockControls);
            }
        }

        /// <summary>
        /// Resolves the IA Core lock compromised MSR access.  If it is locked, then the core voltage
        /// and BREL voltage target must be disabled as they cannot be changed.  If it is not locked,
        /// but there is a difference between the proposed and the actual tuning controls, then the
        /// lock interface is exposed and must be settable.
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        internal static void SandybridgeIACoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // The same rules as SandybridgeGfxCoreLock, applied to the core voltage limit and its
            // lock, using the cached core lock value.
            var iaSandyIaTdpLockControls = new uint[]
            { 
                TuningControlDataContainers.CoreVoltageLimit.ControlId,
                TuningControlDataContainers.SandyBridgeCoreVoltageTargetOffset.ControlId
            };

            var iaLockControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreVoltageLimitLock.ControlId);

            bool siliconResetState = false;

            // If locked information is exposed on the platform, then determine what it is.
            if (null != iaLockControl)
            {
                // Locked when the lock control's active value is 1.
                siliconResetState = iaLockControl.Active == EnabledValue;
            }
            else if (coreIaTdpLockValue > 0)
            {
                // Lock information is not exposed. Check the BREL value to determine if the prepwork 
                // actions that were taken are still in place.
                siliconResetState = true;
                // With no lock control and a positive register value, the core voltage limit and
                // target offset are reset.
                SetDisabledDefault(tuningState, iaSandyIaTdpLockControls);
            }

            // If the value is locked, check for changes between the proposed and
            // locked values in the tuning state.  If there are no changes, then everything is fine.
            if (siliconResetState && null != iaLockControl)
            {
                foreach (var control in iaSandyIaTdpLockControls)
                {
                    var item = tuningState.FirstOrDefault(v => v.ControlId == control);

                    if ((item != null) && (item.Proposed != item.Active))
                    {
                        // One changed dependent is enough to propose unlocking and to make the
                        // lock control settable.
                        iaLockControl.Proposed = DisabledValue;
                        iaLockControl.Settable = true;
                        return;
                    }
                }
            }
            else if (null != iaLockControl)
            {
                // Unlocked, the lock control is made not settable.
                iaLockControl.Settable = false;
            }
        }

        /// <summary>
        /// Resolves the detailed MSR access for the IA Core locks.
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>
        internal static void SandybridgeIACoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var iaSandyIaTdpLockControls = new uint[]
            { 
                TuningControlDataContainers.SandyBridgeCoreVoltageTargetOffset.ControlId,
            };

            // The core voltage limit proposed as 0 resets the core voltage target offset.
            var iaOverrideControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.CoreVoltageLimit.ControlId);

            if (null != iaOverrideControl && iaOverrideControl.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, iaSandyIaTdpLockControls);
            }
        }

        /// <summary>
        /// Resolves the detailed MSR access
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param> 
        internal static void PackagePowerLimitValues(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            // Enforces short limit >= extended limit, acting only when one of the two was
            // proposed.
            if (tuningProposal.Contains(v => v.ControlId == TuningControlDataContainers.PackagePowerLimit.ControlId) ||
                tuningProposal.Contains(v => v.ControlId == TuningControlDataContainers.PackageExtendedPowerLimit.ControlId))
            {
                var packageShortPowerLimit = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.PackagePowerLimit.ControlId);
                var packageExtendedPowerLimit = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.PackageExtendedPowerLimit.ControlId);

                // Acts only when the short limit is below the extended limit and both controls
                // exist.
                if (null != packageShortPowerLimit && null != packageExtendedPowerLimit && packageShortPowerLimit.Proposed < packageExtendedPowerLimit.Proposed)
                {
                    // If the short limit was proposed or is disabled, the extended limit gives
                    // way. For example, a short limit of 95 against an extended limit of 120
                    // lowers the extended limit to the largest supported value of 95 or less.
                    if (tuningProposal.Contains(v => v.ControlId == TuningControlDataContainers.PackagePowerLimit.ControlId) || !packageShortPowerLimit.Enabled)
                    {
                        packageExtendedPowerLimit.Proposed = packageExtendedPowerLimit.SupportedValues.Where(v => v <= packageShortPowerLimit.Proposed).Max();
                    }
                    else
                    {
                        // Otherwise the short limit rises to the first supported value at or above
                        // the extended limit, in list order, or to 0 if none qualifies.
                        packageShortPowerLimit.Proposed = packageShortPowerLimit.SupportedValues.FirstOrDefault(v => v >= packageExtendedPowerLimit.Proposed);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the dependency of the package power limit controls on adaptive power control
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param> 
        internal static void SandybridgePackageShortEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var packagePowerControls = new uint[]
            { 
                TuningControlDataContainers.PackagePowerLimit.ControlId,
                TuningControlDataContainers.PackagePowerLimitTimeWindow.ControlId
            };

            var adaptivePowerControl = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.AdaptivePowerControl.ControlId);

            // Adaptive power control proposed as 0 resets the package power limit and its time
            // window.
            if (null != adaptivePowerControl && adaptivePowerControl.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, packagePowerControls);
            }
        }

        /// <summary>
        /// Resolves the turbo dependency for ERuntime Turbo Enable control
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>   
        internal static void SandybridgeERuntimeTurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var eruntimeDependent = new uint[]
            { 
                TuningControlDataContainers.TurboTimeLimitWindow.ControlId,
            };

            var turboTimeLimitRatio = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.TurboTimeLimitRatio.ControlId);

            // The turbo time limit ratio proposed as 0 resets the turbo time limit window, which
            // then no longer blocks TurboRatios on a later call.
            if (null != turboTimeLimitRatio && turboTimeLimitRatio.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, eruntimeDependent);
            }
        }

        /// <summary>
        /// Resolves the Configurable TDP timing logic
        /// </summary>
        /// <param name="tuningState">Collection of controls</param>
        /// <param name="platformInformation">Interface to the platform's settings</param>
        /// <param name="mailboxAccess">Interface to the MSR's settings</param>
        /// <param name="tuningProposal">Collection of proposed controls</param>   
        internal static void ConfigurableTdpEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation, IOcMailboxAccess mailboxAccess)
        {
            var configurableTdp = new uint[]
            { 
                TuningControlDataContainers.PackagePowerLimit.ControlId,
                TuningControlDataContainers.PackageExtendedPowerLimit.ControlId
            };

            var configurableTdpEnable = tuningState.FirstOrDefault(v => v.ControlId == TuningControlDataContainers.ConfigurableTdpControl.ControlId);

            // With configurable TDP proposed as 1, both package power limits go back to their
            // defaults and are disabled.
            if (null != configurableTdpEnable && configurableTdpEnable.Proposed == EnabledValue)
            {
                SetDisabledDefault(tuningState, configurableTdp);
            }
        }

        #endregion Domain-Specific Methods

        #endregion Methods

    }
}
