namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    //
    // Non-real-time control
    // Any device can write
    //
    // Device $A has $A control $X
    // Device $A has $B control $Y
    // Device $A asks for controls
    // Device $A does a full write of all supported controls during init
    //  => write($X);
    //  => write($Y);
    // Dynamic mode control is written
    // Write happens on a real-time device
    // Device $B ask for controls (anytime later, not necessarily in correlation to write)
    //  => $X has not changed
    // Now both devices may not have the same value for $X and the dynamic mode control may be invalid for UI execution

    // "Dynamic mode" control
    // These controls determine if we turbo, or some other "dynamic mode"

    // Real-time control
    // Only hardware device of the same type can write
    //
    // Device $A has control $X
    // Device $A asks for controls
    // Device $A does a full write of all supported controls during init
    //  => write($X)
    // Write happens on the same hardware device; this results in the mailbox to be written to
    // Device $B asks for controls (anytime later)
    //  => $X has the same value as that written by $A, because all operations are done through a centralized mailbox

    /// <summary>
    /// The core functionality of the tuning utility: managing which tuning control values are passed along to which hardware access interface,
    /// managing which hardware access interface values will to be acted on, and for each control the correct value to utilize.
    /// </summary>
    public class TuningAggregation : XtuApplicationInterfaces.ITuningAggregation
    {
        /// <summary>
        /// Collection of the hardware access devices being aggregated from
        /// </summary>
        private IEnumerable<IHardwareAccessDevice> hardwareAccessDevices;

        /// <summary>
        /// The Control Filter.
        /// </summary>
        private IControlFilter controlFilter;

        /// <summary>
        /// Collection of the tuning controls that are being aggregated
        /// </summary>
        private IList<TuningControlData> tuningControls = new List<TuningControlData>();

        /// <summary>
        /// Access to read/write MSRs.
        /// </summary>
        private IMsrAccess msrAccess;

        /// <summary>
        /// Constructor, needs references for the control filter and the MSR access device
        /// </summary>
        /// <param name="controlFilter">The control filter.</param>
        /// <param name="access">Access to read/write MSRs</param>
        public TuningAggregation(IControlFilter controlFilter, IMsrAccess access)
        {
            Contract.Assert(controlFilter != null, "controlFilter must not be null");
            this.controlFilter = controlFilter;
            // msrAccess is used only by the priority handling in Initialize, where write failures
            // are caught and logged.
            this.msrAccess = access;
        }

        /// <summary>
        /// The current controls registered through the aggregation.
        /// </summary>
        /// <value>The collection of all registered tuning control data.</value>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return this.tuningControls; }
        }

        /// <summary>
        /// Sets up initial configuration so this implementation can work.
        /// </summary>
        [Microsoft.Practices.Unity.InjectionMethod]
        public void Initialize()
        {
            // Unity calls this after construction, so the aggregate is built from every registered
            // IHardwareAccessDevice.
            this.Initialize(IoC.TryResolveAll<IHardwareAccessDevice>());
        }

        /// <summary>
        /// Gets the value of tuning control based on ID passed.
        /// </summary>
        /// <param name="controlID">The control ID.</param>
        /// <returns>The value of tuning control active field based on ID passed </returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            var Items = this.hardwareAccessDevices.ToList();

            var tuningDevice = Items.Where(items => items.ToString() == "BravaRex.HardwareAccess.OcMailboxTuning").FirstOrDefault();
            // The `!= true` treats both a missing OcMailboxTuning device and one lacking the
            // control as "not found".
            if (tuningDevice?.TuningControls.Contains(t => t.ControlId == controlID) != true)
            {
                // The OcMailboxTuning device is preferred. Otherwise the first device exposing the
                // control is used, and if none exposes it, the OcMailboxTuning device is kept
                // anyway.
                tuningDevice = Items.FirstOrDefault(items => items.TuningControls.Contains(t => t.ControlId == controlID)) ?? tuningDevice;
            }

            return tuningDevice.GetTuningControlByID(controlID);
        }

        /// <summary>
        /// Sets up configuration to be used from the aggregation
        /// </summary>
        /// <remarks>
        /// There are several methods of calculation for various control values.
        /// Some control values should always reflect the highest values among aggregated hardware access interfaces.
        /// Other control should the same state across all hardware devices.
        /// Other controls require that only the hardware access providing the control supplies the control value.
        /// Some controls' supported values depend on the values of other controls, and have to be calcualted after an initial aggregation phase.
        ///
        /// For more information, see the design documents for this feature
        /// </remarks>
        /// <param name="hardwareDevices">hardware access aggregations</param>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Code analyzer issue")]
        public void Initialize(IEnumerable<IHardwareAccessDevice> hardwareDevices)
        {
            Contract.Assert(hardwareDevices != null, "hardwareDevices must not be null");

            Log.LogImportant("Initializing tuning aggregation");

            // cache values for future use
            this.hardwareAccessDevices = hardwareDevices.ToList();

            // One try covers all devices. An exception here stops aggregation of the remaining
            // devices, but the priority handling and the filter still run on what was gathered.
            try
            {
                foreach (var device in this.hardwareAccessDevices)
                {
                    Contract.Assert(device.TuningControls != null, "Tuning controls collection must not be null");

                    Log.LogInformation("Aggregating tuning controls from {0} hardware device", device);

                    foreach (var control in device.TuningControls)
                    {
                        this.InitializeHardwareControl(control, device.IsRealTimeDevice, device.SuppliesDefaultValue);
                        Log.LogInformation("controls count - {0}, in  tuningControls List", this.tuningControls.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.Message + " Error while Tuning Aggregation Initialize");
            }
            try
            {
                //// Handle MSR tuning control values with priority.
                if (this.tuningControls != null)
                {
                    // This block runs only if id 49 made it into the aggregate. The values it acts
                    // on are then read from the MsrTuning and SmiTuning devices' own controls, not
                    // from the aggregate.
                    if (this.tuningControls.Contains(x => x.ControlId == 49u))
                    {
                        //// Read Msr controls from the msrtuning and smitunings xmls from the msrTuning and SmiTuning controls collection.
                        Log.LogInformation("Filtering MSRTuning and SMITuning file");
                        // Devices are matched by their ToString text. If no device matches, the
                        // null-conditional yields null and the block is skipped.
                        var msrTuning = hardwareDevices.ToList().Where(items => items.ToString() == "BravaRex.HardwareAccess.MsrTuning").FirstOrDefault()?.TuningControls;
                        var smiTuning = hardwareDevices.ToList().Where(items => items.ToString() == "BravaRex.HardwareAccess.SmiTuning").FirstOrDefault()?.TuningControls;
                        if (msrTuning != null)
                        {
                            Log.LogInformation("Filtering TurboPackageTdpShortEnable control.");
                            var turboModeEnableMsr = msrTuning.Where(item => item.ControlId == 49u).FirstOrDefault();
                            if (smiTuning != null && turboModeEnableMsr != null)
                            {
                                // With MSR control 49 at 0, the aggregate values for 48 and 47 are
                                // replaced by the SMI device's values.
                                if (turboModeEnableMsr.Active == 0)
                                {
                                    Log.LogInformation("Filtering TurboPackageTdpExtended and TurboPackageTdpExtended control.");
                                    var turboModePowerExtendedMaxMsr = smiTuning.Where(item => item.ControlId == 48u).FirstOrDefault();
                                    var turboModePowerExtendedMaxControl = this.tuningControls.Where(item => item.ControlId == 48u).FirstOrDefault();

                                    if (turboModePowerExtendedMaxMsr != null && turboModePowerExtendedMaxControl != null)
                                    {
                                        Log.LogInformation("Updating turboModePowerExtendedMaxControl active value.");
                                        turboModePowerExtendedMaxControl.Active = turboModePowerExtendedMaxMsr.Active;
                                    }

                                    Log.LogInformation("Filtering turboModePowerShortMaxSmiControl and turboModePowerShortMaxControl control.");
                                    var turboModePowerShortMaxSmi = smiTuning.Where(item => item.ControlId == 47u).FirstOrDefault();
                                    var turboModePowerShortMaxControl = this.tuningControls.Where(item => item.ControlId == 47u).FirstOrDefault();

                                    if (turboModePowerShortMaxSmi != null && turboModePowerShortMaxControl != null)
                                    {
                                        try
                                        {
                                            // The SMI value is scaled by 8 and cast to ulong,
                                            // which truncates. 12.5 writes 100, and 12.56 writes
                                            // 100 as well (100.48). A negative value overflows the
                                            // cast and lands in the catch below.
                                            this.msrAccess.WriteMsr(MsrFieldId.PkgRunningAvgPowerLimitMsrFieldId, (ulong)(turboModePowerShortMaxSmi.Active * 8));
                                            Log.LogInformation("Writing SMI value to MSR when PL2 is disabled");
                                        }
                                        catch (Exception ex)
                                        {
                                           Log.LogError(ex.Message);
                                        }

                                        // This update sits outside the write's try, so the
                                        // aggregate takes the SMI value even when the MSR write
                                        // failed.
                                        Log.LogInformation("Updating turboModePowerShortMaxControl active value.");
                                        turboModePowerShortMaxControl.Active = turboModePowerShortMaxSmi.Active;
                                    }
                                }
                                else
                                {
                                    //// Update the pl2 values in a particular MSR field.
                                    try
                                    {
                                        var turboModePowerShortMaxMsr = msrTuning.Where(item => item.ControlId == 47u).FirstOrDefault();
                                        if (turboModePowerShortMaxMsr != null)
                                        {
                                            Log.LogInformation("Active value of PL2 from MSR - {0}", turboModePowerShortMaxMsr.Active);

                                            // The SMI value is written only when the MSR device
                                            // reports exactly 0.125. Any other value leaves the
                                            // aggregate untouched.
                                            if (turboModePowerShortMaxMsr.Active == new decimal(0.125))
                                            {
                                                var turboModePowerShortMaxSmi = smiTuning.Where(item => item.ControlId == 47u).FirstOrDefault();
                                                if (turboModePowerShortMaxSmi != null)
                                                {
                                                    Log.LogInformation("Active value of PL2 from SMI - {0}", turboModePowerShortMaxSmi.Active);
                                                    Log.LogInformation("SMI value converted to the MSR value - {0}", (ulong)(turboModePowerShortMaxSmi.Active * 8));

                                                    // Here the write shares a try with the aggregate
                                                    // update, so a failed write leaves control 47
                                                    // unchanged.
                                                    this.msrAccess.WriteMsr(MsrFieldId.PkgRunningAvgPowerLimitMsrFieldId, (ulong)(turboModePowerShortMaxSmi.Active * 8));
                                                    Log.LogInformation("Writing SMI value to MSR when PL2 is enabled and is Active value from MSR is set to 1");

                                                    var turboModePowerShortMaxControl = this.tuningControls.Where(item => item.ControlId == 47u).FirstOrDefault();
                                                    turboModePowerShortMaxControl.Active = turboModePowerShortMaxSmi.Active;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.LogError(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.Message);
            }

            // run supported values through the filter
            try
            {
                Log.LogInformation("Running controls aggregate through the control filter");
                // The filter runs after the priority overrides, so it sees the SMI-derived values.
                // If it throws, the unfiltered list is kept.
                this.tuningControls = this.controlFilter.FilterControlList(this.tuningControls);
            }
            catch (Exception ex)
            {
                Log.LogError(ex.Message);
            }

            Contract.Assert(this.hardwareAccessDevices != null, "Hardware access devices enumeration must not be null");
            Log.LogInformation("Tuning aggregation initialization completed");
        }

        /// <summary>
        /// Write the value to aggregated hardware device
        /// </summary>
        /// <param name="controlId">The control id.</param>
        /// <param name="value">The value.</param>
        /// <param name="skipRealTime">if set to <c>true</c> [skip real time].</param>
        /// <returns>
        /// Whether or not the write to the aggregated hardware device happened successfully
        /// </returns>
        public bool Write(uint controlId, decimal value, bool skipRealTime)
        {
            string tuningControlIdString = ControlIdHelper.ControlIdToString(controlId);
            List<WriteResult> operationStatuses = new List<WriteResult>();

            Log.LogImportant(
                "Write Aggregation Started: Control ID = {0}, Value = {1}, SkipRealTimeDevices = {2}",
                tuningControlIdString,
                value,
                skipRealTime);

            bool isBroadcastControl = ControlIdHelper.IsBroadcastControl(controlId);
            // Broadcast ids skip registration and supported-value checks. They always send 0 to
            // every device, ignore the results, return true and leave Active unchanged.
            if (isBroadcastControl)
            {
                Log.LogImportant(
                    "Broadcasting indicator control ID {0} to all hardware devices",
                    ControlIdHelper.ControlIdToString(controlId));

                foreach (var hardwareAccessDevice in this.hardwareAccessDevices)
                {
                    hardwareAccessDevice.Write(controlId, 0.0M);
                }

                return true;
            }

            var control = this.tuningControls.FirstOrDefault(v => v.ControlId == controlId);
            if (control == null)
            {
                Log.LogError("Write aggregation validation failed: control id {0} is not registered", tuningControlIdString);
                return false;
            }

            // Requires an exact supported value; unlike initialization, no alignment is done here.
            // Decimal equality ignores trailing zeros, so 1.0 matches 1.00.
            if (!control.SupportedValues.Contains(value))
            {
                Log.LogError("Write aggregation validation failed: control id {0} does not contain {1} as a valid supported value", tuningControlIdString, value);
                return false;
            }

            var sortedHardwareDevices = this.hardwareAccessDevices
                .Where(v => v.PromiscuousListener || v.TuningControls.Contains(t => t.ControlId == controlId && (skipRealTime ? t.RebootRequired : true)));

            foreach (var hardwareAccessDevice in sortedHardwareDevices)
            {
                string deviceName = hardwareAccessDevice.ToString();
                // For dynamic-mode controls, a promiscuous listener that does not expose the
                // control is skipped rather than written.
                if (control.SupportsDynamicMode)
                {
                    var supportingControl = hardwareAccessDevice.TuningControls.SingleOrDefault(v => v.ControlId == controlId);
                    if (supportingControl == null)
                    {
                        Log.LogImportant(">> Skipping write operation on hardware device {0} for control {1}. Could not verify dynamic control mode support.", hardwareAccessDevice, ControlIdHelper.ControlIdToString(controlId));
                        continue;
                    }
                    else if (supportingControl.SupportsDynamicMode == false)
                    {
                        Log.LogImportant(">> Skipping write operation on hardware device {0} for control {1}. The hardware device reports this control does not support dynamic control mode.", hardwareAccessDevice, ControlIdHelper.ControlIdToString(controlId));
                        continue;
                    }
                }

                Log.LogImportant(">> Writing to hardware device {0}", deviceName);

                WriteResult operationStatus;
                try
                {
                    operationStatus = hardwareAccessDevice.Write(controlId, value);
                }
                catch (System.Exception e)
                {
                    Log.LogError("Exceptional failure during write to hardware device {0}", deviceName);
                    Log.LogError(e.ToString());
                    // An exception counts as Failed, so the remaining devices are still written.
                    operationStatus = WriteResult.Failed;
                }

                Log.LogImportant("<< Write from hardware device {0} reported {1}", deviceName, operationStatus);

                operationStatuses.Add(operationStatus);
            }

            // Only Failed counts as failure. When no device qualifies, the list is empty and the
            // write reports success.
            bool isSuccessWithoutFailure = !operationStatuses.Contains(WriteResult.Failed);

            if (isSuccessWithoutFailure)
            {
                // Active changes only if every device succeeded. After a partial failure, some
                // devices hold the new value while Active keeps the old one.
                control.Active = value;
            }

            return isSuccessWithoutFailure;
        }

        /// <summary>
        /// Align the target to a valid supported value.
        /// </summary>
        /// <param name="supportedValues">Collection of acceptable values.</param>
        /// <param name="targetValue">Value to align to supported values.</param>
        /// <returns>Returns the aligned supported value, or 0 if there were no supported values in the collection</returns>
        internal static decimal AlignToSupportedValues(IEnumerable<decimal> supportedValues, decimal targetValue)
        {
            // Returns the smallest supported value at or above the target, or the largest one if
            // all are below it. An empty collection returns 0. With {1, 2, 4}, target 3 gives 4,
            // target 5 gives 4 and target 0.5 gives 1.
            decimal selectedValue = 0.0M;

            // ToList copies the values, so sorting never reorders the caller's collection.
            var sortedValues = supportedValues.ToList();
            sortedValues.Sort();

            foreach (decimal pendingSupportedValue in sortedValues)
            {
                if (pendingSupportedValue >= targetValue)
                {
                    selectedValue = pendingSupportedValue;
                    break;
                }
                else
                {
                    selectedValue = pendingSupportedValue;
                }
            }

            return selectedValue;
        }

        /// <summary>
        /// Initializes the hardware control.
        /// </summary>
        /// <param name="controlData">The control data.</param>
        /// <param name="realTimeDevice">if set to <c>true</c> [real time device].</param>
        /// <param name="suppliesDefaultValue">if set to <c>true</c> [supplies default value].</param>
        private void InitializeHardwareControl(TuningControlData controlData, bool realTimeDevice, bool suppliesDefaultValue)
        {
            try
            {
                Contract.Assert(controlData != null, "Provided control data must not be null");

                // The list holds at most one entry per control id, because entries are only added
                // when none is found here. SingleOrDefault relies on that.
                TuningControlData aggregatedControl = this.tuningControls.SingleOrDefault(v => v.ControlId == controlData.ControlId);
                if (aggregatedControl != null)
                {
                    // only interested in real-time data
                    if (realTimeDevice && aggregatedControl.SupportsDynamicMode == true)
                    {
                        Log.LogImportant("- A real-time control was found for {0}; this will be ignored because dynamic mode controls only support non-real-time.", ControlIdHelper.ControlIdToString(controlData.ControlId));
                        return;
                    }
                    else if (!realTimeDevice && controlData.SupportsDynamicMode)
                    {
                        Log.LogImportant("- A dynamic mode non-real-time control was found for {0}. Only the non-real-time control will be exposed.", ControlIdHelper.ControlIdToString(controlData.ControlId));
                        this.tuningControls.Remove(aggregatedControl);
                        aggregatedControl = null;
                    }
                }

                if (aggregatedControl != null)
                {
                    Contract.Assert(aggregatedControl.SupportedValues != null, "Aggregate control supported values collection must not be null");

                    // if this tuning control is settable
                    if (controlData.Settable)
                    {
                        // RebootRequired stays true only while every settable device requires a
                        // reboot. Non-settable devices never change it.
                        aggregatedControl.RebootRequired &= controlData.RebootRequired;

                        if (aggregatedControl.Settable)
                        {
                            var intersectingCollection = aggregatedControl.SupportedValues.Intersect(controlData.SupportedValues).ToList();

                            // if intersecting count is zero, currently don't wipe out the existing list, just update active and default values but remain settable
                            // this is because while reboot was required it could be that the hardware device filtered supported values to zero
                            // since we are doing real time tunings while supported value collections on a per-device basis can be diffenent, this will result in bad/skipped/dropped values

                            // at the same time: if count > 1, use this intersection
                            if (intersectingCollection.Count > 1 || aggregatedControl.RebootRequired)
                            {
                                aggregatedControl.SupportedValues = intersectingCollection;
                            }
                        }
                        else
                        {
                            // device was not settable before, but it is now; take these supported values
                            aggregatedControl.SupportedValues = controlData.SupportedValues.ToList();
                        }
                    }

                    // if settable or not, some control values should survive the filter
                    // 1) indicators that say this control can be set, because it only matters if at least one hardware device can set it
                    aggregatedControl.Settable |= controlData.Settable;

                    // 2) real-time updated info: by definition this is actually showing the value a UI will see, so take it
                    if (realTimeDevice)
                    {
                        // With several real-time devices, the last one enumerated supplies Active.
                        // Device order therefore matters.
                        aggregatedControl.Active = controlData.Active;
                    }

                    // 3) default supplier is declaring it can supply a default value, so take it
                    if (suppliesDefaultValue)
                    {
                        // Likewise, the last default-supplying device in enumeration order wins.
                        aggregatedControl.Default = controlData.Default;
                    }
                }
                else
                {
                    aggregatedControl = new TuningControlData()
                    {
                        ControlId = controlData.ControlId,
                        RebootRequired = controlData.RebootRequired,
                        Settable = controlData.Settable,
                        Active = controlData.Active,
                        Default = controlData.Default,
                        SupportsDynamicMode = controlData.SupportsDynamicMode,

                        // clone the enumeration
                        SupportedValues = controlData.SupportedValues.ToList()
                    };

                    // add the newly created and configured aggregate control
                    this.tuningControls.Add(aggregatedControl);
                }

                // supported values are checked here since aggregation may filter things out in unintended ways
                if (aggregatedControl.SupportedValues.Count() > 0)
                {
                    // align active and default values to supported values
                    if (!aggregatedControl.SupportedValues.Contains(aggregatedControl.Active))
                    {
                        decimal selectedValue = AlignToSupportedValues(aggregatedControl.SupportedValues, aggregatedControl.Active);
                        Log.LogImportant("- Active value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.", aggregatedControl.Active, ControlIdHelper.ControlIdToString(aggregatedControl.ControlId), selectedValue);
                        aggregatedControl.Active = selectedValue;
                    }

                    if (!aggregatedControl.SupportedValues.Contains(aggregatedControl.Default))
                    {
                        decimal selectedValue = AlignToSupportedValues(aggregatedControl.SupportedValues, aggregatedControl.Default);
                        Log.LogImportant("- Default value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.", aggregatedControl.Default, ControlIdHelper.ControlIdToString(aggregatedControl.ControlId), selectedValue);
                        aggregatedControl.Default = selectedValue;
                    }
                }
                else
                {
                    // control is not settable anymore because all supported values were filtered out
                    Log.LogImportant("- Control {0} now has zero supported values, and is being marked Settable = false", ControlIdHelper.ControlIdToString(aggregatedControl.ControlId));
                    aggregatedControl.Settable = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed per control, so a partially merged control can remain
                // in the list and aggregation continues with the next control.
                Log.LogInformation(ex.Message);
            }
        }
    }
}
