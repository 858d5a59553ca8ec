using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// ACPI version of tuning access class.
    /// </summary>
    public class AcpiTuning : IHardwareAccessDevice
    {
        /// <summary>
        /// Initialization class for ACPI tuning
        /// </summary>
        private readonly IAcpiHwInit acpiHwInit;

        /// <summary>
        /// List of tuning data objects controlled by this class.
        /// </summary>
        private readonly List<TuningControlData> tuningData = new List<TuningControlData>();

        /// <summary>
        /// Interface into HardwareServices providing the ACPI tuning IOCTL commands.
        /// </summary>
        private readonly IAcpiHardwareService acpiHwService;

        /// <summary>
        /// Class to introduce value stepping on writes, such as fan changes
        /// </summary>
        private readonly IWriteStepping writeStepping;

        /// <summary>
        /// Initializes a new instance of the AcpiTuning class
        /// </summary>
        /// <param name="acpiHwInit">Hardware availability initialization service</param>
        /// <param name="acpiHwService">Hardware service interface object for accessing the ACPI related IOCTLs</param>
        /// <param name="writeStepping">Provides value stepping on writes to certain controls, such as fans.</param>
        public AcpiTuning(IAcpiHwInit acpiHwInit, IAcpiHardwareService acpiHwService, IWriteStepping writeStepping)
        {
            // All three services are required. Initialize and every read and write use them.
            Contract.Assert(acpiHwInit != null, "acpiHwInit must not be null");
            Contract.Assert(acpiHwService != null, "acpiHwService must not be null");
            Contract.Assert(writeStepping != null, "writeStepping must not be null");

            this.acpiHwInit = acpiHwInit;
            this.acpiHwService = acpiHwService;
            this.writeStepping = writeStepping;

            Contract.Assert(this.tuningData != null, "tuningData list must not be null");

            this.RawValues = new Dictionary<uint, uint>();
        }

        /// <summary>
        /// Gets the tuning control data
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return this.tuningData; }
        }

        /// <summary>
        /// Gets a value indicating whether the device provides realtime (synchronous) control access
        /// </summary>
        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether the device provides default values on-demand
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this device is listening to all messages on a bus
        /// </summary>
        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Holds the last raw hardware value read for each control id. It is updated on every
        /// successful read and parse, including read-backs after writes.
        /// </summary>
        public Dictionary<uint, uint> RawValues { get; private set; }

        /// <summary>
        /// Initializes the Acpi Access object instance.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing ACPI tuning system");

            Contract.Assert(this.acpiHwInit.AvailableControls != null, "Available controls collection must not be null");

            foreach (var control in this.acpiHwInit.AvailableControls)
            {
                // Controls without realtime support are skipped without a log entry.
                if (control.SupportsRealtime)
                {
                    // A null listing is only logged. Unlike a bad default, it is not reported to
                    // ControlValidationManager.
                    if (control.SupportedValues == null)
                    {
                        Log.LogWarning("- Could not add {0}; provided supported values listing is null", ControlIdHelper.ControlIdToString(control.ControlId));
                        continue;
                    }

                    // Realtime ACPI controls are always marked settable and never need a reboot.
                    var tuningControlData = new TuningControlData
                    {
                        ControlId = control.ControlId,
                        RebootRequired = false,
                        Settable = true,
                        SupportedValues = control.SupportedValues.Select(val => val.DisplayValue),
                    };

                    // The BIOS default is matched by hardware value. A control whose default has
                    // no supported entry is recorded as a validation error and left out of
                    // tuningData.
                    var defaultSupportedValue = control.SupportedValues.FirstOrDefault(v => v.HardwareValue == control.DefaultBiosValue);
                    if (defaultSupportedValue == null)
                    {
                        ControlValidationManager.Add(control.ControlId, ValidationErrorType.DefaultValueIsNotSupported, "Default value is not in the supported value set");
                        Log.LogWarning("- Could not add {0}; provided default BIOS data of 0x{1:X8} does not correspond to a supported value", ControlIdHelper.ControlIdToString(control.ControlId), control.DefaultBiosValue);
                        continue;
                    }

                    tuningControlData.Default = defaultSupportedValue.DisplayValue;

                    decimal value;
                    // This is also the first read of the control, so RawValues gets its entry
                    // here. A control whose active value cannot be read is not added.
                    if (!this.TryReadControl(tuningControlData.ControlId, out value))
                    {
                        Log.LogWarning("- Could not add {0}; failed to read its active value", ControlIdHelper.ControlIdToString(tuningControlData.ControlId));
                        continue;
                    }

                    tuningControlData.Active = value;
                    Log.LogInformation("+ Adding ACPI Real-Time Control {0}; ActiveValue = {1}", ControlIdHelper.ControlIdToString(tuningControlData.ControlId), value);
                    this.tuningData.Add(tuningControlData);
                }
            }

            Log.LogImportant("ACPI tuning system Initialized");
        }
      
        /// <summary>
        /// Writes the selected value for the specified control Id value.
        /// </summary>
        /// <param name="controlId">control identifier</param>
        /// <param name="value">value to program the control with</param>
        /// <returns>Success if the value was written and verified, NotFound if the control is unknown, and Blocked otherwise</returns>
        public WriteResult Write(uint controlId, decimal value)
        {
            Log.LogImportant("Acpi Write Called for {0} -> {1}", ControlIdHelper.ControlIdToString(controlId), value);

            var controlInit = this.acpiHwInit.AvailableControls.FirstOrDefault(v => v.ControlId == controlId);
            // Only controls that passed Initialize are in tuningData, so a control that is known
            // to the hardware but was skipped at startup returns NotFound, not Blocked.
            var controlTuning = this.tuningData.FirstOrDefault(v => v.ControlId == controlId);

            if (controlInit == null || controlTuning == null)
            {
                return WriteResult.NotFound;
            }

            // SupportedValues on the tuning data is a projection of the init control's display
            // values, so this is a check against display values, not hardware values.
            if (!controlTuning.SupportedValues.Contains(value))
            {
                Log.LogError("No associated supported value of {0} for control {1}", value, ControlIdHelper.ControlIdToString(controlId));
                return WriteResult.Blocked;
            }

            // The stepping service may expand one request into several intermediate values, and
            // each is written in order. The loop returns on the first failed step, so steps
            // already written stay applied and the read-back below is skipped.
            var steppedValues = this.writeStepping.StepChange(controlTuning, value);
            foreach (var steppedValue in steppedValues)
            {
                // Each stepped display value must map back to a hardware value. A stepping result
                // outside the supported set blocks the write part-way through.
                var supportedControlValue = controlInit.SupportedValues.FirstOrDefault(sv => sv.DisplayValue == steppedValue);
                if (supportedControlValue == null)
                {
                    Log.LogError("Supported value lookup failed on control {0} for value {1} during stepped write.", ControlIdHelper.ControlIdToString(controlId), steppedValue);
                    return WriteResult.Blocked;
                }

                try
                {
                    Log.LogImportant("Acpi Write {0} {1} -> 0x{2:X8}", ControlIdHelper.ControlIdToString(controlId), steppedValue, supportedControlValue.HardwareValue);
                    uint errorCode;
                    this.acpiHwService.Write(controlId, supportedControlValue.HardwareValue, out errorCode);
                    if (errorCode != 0)
                    {
                        Log.LogError("ACPI Write Failed for Control {0} writing value {1} -> 0x{2:X8} with error code {3}", ControlIdHelper.ControlIdToString(controlId), steppedValue, supportedControlValue.HardwareValue, errorCode);
                        return WriteResult.Blocked;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception caught during ACPI Write");
                    return WriteResult.Blocked;
                }
            }
                
            // Active is updated from the read-back even when it differs from the requested value,
            // so it follows the hardware rather than the request. Success needs an exact match. A
            // failed read leaves Active unchanged.
            decimal readBackValue;
            if (this.TryReadControl(controlId, out readBackValue))
            {
                Log.LogImportant("Acpi Write Read-Back Performed: {0} -> {1}, expecting {2}", ControlIdHelper.ControlIdToString(controlId), readBackValue, value);
                controlTuning.Active = readBackValue;

                if (readBackValue == value)
                {
                    Log.LogImportant("Acpi Write of Control {0} Verified as Succeeded", ControlIdHelper.ControlIdToString(controlId));
                    return WriteResult.Success;
                }
            }

            Log.LogError("Acpi Write Read-Back Failed");
            return WriteResult.Blocked;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }
        
        /// <summary>
        /// Try to read the real-time Acpi-based control value from hardware.
        /// </summary>
        /// <param name="controlId">control identifier</param>
        /// <param name="value">referenced return value to be updated with real-time value</param>
        /// <returns>true if it succeeded, and false otherwise</returns>
        private bool TryReadControl(uint controlId, out decimal value)
        {
            uint errorCode = 0;

            // Exactly one match is asserted, but the lookup below still handles a missing control
            // by returning false.
            Contract.Assert(
                this.acpiHwInit.AvailableControls.Count(control => control.ControlId == controlId) == 1,
                "There should be one corresponding hardware control for controlId {0}",
                ControlIdHelper.ControlIdToString(controlId));

            // value stays 0 on every path that returns false.
            value = 0;
            var hwControl = this.acpiHwInit.AvailableControls.FirstOrDefault(control => control.ControlId == controlId);
            if (hwControl == null)
            {
                Log.LogWarning("Could not find control Id of {0} in AvailableControls collection", ControlIdHelper.ControlIdToString(controlId));
                return false;
            }

            Contract.Assert(hwControl.SupportedValues != null, "Returned available controls collection must have a non-null supported values collection");

            var hardwareValue = 0u;
            byte[] rawBiosData;

            try
            {
                // A nonzero error code is recorded with ControlValidationManager. An exception
                // only logs, so the two failure paths leave different validation state.
                rawBiosData = this.acpiHwService.Read(controlId, out errorCode);

                // If we got an error code, we have not succeeded, so return a "could not read" error-code state.
                if (errorCode != 0)
                {
                    ControlValidationManager.Add(controlId, ValidationErrorType.ControlReadFail, "Realtime value read for this control resulted in an error: " + errorCode);
                    Log.LogWarning("Failed to read acpi hardware control {0} ErrorCode: {1}", ControlIdHelper.ControlIdToString(controlId), errorCode);
                    return false;
                }

                var settingStruct = AcpiHardwareSerialization.FromReadBiosSetting(rawBiosData);
                hardwareValue = settingStruct.CurrentValue;
                // The raw hardware value is recorded before the supported-value check below, so
                // RawValues holds it even when the read then fails because the value maps to no
                // supported entry.
                this.RawValues[controlId] = hardwareValue;
                Contract.Assert(errorCode == 0, "Acpi driver call must be successful");
            }
            catch (Exception e)
            {
                Log.LogWarning("Failed to read acpi hardware control {0}", ControlIdHelper.ControlIdToString(controlId));
                Log.LogWarning(e);
                return false;
            }

            // Maps the hardware value read back to its display value. For example, if hardware
            // value 0x2 is listed with display value 1.5, the caller sees 1.5.
            var supportedValue = hwControl.SupportedValues.FirstOrDefault(v => v.HardwareValue == hardwareValue);
            
            if (supportedValue == null)
            {
                ControlValidationManager.Add(controlId, ValidationErrorType.ControlReadFail, "Realtime value specified is not in the supported values list");
                Log.LogWarning("Could not find corresponding supported value for control id {0} and hardware data of 0x{1:X8}", ControlIdHelper.ControlIdToString(controlId), hardwareValue);
                return false;
            }

            value = supportedValue.DisplayValue;

            return true;
        }
    }
}
