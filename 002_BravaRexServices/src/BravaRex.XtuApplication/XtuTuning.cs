namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// XTU Tuning application logic class
    /// </summary>
    public class XtuTuning : ITuning
    {
        /// <summary>The BIOS proposal aggregator - abstraction to the bios layer</summary>
        private ITuningAggregation tuningAggregator;

        /// <summary>Derived controls operation interface</summary>
        private IDerivedControls derivedControls;

        /// <summary>exposes --- 0: Tuning System access & propagation of the tuning picture at T=O </summary>
        private ISystemMethods systemMethods;

        /// <summary>exposes --- 0: Dependency Resolution Mechanism</summary>
        private IDependencyResolution dependencyResolution;

        /// <summary>exposes --- 0: Watchdog Ping Injection Hook</summary>
        private IWatchdogAccess watchdogAccess;

        /// <summary>exposes --- 0: Control Activation Ordering </summary>
        private IActivationOrdering activationOrdering;

        /// <summary>exposes --- 0: XMP control definitions </summary>
        private IXmpDataAccess xmpAccess;

        /// <summary>exposes --- 0: Method for determining specific platform capabilities </summary>
        private IPlatformInformation platformInfo;

        /// <summary>exposes --- 0: Gain profile information for controls with one way run time control.</summary>
        private IOneWayRunTimeControls oneWayRuntimeControls;

        /// <summary>exposes --- 0: Value of real time memory option enable control.</summary>
        private decimal realTimeMemoryEnabledValue;

        /// <summary>
        /// Initializes a new instance of the XtuTuning class.
        /// </summary>
        /// <param name="tuningAggregation">Tuning Aggregation Interface.</param>
        /// <param name="dependencyResolution">Dependency Resolution Interface.</param>
        /// <param name="derivedControls">Derived Control Log Interface.</param>
        /// <param name="onewayRuntimeControls">One way runtime control Interface.</param>
        /// <param name="systemMethods">ISystemMethods interface.</param>
        /// <param name="watchdogAccess">IWatchdogAccess interface.</param>
        /// <param name="activationOrdering">IActivationOrdering interface.</param>
        /// <param name="xmp">IXmpDataAccess interface.</param>
        /// <param name="platInfo">IPlatformInformation interface.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2", Justification = "Handled by assertion")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Handled by assertion")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "Handled by assertion")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "4", Justification = "Handled by assertion")]
        public XtuTuning(ITuningAggregation tuningAggregation, IDependencyResolution dependencyResolution, IDerivedControls derivedControls, IOneWayRunTimeControls onewayRuntimeControls, ISystemMethods systemMethods, IWatchdogAccess watchdogAccess, IActivationOrdering activationOrdering, IXmpDataAccess xmp, IPlatformInformation platInfo)
        {
            Contract.Assert(tuningAggregation != null, "tuningAggregation parameter must not be null");
            Contract.Assert(derivedControls != null, "derivedControls parameter must not be null");
            Contract.Assert(onewayRuntimeControls != null, "onewayRuntimeControls parameter must not be null");
            Contract.Assert(systemMethods != null, "systemMethods parameter must not be null");
            Contract.Assert(dependencyResolution != null, "dependencyResolution parameter must not be null");
            Contract.Assert(watchdogAccess != null, "watchdogAccess parameter must not be null");
            Contract.Assert(activationOrdering != null, "activationOrdering parameter must not be null");
            Contract.Assert(xmp != null, "XMP Access must not be null");
            Contract.Assert(platInfo != null, "Platform Information must not be null");

            this.tuningAggregator = tuningAggregation;
            this.derivedControls = derivedControls;
            this.systemMethods = systemMethods;
            this.dependencyResolution = dependencyResolution;
            this.oneWayRuntimeControls = onewayRuntimeControls;
            this.watchdogAccess = watchdogAccess;
            this.activationOrdering = activationOrdering;
            this.xmpAccess = xmp;
            this.platformInfo = platInfo;
        }

        /// <summary>
        /// Event notification that XTU Tuning Controls have been reset to default.
        /// </summary>
        public event Action XtuTuningControlReset = () => { return; };

        /// <summary>Gets the List of controls restore
        /// to default this should be controls
        /// not included by OEM manufacture
        /// </summary>
        public List<uint> RestoreExcludeControlList
        {
            get { return this.restoreExcludeControlList; }
        }

        /// <summary>
        /// Gets the control restore
        /// Id's if a specfic list is defined
        /// without any automagical filtering of
        /// controls by platform.
        /// </summary>
        public List<uint> RestoreControlList
        {
            get { return this.restoreControlList; }
        }

        /// <summary>
        /// Gets a value indicating whether the XTU service should reset controls on shutdown.
        /// </summary>
        public bool DoRestoreAtSuspend
        {
            get { return this.restoreBootValueAtSuspend; }
        }

        /// <summary>Gets tuning control values from the internal collection.</summary>
        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            // Derived controls are appended after the boot-read controls and are read from the
            // derived source each time this is enumerated.
            get { return this.tuningControls.Concat(this.derivedControls.AvailableControls); }
        }

        /// <summary>
        /// Initializes the system.
        /// </summary>
        /// <remarks>
        /// This method is intended to be called after construction but before all other methods. Inversion of control containers should use the
        /// namespace-qualified attribute "InjectionMethod" to specify this mehtod as an injection container.
        /// </remarks>
        [Microsoft.Practices.Unity.InjectionMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = " ")]
        public void Initialize()
        {
            // Initialize must run once, before any other method; a second call would add every
            // control again.
            Contract.Assert(this.tuningAggregator.TuningControls != null, "Tuning controls collection must not be null");

            Log.LogImportant("Initializing XTU tuning system");

            foreach (TuningControlData iteratedControl in this.tuningAggregator.TuningControls)
            {
                // Here we create a dependent object that keeps track of what the client has proposed for the configuration.
                realTimeMemoryEnabled = true;

                if (platformInfo.ProcessorFamily == ProcessorFamily.Comet_Lake)
                {
                    if (iteratedControl.ControlId == (uint)XtuControlIds.RealTimeMemorySystemAgentEnable)
                    {
                        // This value is captured during the same pass that builds the controls, so
                        // only real-time memory controls that come after
                        // RealTimeMemorySystemAgentEnable in the aggregator's order see its value;
                        // any seen earlier see the value held before it, initially 0.
                        realTimeMemoryEnabledValue = iteratedControl.Active;                    
                    }

                    // When the platform reports real-time memory as enabled, the memory controls
                    // follow the agent-enable control (0 disables them, any other value enables
                    // them); otherwise they follow the MMIO flag.
                    if (platformInfo.IsRealTimeMemoryEnabled == true)
                    {
                        if (realTimeMemoryControls.Contains(iteratedControl.ControlId) == true)
                        {
                            if (realTimeMemoryEnabledValue == 0)
                            {
                                realTimeMemoryEnabled = false;
                            }
                            else
                            {
                                realTimeMemoryEnabled = true;
                            }
                        }
                    }
                    else
                    {
                        if (realTimeMemoryControls.Contains(iteratedControl.ControlId) == true)
                        {
                            realTimeMemoryEnabled = platformInfo.IsRealTimeMemoryMMIOEnabled;
                        }
                    }
                }

                Log.LogInformation("Found Control {0}", ControlIdHelper.ControlIdToString(iteratedControl.ControlId));
                // Proposed and AtBoot start equal to Active, so nothing is pending after
                // initialization, and AtBoot keeps the value seen at service start.
                // SupportedValues is copied into a new list, so later edits do not reach the
                // aggregator's data.
                ProposableTuningControl control = new ProposableTuningControl()
                {
                    ControlId = iteratedControl.ControlId,
                    Settable = iteratedControl.Settable,
                    RebootRequired = iteratedControl.RebootRequired,
                    Active = iteratedControl.Active,
                    Proposed = iteratedControl.Active,
                    Default = iteratedControl.Default,
                    AtBoot = iteratedControl.Active,
                    SupportedValues = new List<decimal>(iteratedControl.SupportedValues),
                    Enabled = realTimeMemoryEnabled,
                };

                this.tuningControls.Add(control);
            }

            // Handle run-time turbo overrides and dependencies
            ProposableTuningControl turbo_ratio_override_lock =
                this.tuningControls.FirstOrDefault(v => v.ControlId == (uint)XtuControlIds.RuntimeTurboOverridePersist);

            if (turbo_ratio_override_lock != null)
            {
                if (!turbo_ratio_override_lock.RebootRequired)
                {
                    Log.LogInformation("Run-time turbo override present: removing all available turbo ratio controls.");
                    // With run-time override available, per-ratio turbo controls are dropped so
                    // they cannot be proposed alongside it. This must happen before dependency
                    // resolution so that removed controls are never resolved or derived from.
                    this.tuningControls.RemoveAll(v => ControlIdHelper.IsTurboRatioControl(v.ControlId));
                }
                else
                {
                    Log.LogInformation("Run-time turbo override present, but run-time is unavailable. Removing run-time turbo override persistence control.");
                    // Without run-time support, the persistence control is dropped instead, and
                    // the turbo ratio controls stay available.
                    this.tuningControls.RemoveAll(v => v.ControlId == (uint)XtuControlIds.RuntimeTurboOverridePersist);
                }
            }

            Log.LogInformation("Running Dependency Check Now");
            // An empty proposal resolves dependencies against the state just read from hardware,
            // so only enable or disable states are settled at start-up.
            IEnumerable<DependencyItem> dependencyDiff = this.dependencyResolution.ResolveDependencies(this.tuningControls, new List<TuningProposal>());
            Log.LogInformation("The following dependency updates were made during initialization. Non-enable/disable updates will require user activation to resolve.");
            foreach (DependencyItem item in dependencyDiff)
            {
                ProposableTuningControl control = this.tuningControls.FirstOrDefault(v => v.ControlId == item.ControlId);
                if (control != null)
                {
                    Log.LogImportant("- {0}: {1} -> {2} ({3})",
                        ControlIdHelper.ControlIdToString(item.ControlId),
                        control.Active,
                        item.Value,
                        item.Enabled ? "Enabled" : "Disabled");
                }
                else
                {
                    Log.LogWarning(
                        "- {0}: {1} ({2}) - This control was reported as updated, but was not found in the tunable controls collection",
                        ControlIdHelper.ControlIdToString(item.ControlId),
                        item.Value,
                        item.Enabled ? "Enabled" : "Disabled");
                }
            }

            Log.LogInformation("Initializing derived controls");
            // Derived controls are computed after removals and dependency resolution, so they are
            // built only from the final tunable set.
            this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);

            Log.LogInformation("Running one way runtime status check now");
            IEnumerable<OneWayRuntimeItem> owrDiff = this.oneWayRuntimeControls.UpdateRuntimeStatus(this.tuningControls);
            Log.LogInformation("The following runtime status updates were made during initialization.");
            foreach (OneWayRuntimeItem item in owrDiff)
            {
                ProposableTuningControl control = this.tuningControls.FirstOrDefault(v => v.ControlId == item.ControlId);
                if (control != null)
                {
                    Log.LogInformation("- {0}: {1} -> {2} ({3})",
                        ControlIdHelper.ControlIdToString(item.ControlId),
                        control.Active,
                        item.Value,
                        item.RebootRequired ? "Reboot" : "Runtime");
                }
                else
                {
                    Log.LogWarning(
                        "- {0}: {1} ({2}) - This control was reported as updated, but was not found in the tunable controls collection",
                        ControlIdHelper.ControlIdToString(item.ControlId),
                        item.Value,
                        item.RebootRequired ? "Reboot" : "Runtime");
                }
            }

            Log.LogInformation("Completed initialization of XTU tuning system");
        }

        /// <summary>
        /// Gets the list of xmp profiles including their names and the value assigned to each important control
        /// It returns a list of list, where the outer list represents the profiles, and the inner list represents the controlid and value
        /// So XmpInfo[0][0] is the first controls controlid where XmpInfo[0][1] corresponds to the value 
        /// </summary>
        /// <returns>The xmp profile values including the corresponding tuning control and the xmp value that was set</returns>
        public List<List<TuningProposal>> GetXmpProfiles()
        {
            List<List<TuningProposal>> list = new List<List<TuningProposal>>();

            // A profile that is null or empty is skipped, so when only profile 2 exists it is
            // returned at index 0.
            if (this.xmpAccess.Profile1Values != null && this.xmpAccess.Profile1Values.Count() > 0)
            {
                List<TuningProposal> models = new List<TuningProposal>();

                foreach (XmpControlData controldata in this.xmpAccess.Profile1Values)
                {
                    models.Add(new TuningProposal
                    {
                        ControlId = controldata.ControlId,
                        ProposedValue = controldata.FormattedValue,
                    });
                }

                list.Add(models);
            }

            if (this.xmpAccess.Profile2Values != null && this.xmpAccess.Profile2Values.Count() > 0)
            {
                List<TuningProposal> models = new List<TuningProposal>();

                foreach (XmpControlData controldata in this.xmpAccess.Profile2Values)
                {
                    models.Add(new TuningProposal
                    {
                        ControlId = controldata.ControlId,
                        ProposedValue = controldata.FormattedValue,
                    });
                }

                list.Add(models);
            }

            return list;
        }

        /// <summary>
        /// Configure the behaviour of the upon suspend/sleep
        /// </summary>
        /// <param name="restoreAtSuspend">Whether the control values should be restored to the boot values/defaults</param>
        /// <param name="excludeControlList">Control ids that should not have their default visited upon suspend</param>
        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList)
        {
            // This overload leaves the specific restore list as it was. The caller's list is
            // stored by reference, so later changes the caller makes show through
            // RestoreExcludeControlList.
            this.restoreExcludeControlList = excludeControlList;
            this.restoreBootValueAtSuspend = restoreAtSuspend;
        }

        /// <summary>
        /// Configure the defaults for boot values for controls providing
        /// capabilities to the end user to allow specifc controls to be 
        /// reset to default or boot values.
        /// </summary>
        /// <param name="restoreAtSuspend">Whether the control values should be restored to the boot values/defaults</param>
        /// <param name="excludeControlList">Control ids that should not be included in the filtered out</param>
        /// <param name="controlList">Specfic list of control id's to be included in the list</param>
        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> excludeControlList, List<uint> controlList)
        {
            this.restoreBootValueAtSuspend = restoreAtSuspend;
            this.restoreExcludeControlList = excludeControlList;
            // All three settings are replaced; passing null stores null.
            this.restoreControlList = controlList;
        }

        /// <summary>
        /// Discards the currently proposed changes.
        /// </summary>
        /// <param name="changeList">List of changes that have been processed</param>
        public void DiscardChanges(out IList<TuningProposalResult> changeList)
        {
            Log.LogInformation("Discarding Tuning Proposal");
            List<ProposableTuningControl> diff =
                this.tuningControls.Where(v => v.Proposed != v.Active).ToList();

            // Only controls that actually had a pending change are reverted and reported.
            diff.ForEach(v => { v.Proposed = v.Active; });

            IEnumerable<DependencyItem> dependencyDiff =
                this.dependencyResolution.ResolveDependencies(this.tuningControls, new List<TuningProposal>());

            IEnumerable<ProposableTuningControl> derivedDiff =
                this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);

            IEnumerable<TuningProposalResult> derivedDelta = derivedDiff.Select(v => new TuningProposalResult()
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled,
                RebootRequired = v.RebootRequired
            });

            // Reverted controls that the dependency step also reported are left out here and come
            // back through the dependency entries, so no id appears twice from these two sources.
            // Dependency entries are kept only for ids in the collection and leave RebootRequired
            // at false.
            changeList = diff.Where(
                cli => dependencyDiff.Contains(d => d.ControlId == cli.ControlId) == false)
                    .Select(ds => new TuningProposalResult
                    {
                        ControlId = ds.ControlId,
                        ProposedValue = ds.Proposed,
                        Enabled = ds.Enabled,
                        RebootRequired = ds.RebootRequired
                    }).Concat(dependencyDiff.Where(d => this.tuningControls.Contains(v => v.ControlId == d.ControlId))
                    .Select(ddi => new TuningProposalResult
                    {
                        ControlId = ddi.ControlId,
                        ProposedValue = ddi.Value,
                        Enabled = ddi.Enabled,
                    }))
                    .Concat(derivedDelta).ToList();
        }

        /// <summary>
        /// Writes the currently queued values to the BIOS.
        /// </summary>
        /// <param name="forceReboot">If true this configures the BIOS to reboot directly as this method ends. Note that if dependencies in the method dictate a reboot, it will happen regardless.</param>
        /// <param name="tuningDelay">int value representing the tuning delay between controls.</param>
        /// <returns>True if the write succeeded.</returns>
        public bool ActivateChanges(bool forceReboot, int tuningDelay)
        {
            Log.LogImportant("Activating Proposed Changes; ForceReboot = {0}", forceReboot);
            IEnumerable<ProposableTuningControl> diff = this.tuningControls
                .Where(v => v.Proposed != v.Active && v.Settable == true);
            // Taken from the unfiltered diff, so a pending reboot-only control still makes this
            // activation a reboot write even when the turbo override filter below drops it.
            bool requiresReboot = diff.Contains(v => v.RebootRequired);

            bool turboRatioLock = false;

            // Disable Ratio(s) if Lock is present
            if (diff.Contains(item => item.ControlId == (uint)XtuControlIds.AvailableRunTimeTurboOverride))
            {
                // When the run-time turbo override is among the pending changes, it is the only
                // control written; every other pending control keeps its Proposed value for a
                // later activation.
                diff = diff.Where(
                        item => item.ControlId == (uint)XtuControlIds.AvailableRunTimeTurboOverride).ToList();
                turboRatioLock = true;
            }

            // Make sure there are controls in the list to activate
            if (diff.Count() == 0)
            {
                // An empty activation returns success without arming the watchdog, touching RSR or
                // raising the reset event.
                return true;
            }

            IEnumerable<ProposableTuningControl> ordered = this.activationOrdering.OrderActivation(diff);

            // A forced reboot turns every write into a reboot-time write, even for controls that
            // could change at run time.
            bool currentRequiresReboot = forceReboot ? true : requiresReboot;

            if (!currentRequiresReboot)
            {
                // The watchdog is armed only for run-time writes, where a bad value takes effect
                // at once.
                this.watchdogAccess.StartWatchdogTimer();
            }

            /* There is a BIOS bug in parts using RSR that causes flags used in the exit latency
             * calculation to never get reset.  Disabling RSR resets the flags such that the exit
             * latency calculation will be correct when it is re-enabled.                        */
            // For AML, and WHL platforms, since RSR is not support, we don't need the workaround
            if (this.platformInfo.ProcessorFamily == ProcessorFamily.Skylake)
            {
                /* The BIOS develoer has requested that RSR feature be disabled when the energy performance bias
                 * setting is set to its max power savings setting of 15. When the energy performance bias setting
                 * is set to 15, the core pmax setting will be set to Pn limits which will provide max energy savings
                 * for the system. Disabling the RSR sequence resolves a RSR bios bug that also provides a max power
                 * savings sequence. Therefore, the RSR disable sequence only needs to be set when the energy per perf
                 * setting is set to 15.            */
                this.DisableRSR();

                // On Skylake, every activation that gets past the empty check disables RSR and
                // writes EnergyPerfBias as run-time writes, before any proposed control, whatever
                // the proposal holds.
                this.tuningAggregator.Write((uint) XtuControlIds.EnergyPerfBias, (decimal)XtuHardwareConstants.EnergyEfficiencyDiable, false);
            }

            Log.LogImportant("Proposal changes {0} control(s), and {1} a reboot", diff.Count(), currentRequiresReboot ? "requires" : "does not require");
            bool writeSucceeded = true;
            foreach (ProposableTuningControl pv in ordered)
            {
                Log.LogImportant("- {0} -> {1}", ControlIdHelper.ControlIdToString(pv.ControlId), pv.Proposed);
                bool singleSucceeded = this.tuningAggregator.Write(pv.ControlId, pv.Proposed, currentRequiresReboot);
                // Added delay to the control setting so that platform can finish all the write operation to control(s) before 
                // setting the change to the control.
                Thread.Sleep(tuningDelay);
                if (!singleSucceeded)
                {
                    Log.LogError("- Write Failed for {0}", ControlIdHelper.ControlIdToString(pv.ControlId));
                    // Writes the old Active value back to the failed control. Controls already
                    // written in this loop keep their new values.
                    this.tuningAggregator.Write(pv.ControlId, pv.Active, currentRequiresReboot);

                    IList<TuningProposalResult> discardedChanging;
                    // Reverts every remaining pending control, including those not yet written, so
                    // Proposed matches Active again after a partial activation.
                    this.DiscardChanges(out discardedChanging);
                    writeSucceeded = false;
                    // Stops at the first failure; later controls in the order are never written.
                    break;
                }
                // Active moves to Proposed only after the hardware write returned success.
                pv.Active = pv.Proposed;

                if (pv.ControlId == (uint)XtuControlIds.SingleRatioTargetVoltage
                    || pv.ControlId == (uint)XtuControlIds.SingleRatioTargetOffset)
                {
                    // Runs after Active is updated, so the per-core copies are set from a value
                    // that has been written successfully.
                    this.RefreshingPerCoreControls(pv);
                }

                writeSucceeded &= singleSucceeded;
            }

            // Derived controls and one-way run-time status are refreshed even after a failed
            // write, so they reflect what was actually written.
            this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);

            Log.LogInformation("Running one way runtime status check now");
            this.oneWayRuntimeControls.UpdateRuntimeStatus(this.tuningControls);

            // The reset event fires only when every write succeeded and the turbo override was not
            // part of this activation.
            if (writeSucceeded && this.XtuTuningControlReset != null && !turboRatioLock)
            {
                this.XtuTuningControlReset();
            }

            return writeSucceeded;
        }

        /// <summary>
        /// Reboots the system.
        /// </summary>
        public void Reboot()
        {
            this.systemMethods.Reboot();
        }

        /// <summary>
        /// Proposes a change to the underlying controls.
        /// </summary>
        /// <param name="proposal">List of TuningProperSal objects that represent the client's proposal.</param>
        /// <param name="proposalDelta">When this method returns it points to a list of TuningProposalResult objects, where the corresponding tunig controls were affected by the proposal through dependency</param>
        /// <param name="requiresReboot">When this method returns it will be true if the posal requires a reboot for at least one control.</param>
        /// <returns>True when the proposal is accepted, false otherwise.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Handled by assertion")]
        public bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            Contract.Assert(proposal != null, "Proposal must not be null");
            // Out values are set before validation, so a rejected proposal returns a null delta
            // and false for reboot.
            proposalDelta = null;
            requiresReboot = false;

            // Perform initial validation check of proposed controls
            bool validationResults = XtuTuning.ValidateProposal(this.tuningControls, proposal);
            if (!validationResults)
            {
                Log.LogWarning("Proposal Validation Failed.");
                return false;
            }

            Log.LogInformation("Updating Proposal State");
            foreach (var entry in proposal)
            {
                ProposableTuningControl control =
                    this.tuningControls.Single(v => v.ControlId == entry.ControlId);
                control.Proposed = entry.ProposedValue;
            }

            // determine and communicate any changes to other control states due to dependency

            IEnumerable<DependencyItem> updatedDependency =
                this.dependencyResolution.ResolveDependencies(this.tuningControls, proposal);

            // Updates all of the derived controls
            IEnumerable<ProposableTuningControl> controls = this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);

            IEnumerable<TuningProposalResult> derivedDelta = controls.Select(v => new TuningProposalResult()
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled,
                RebootRequired = v.RebootRequired
            });

            // calculate output delta
            requiresReboot = this.tuningControls.Where(t => t.Active != t.Proposed).Contains(v => v.RebootRequired);
            // The delta holds the proposed controls, any control the dependency step touched, and
            // then every derived control.
            proposalDelta = this.tuningControls.Where(
                t => proposal.Contains(p => p.ControlId == t.ControlId) || updatedDependency.Contains(d => d.ControlId == t.ControlId))
                .Select(s => new TuningProposalResult
                {
                    ControlId = s.ControlId,
                    ProposedValue = s.Proposed,
                    Enabled = s.Enabled,
                    RebootRequired = s.RebootRequired
                }).Concat(derivedDelta).ToList();

            return true;
        }

        /// <summary>
        /// Gets a list of controls by their control ID.
        /// </summary>
        /// <param name="controlID">Control ID map value</param>
        /// <returns>decimal value for control</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // Reading a control from hardware overwrites both Active and Proposed, so any pending
            // proposal for that control is dropped. Ids not in the collection are read and
            // returned without being stored.
            decimal value = this.tuningAggregator.GetTuningControlByID(controlID);

            ProposableTuningControl control = this.tuningControls.FirstOrDefault(v => v.ControlId == controlID);
            if (control != null)
            {
                control.Active = value;
                control.Proposed = value;
            }

            return value;
        }

        /// <summary>
        /// Gets the processor family.
        /// </summary>
        /// <returns>processor family of the platform</returns>
        public int GetProcessorFamily()
        {
            // Returns the numeric value of the ProcessorFamily enum.
            return (int)(this.platformInfo.ProcessorFamily);
        }

        /// <summary>
        /// Validates that the proposal controls are in the tuning controls list and the proposed value is within the supported values.
        /// </summary>
        /// <param name="tuningControls">List of control that are currently tunable</param>
        /// <param name="proposal">Proposed List of Control/value to evaluate</param>
        /// <returns>True if the controls passed validation</returns>
        internal static bool ValidateProposal(IList<ProposableTuningControl> tuningControls, IList<TuningProposal> proposal)
        {
            Contract.Assert(tuningControls != null, "Provided tuning controls must not be null");

            uint missingCount = 0;

            Log.LogInformation("Validating Proposal");
            // Every entry is checked and logged instead of stopping at the first failure; an empty
            // proposal passes.
            foreach (TuningProposal entry in proposal)
            {
                ProposableTuningControl pvFound = tuningControls.FirstOrDefault(v => v.ControlId == entry.ControlId);
                if (pvFound == null)
                {
                    // Derived controls are not in this collection, so proposing a derived id
                    // always fails validation.
                    Log.LogWarning("- Control {0} is not defined or is derived", ControlIdHelper.ControlIdToString(entry.ControlId));
                    missingCount += 1;
                }
                else if (pvFound.Settable == false)
                {
                    Log.LogWarning("- Control {0} is marked as not settable", ControlIdHelper.ControlIdToString(entry.ControlId));
                    missingCount += 1;
                }
                else
                {
                    Contract.Assert(pvFound.SupportedValues != null, "Supported values collection must not be null");

                    // The value must match one of the supported values exactly; there is no range
                    // check and no rounding. Decimal equality compares value, so 1.0 matches 1.
                    if (pvFound.SupportedValues.Contains(entry.ProposedValue) == false)
                    {
                        Log.LogWarning(
                            "- Value {0} for control {1} is not defined as a supported value",
                            entry.ProposedValue,
                            ControlIdHelper.ControlIdToString(entry.ControlId));
                        missingCount += 1;
                    }
                }
            }

            return missingCount == 0;
        }

        /// <summary>
        /// Refreshes the per core controls.
        /// </summary>
        /// <param name="update">The control to refreshing.</param>
        private void RefreshingPerCoreControls(ProposableTuningControl update)
        {
            if (update.ControlId == (uint)XtuControlIds.SingleRatioTargetVoltage)
            {
                for (uint i = 0; i < XtuTuning.perCoreVoltageTargetRatios.Count(); i++)
                {
                    ProposableTuningControl control =
                        this.tuningControls.FirstOrDefault(v => v.ControlId == perCoreVoltageTargetRatios[i]);
                    if (control != null)
                    {
                        // The per-core target voltages are set to the single control's value
                        // without a hardware write of their own; per-core ids absent from the
                        // collection are skipped.
                        control.Active = update.Proposed;
                        control.Proposed = update.Proposed;
                    }
                }
            }

            if (update.ControlId == (uint)XtuControlIds.SingleRatioTargetOffset)
            {
                for (uint i = 0; i < XtuTuning.perCoreVoltageOffsetRatios.Count(); i++)
                {
                    ProposableTuningControl control =
                        this.tuningControls.FirstOrDefault(v => v.ControlId == perCoreVoltageOffsetRatios[i]);
                    if (control != null)
                    {
                        // Per-core offsets are kept at 1/1000 of the single offset control; a
                        // single offset of 50 sets each per-core offset to 0.05.
                        control.Active = update.Proposed / 1000;
                        control.Proposed = update.Proposed / 1000;
                    }
                }
            }
        }

        /// <summary>
        /// Disables the RSR so as to allow deterministic exit times bios setting 
        /// once the bios settings have been set status the RSR sequence can be re-enabled.
        /// If the RSR sequence is not disabled upon the system setting its CPU Power Level 
        /// to 2, a bug will cause an excessive delay in core exit times when RSR is enabled. 
        /// Disabling the RSR sequence resets the RSR sequence such that when it is enabled, 
        /// this bug does not circumvent the new pcore odvfs changes for power savings.
        /// </summary>
        private void DisableRSR()
        {
            // The RSR control is built here and is not part of the tuning collection, so no
            // tracked state changes. Write results are not checked, and any exception is logged
            // and swallowed so that activation continues.
            List<ProposableTuningControl> DisableRSRSequence = new List<ProposableTuningControl>();
            ProposableTuningControl RSR = new ProposableTuningControl()
            {
                ControlId = (uint)XtuControlIds.RSREnable,
                Settable = true,
                RebootRequired = false,
                Active = 0,
                Proposed = (decimal)XtuHardwareConstants.RsrDisable,
                Default = 0,
                AtBoot = 0,
                SupportedValues = new List<decimal>() { 0, 1 },
                Enabled = false
            };
            DisableRSRSequence.Add(RSR);

            IEnumerable<ProposableTuningControl> ordered = this.activationOrdering.OrderActivation(DisableRSRSequence);


            try
            {
                foreach (ProposableTuningControl pv in ordered)
                {
                    Log.LogImportant("- {0} -> {1}", ControlIdHelper.ControlIdToString(pv.ControlId), pv.Proposed);
                    this.tuningAggregator.Write(pv.ControlId, pv.Proposed, false);
                    System.Threading.Thread.Sleep(1);
                }
                Log.LogInformation("Disabled RSR");
            }
            catch (Exception ex)
            {
                Log.LogError("exception during Disable RSR");
                Log.LogError(ex);
            }
        }

        /// <summary>Collection of controls that can only be modified during boot.</summary>
        private List<ProposableTuningControl> tuningControls = new List<ProposableTuningControl>();

        /// <summary>Control ids excluded from restoring to default.</summary>
        private List<uint> restoreExcludeControlList = new List<uint>();

        /// <summary>Specific control ids to restore.</summary>
        private List<uint> restoreControlList = new List<uint>();

        /// <summary>Defines a bool if controls should be restored to boot values upon suspend.</summary>
        private bool restoreBootValueAtSuspend = true;

        /// <summary>Whether the control currently being initialized is enabled.</summary>
        private bool realTimeMemoryEnabled = true;

        /// <summary>Stores the per target voltage control ids as an array of unsigned integers.</summary>
        private static uint[] perCoreVoltageTargetRatios = new uint[]
        {
            (uint)XtuControlIds.SingleRatioTargetVoltageP0,
            (uint)XtuControlIds.SingleRatioTargetVoltageP1,
            (uint)XtuControlIds.SingleRatioTargetVoltageP2,
            (uint)XtuControlIds.SingleRatioTargetVoltageP3,
            (uint)XtuControlIds.SingleRatioTargetVoltageP4,
            (uint)XtuControlIds.SingleRatioTargetVoltageP5,
            (uint)XtuControlIds.SingleRatioTargetVoltageP6,
            (uint)XtuControlIds.SingleRatioTargetVoltageP7,
            (uint)XtuControlIds.SingleRatioTargetVoltageP8,
            (uint)XtuControlIds.SingleRatioTargetVoltageP9,
            (uint)XtuControlIds.SingleRatioTargetVoltageP10,
            (uint)XtuControlIds.SingleRatioTargetVoltageP11,
            (uint)XtuControlIds.SingleRatioTargetVoltageP12,
            (uint)XtuControlIds.SingleRatioTargetVoltageP13,
            (uint)XtuControlIds.SingleRatioTargetVoltageP14,
            (uint)XtuControlIds.SingleRatioTargetVoltageP15,
            (uint)XtuControlIds.SingleRatioTargetVoltageP16,
            (uint)XtuControlIds.SingleRatioTargetVoltageP17,
        };

        /// <summary>Stores the per target voltage offset control ids as an array of unsigned integers.</summary>
        private static uint[] perCoreVoltageOffsetRatios = new uint[]
        {
            (uint)XtuControlIds.SingleRatioTargetOffsetP0,
            (uint)XtuControlIds.SingleRatioTargetOffsetP1,
            (uint)XtuControlIds.SingleRatioTargetOffsetP2,
            (uint)XtuControlIds.SingleRatioTargetOffsetP3,
            (uint)XtuControlIds.SingleRatioTargetOffsetP4,
            (uint)XtuControlIds.SingleRatioTargetOffsetP5,
            (uint)XtuControlIds.SingleRatioTargetOffsetP6,
            (uint)XtuControlIds.SingleRatioTargetOffsetP7,
            (uint)XtuControlIds.SingleRatioTargetOffsetP8,
            (uint)XtuControlIds.SingleRatioTargetOffsetP9,
            (uint)XtuControlIds.SingleRatioTargetOffsetP10,
            (uint)XtuControlIds.SingleRatioTargetOffsetP11,
            (uint)XtuControlIds.SingleRatioTargetOffsetP12,
            (uint)XtuControlIds.SingleRatioTargetOffsetP13,
            (uint)XtuControlIds.SingleRatioTargetOffsetP14,
            (uint)XtuControlIds.SingleRatioTargetOffsetP15,
            (uint)XtuControlIds.SingleRatioTargetOffsetP16,
            (uint)XtuControlIds.SingleRatioTargetOffsetP17,
        };

        /// <summary>Stores the Real Time Memory control Id.</summary>
        private static uint[] realTimeMemoryControls = new uint[]
        {
            (uint)XtuControlIds.MemoryTimingEnable,
            (uint)XtuControlIds.RealTimeMemoryFrequency,
            (uint)XtuControlIds.MemoryTimingCLWithOffset,
            (uint)XtuControlIds.RealTimeMemoryTiming0,
            (uint)XtuControlIds.RealTimeMemoryTiming1,
            (uint)XtuControlIds.RealTimeMemoryTiming2,
            (uint)XtuControlIds.RealTimeMemoryTiming3,
            (uint)XtuControlIds.RealTimeMemoryTiming4,
            (uint)XtuControlIds.RealTimeMemoryTiming5,
            (uint)XtuControlIds.RealTimeMemoryTiming6,
            (uint)XtuControlIds.RealTimeMemoryTiming7,
            (uint)XtuControlIds.RealTimeMemoryTiming8,
            (uint)XtuControlIds.RealTimeMemoryTiming9,
            (uint)XtuControlIds.RealTimeMemoryTiming10,
            (uint)XtuControlIds.RealTimeMemoryTiming11,
            (uint)XtuControlIds.RealTimeMemoryTiming12,
            (uint)XtuControlIds.RealTimeMemoryTiming13,
            (uint)XtuControlIds.RealTimeMemoryTiming14,
            (uint)XtuControlIds.RealTimeMemoryTiming15,
            (uint)XtuControlIds.RealTimeMemoryTiming16,
            (uint)XtuControlIds.RealTimeMemoryTiming17,
            (uint)XtuControlIds.RealTimeMemoryTiming18,
            (uint)XtuControlIds.RealTimeMemoryTiming19,
            (uint)XtuControlIds.RealTimeMemoryTiming20,
            (uint)XtuControlIds.RealTimeMemoryTiming21,
        };
    }
}
