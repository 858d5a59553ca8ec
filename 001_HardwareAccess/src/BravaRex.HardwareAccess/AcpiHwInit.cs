/*
 * Reads the ACPI hardware service once, in Initialize, and turns the BIOS-reported control
 * descriptions into lists of settings that pair each hardware value with a display value.
 * Initialize fetches the SMI address values and the available-control blob. It then sends each
 * control either to TryParseDiscreteControl, which asks the service for an explicit value list, or
 * to TryParseContinuousControl, which derives evenly spaced steps from min, max and count.
 * Problems are recorded with ControlValidationManager and logged rather than thrown, and each
 * control that parses with an unused id is appended to the list that AvailableControls exposes.
 */
namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provides hardware access functionality over the ACPI interface.
    /// </summary>
    public class AcpiHwInit : IAcpiHwInit
    {
        /// <summary>
        /// TryParseDiscreteControl calls back into this service for each discrete control, so it
        /// needs an instance; the continuous parser works from the control info alone and is
        /// static.
        /// </summary>
        private IAcpiHardwareService acpiHwService;

        /// <summary>
        /// Filled only by Initialize, one entry per distinct control id; AvailableControls returns
        /// this list itself, so before Initialize it is empty.
        /// </summary>
        private List<AcpiHardwareControlData> hardwareControlData = new List<AcpiHardwareControlData>();

        public AcpiHwInit (IAcpiHardwareService acpiHwService)
        {
            Contract.Assert(acpiHwService != null, "Acpi hardware service cannot be null");
            this.acpiHwService = acpiHwService;

            Contract.Assert(hardwareControlData != null, "Tuning control data list cannot be null");
        }

        /// <summary>
        /// Gets the ACPI hardware SMI address.
        /// </summary>
        public uint SmiAddress { get; private set; }

        /// <summary>
        /// Gets a value indicating bios support for hardware access.
        /// </summary>
        public bool BiosSupported { get; private set; }

        /// <summary>
        /// Gets hardware SMI physical address.
        /// </summary>
        public uint SmiPhysicalAddress { get; private set; }

        /// <summary>
        /// Gets all available controls.
        /// </summary>
        public IEnumerable<AcpiHardwareControlData> AvailableControls
        {
            get
            {
                return hardwareControlData;
            }
        }

        /// <summary>
        /// Unity calls this injection method while building the object, after the constructor has
        /// stored the service, so the properties and control list are filled in when the instance
        /// is resolved.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing Acpi Hardware Access");

            uint status = 0;

            IEnumerable<AcpiControlInfo> controlList = null;

            // Each service call has its own try block so a failure on one read still lets the
            // later reads run; a failed read leaves that property at its default of zero.
            try
            {
                acpiHwService.GetSmiPhysicalAddress(out status, out uint physAddr);
                if (status != 0)
                {
                    Log.LogError("GetSmiPhysicalAddress returned ACPI bios error code = {0}", status);
                }
                else
                {
                    SmiPhysicalAddress = physAddr;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception reading smi physical address");
            }

            try
            {
                SmiAddress = acpiHwService.GetSmiCommandValue();
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception reading smi command value");
            }

            try
            {
                acpiHwService.GetAvailableControls(out status, out byte[] data);

                if (status != (uint)AcpiStatusCode.AcpiOK)
                {
                    Log.LogError("GetAvailableControls returned ACPI bios error code = {0}", status);
                    BiosSupported = false;
                }
                else
                {
                    controlList = AcpiHardwareSerialization.FromGetAvailableControls(data).ToList();
                    // True only when the BIOS reported at least one control, even if every one of
                    // them later fails to parse.
                    BiosSupported = controlList.Count() != 0;
                }
            }
            catch (Exception e)
            {
                Log.LogError("Failed to enumerate available ACPI controls");
                Log.LogError(e.ToString());
            }

            // controlList is still null when the status was not OK or when the call or
            // deserialization threw; both cases fall back to an empty list, so the loop below adds
            // nothing.
            if (controlList == null)
            {
                Log.LogWarning("Received a null listing attempting to enumerate available APCI controls; assuming none are present.");
                controlList = new List<AcpiControlInfo>();
                BiosSupported = false;
            }

            foreach (AcpiControlInfo controlInfo in controlList)
            {
                uint controlId = controlInfo.Id;
                AcpiHardwareControlData ctrlData;
                bool parsed;
                // A ValueCount equal to the discrete flag marks a control whose settings must be
                // fetched from the BIOS; any other count is the number of evenly spaced steps for
                // a continuous control.
                if (controlInfo.ValueCount == (uint)SpecialValues.DiscreteValuesFlag)
                {
                    parsed = TryParseDiscreteControl(controlInfo, out ctrlData);
                }
                else
                {
                    parsed = TryParseContinuousControl(controlInfo, out ctrlData);
                }

                if (parsed)
                {
                    Contract.Assert(ctrlData.SupportedValues != null, "Control data supported values collection cannot be null");

                    ctrlData.DefaultBiosValue = controlInfo.DefaultValue;
                    // Each flag is tested as a bit in controlInfo.Flags; a control may set both,
                    // which is reported below but left as is.
                    ctrlData.SupportsRealtime = (controlInfo.Flags & (uint)ControlFlags.RealtimeModeSupported) > 0;
                    ctrlData.SupportsDynamicMode = (controlInfo.Flags & (uint)ControlFlags.DynamicModeSupported) > 0;
                    ctrlData.Precision = (int)controlInfo.Precision;

                    if (ctrlData.SupportsDynamicMode)
                    {
                        Log.LogInformation("Acpi control {0} marked as supporting dynamic control mode", ControlIdHelper.ControlIdToString(ctrlData.ControlId));
                        if (ctrlData.SupportsRealtime)
                        {
                            ControlValidationManager.Add(ctrlData.ControlId, ValidationErrorType.ErcDcTransitional, "Real time flag must not be set at the same time as dynamic mode support flag");
                            Log.LogError("Both the real-time and dynamic mode support flags are enabled for control {0}. Real-time is not supported on controls supporting dynamic mode.", ControlIdHelper.ControlIdToString(ctrlData.ControlId));
                        }

                        // This check runs on the list as the parser built it, before it is rebuilt
                        // below, so a BIOS-supplied transitional entry is reported even though it
                        // is then filtered out.
                        if (ctrlData.SupportedValues.Contains(v => v.HardwareValue == (uint)SpecialValues.Transitional))
                        {
                            ControlValidationManager.Add(ctrlData.ControlId, ValidationErrorType.ErcDcSupportedValues, "A control supporting dynamic control mode must not contain a setting with a data value of 0xFFFFFFFE");
                            Log.LogError("The control {0} has the dynamic mode support flag set, but has a supported values list containing a data value of {1}.", ControlIdHelper.ControlIdToString(ctrlData.ControlId), (uint)SpecialValues.Transitional);
                        }

                        // For a control on the disallowed list the dynamic flag is cleared and its
                        // supported values keep no added transitional entry.
                        if (AcpiControlFlags.DisallowedDynamicControls.Contains(ctrlData.ControlId))
                        {
                            ControlValidationManager.Add(ctrlData.ControlId, ValidationErrorType.RestrictedDynamicControl, string.Format("Only specific controls may support dynamic control mode; {0} is not allowed, and the flag will be ignored.", ControlIdHelper.ControlIdToString(ctrlData.ControlId)));
                            Log.LogError("The control {0} has the dynamic mode support flag set, but is not a control that approved to support dynamic control mode - the flag will be ignored.", ControlIdHelper.ControlIdToString(ctrlData.ControlId));
                            ctrlData.SupportsDynamicMode = false;
                        }
                        else
                        {
                            // Here we add the transitional value as a special value on the front of the supported value list for any control that supports dynamic control mode.
                            var supportedValues = new List<AcpiHardwareControlSetting>(ctrlData.SupportedValues.Where(v => v.HardwareValue != (uint)SpecialValues.Transitional));
                            // Any transitional entry from the BIOS was filtered out just above, so
                            // the list ends up with exactly one, at index 0, with decimal.MaxValue
                            // as its display value; parsed hardware values 10, 20 become
                            // transitional, 10, 20.
                            supportedValues.Insert(0, new AcpiHardwareControlSetting { DisplayValue = decimal.MaxValue, HardwareValue = (uint)SpecialValues.Transitional });
                            ctrlData.SupportedValues = supportedValues;
                        }
                    }

                    // The first control with a given id is kept; a later one with the same id is
                    // recorded as a duplicate and dropped, after the dynamic-mode checks have
                    // already run on it.
                    if (hardwareControlData.Count(p => p.ControlId == ctrlData.ControlId) > 0)
                    {
                        ControlValidationManager.Add(ctrlData.ControlId, ValidationErrorType.DuplicateControl, "Duplicate control id found");
                        Log.LogError("Found a duplicate control for {0}", ControlIdHelper.ControlIdToString(ctrlData.ControlId));
                    }
                    else
                    {
                        hardwareControlData.Add(ctrlData);
                        Log.LogInformation("+ {0} Added.", ControlIdHelper.ControlIdToString(controlId));
                    }
                }
                else
                {
                    // The continuous parser and the discrete uniqueness check record their own
                    // validation errors; discrete failures from the service call or a null list
                    // are only logged.
                    Log.LogWarning("- {0} Failed. Could not parse control data.", ControlIdHelper.ControlIdToString(controlId));
                }
            }

            Log.LogImportant("Acpi Hardware Access Initialized");
        }

        /// <summary>
        /// Builds ValueCount evenly spaced settings between the minimum and maximum BIOS and
        /// display values. The checks run in order, and the first failure records its validation
        /// error and returns false; controlData then carries the id and an empty list. Example:
        /// BIOS 0 to 100, display 0 to 1000, count 11 and precision 1 give a BIOS step of 10 and a
        /// display step of 100, so the settings are 0/0.0, 10/10.0 up to 100/100.0.
        /// </summary>
        internal static bool TryParseContinuousControl(AcpiControlInfo controlInfo, out AcpiHardwareControlData controlData)
        {
            Contract.Assert(controlInfo.ValueCount != (uint)SpecialValues.DiscreteValuesFlag, "Control Value Count must not be equal to the discrete values flag");

            controlData = new AcpiHardwareControlData();

            var validList = new List<AcpiHardwareControlSetting>();

            controlData.ControlId = controlInfo.Id;
            controlData.SupportedValues = validList;

            if (controlInfo.ValueCount == 0)
            {
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiControlValueCount, "Supported value count was 0 which is not valid for continous controls");
                Log.LogError("Value count cannot be 0 for a continuous control, id: " + controlInfo.Id);
                return false;
            }

            if (controlInfo.ValueCount > 10000) // we'll call 10,000 ridiculous
            {
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiControlValueCount, "Supported value count was > 10000 which is not valid for continous controls");
                Log.LogError("Value count cannot exceed 10,000 for id: " + controlInfo.Id);
                return false;
            }

            if ((controlInfo.MaximumBiosValue - controlInfo.MinimumBiosValue) == 0
                && controlInfo.ValueCount == 1
                && (controlInfo.MaximumDisplayValue - controlInfo.MinimumDisplayValue) == 0
                && controlInfo.ValueCount == 1)
            {
                // The single setting takes the minimum BIOS value and the minimum display value
                // scaled by precision.
                validList.Add(new AcpiHardwareControlSetting
                {
                    HardwareValue = controlInfo.MinimumBiosValue,
                    DisplayValue = TranslateSettingValue(controlInfo.Precision, (int)controlInfo.MinimumDisplayValue)
                });

                // zero step or one step counts, special case so we don't divide by zero
                return true;
            }
            else if (controlInfo.ValueCount == 1)
            {
                // If we have 1 value and we got this far, it means we shouldn't make it past here

                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiControlValueCount, "Value count can only be 1 if min/max are equal");
                Log.LogError("Min/Max values are not valid for a value count of 1 for id: " + controlInfo.Id);
                return false;
            }
            else if ((controlInfo.MaximumBiosValue - controlInfo.MinimumBiosValue) == 0
                || (controlInfo.MaximumDisplayValue - controlInfo.MinimumDisplayValue) == 0)
            {
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiMinMax, "Min max cannot be equal");
                Log.LogError("Invalid input, min max were equal but value count was not 1 for id: " + controlInfo.Id);
                return false;
            }

            // ValueCount is at least 2 here, so the divisor is never zero; integer division
            // truncates, so a display range of 10 over 4 values gives a step of 3.
            uint displayStepSize = (uint)(controlInfo.MaximumDisplayValue - controlInfo.MinimumDisplayValue) / (uint)(controlInfo.ValueCount - 1);

            // Zero occurs when the display range is smaller than ValueCount - 1, which would give
            // every setting the same display value.
            if (displayStepSize == 0)
            {
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiValueStepSize, "Step size is too small for display values");
                Log.LogError("Max/Min display values are too close together to yield a valid step size for id: " + controlInfo.Id);
                return false;
            }

            uint biosStepSize = (uint)(controlInfo.MaximumBiosValue - controlInfo.MinimumBiosValue) / (uint)(controlInfo.ValueCount - 1);

            // AcGpu skips the remainder check, so its BIOS step is truncated: a range of 10 with a
            // count of 4 gives a step of 3 and values min, min+3, min+6, min+9.
            if (controlInfo.Id != (uint)ControlId.AcGpu
                && ((controlInfo.MaximumBiosValue - controlInfo.MinimumBiosValue) % (controlInfo.ValueCount - 1)) > 0)
            {
                // For all other controls, we want to make sure the datastep conversion is a whole number, since hardware
                // only supports integeral settings.
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiValueStepSize, "Step size for data values must be a whole number");
                Log.LogError("BIOS value step size was not a whole number for control id {0}", ControlIdHelper.ControlIdToString(controlInfo.Id));
                return false;
            }

            if (controlInfo.MinimumBiosValue > controlInfo.MaximumBiosValue || controlInfo.MinimumDisplayValue > controlInfo.MaximumDisplayValue)
            {
                ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiMinMax, "Maximum Bios Value and Maximum Display value cannot be less than the Minimum settings");
                Log.LogError("Min values cannot be greater than max values for control id: " + controlInfo.Id);
                return false;
            }

            // Setting i is the minimum plus i steps on both sides, so with a whole BIOS step the
            // last setting lands exactly on MaximumBiosValue.
            for (uint i = 0; i < controlInfo.ValueCount; i++)
            {
                uint biosValue = controlInfo.MinimumBiosValue + (i * biosStepSize);
                decimal displayValue = TranslateSettingValue(controlInfo.Precision, (int)(controlInfo.MinimumDisplayValue + (i * displayStepSize)));

                validList.Add(new AcpiHardwareControlSetting
                {
                    HardwareValue = biosValue,
                    DisplayValue = displayValue
                });
            }

            return true;
        }

        /// <summary>
        /// Divides by ten once per unit of precision through repeated multiplication by 0.1:
        /// precision 2 turns 1250 into 12.50, and precision 0 returns the value unchanged.
        /// </summary>
        private static decimal TranslateSettingValue(uint settingPrecision, int settingValue)
        {
            decimal displayValue = (decimal)settingValue;

            for (int i = 0; i < settingPrecision; i++)
            {
                displayValue *= (decimal)0.1;
            }

            return displayValue;
        }

        /// <summary>
        /// Turns the service's value list into settings in the order received. Returns false when
        /// the call throws, the status is non-zero, the list is null or two entries share a BIOS
        /// value; ControlId and SupportedValues are set only on success.
        /// </summary>
        private bool TryParseDiscreteControl(AcpiControlInfo controlInfo, out AcpiHardwareControlData controlData)
        {
            Contract.Assert(controlInfo.ValueCount == (uint)SpecialValues.DiscreteValuesFlag, "Control Value Count must be equal to the discrete values flag");

            controlData = new AcpiHardwareControlData();

            uint acpiStatus = 0;
            IEnumerable<AcpiDiscreteValue> supportedValues = null;

            try
            {
                acpiHwService.GetSupportedDiscreteValues(controlInfo.Id, out acpiStatus, out byte[] data);
                // A non-zero status leaves supportedValues null, so the null check below returns
                // false.
                if (acpiStatus != 0)
                {
                    Log.LogError("GetSupportedDiscreteValues returned ACPI bios error code = {0}", acpiStatus);
                }
                else
                {
                    supportedValues = AcpiHardwareSerialization.FromGetSupportedDiscreteValues(data);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not read discrete values information for control {0}", ControlIdHelper.ControlIdToString(controlInfo.Id));
                Log.LogWarning(e);
                return false;
            }

            if (supportedValues == null)
            {
                Log.LogWarning("Returned supported values list was null");
                return false;
            }

            var validList = new List<AcpiHardwareControlSetting>();

            foreach (AcpiDiscreteValue value in supportedValues)
            {
                decimal displayValue = TranslateSettingValue(controlInfo.Precision, value.DisplayValue);

                // A repeated BIOS value rejects the whole control, not just the repeat: values 1,
                // 2, 1 fail at the third entry. Display values are not checked for repeats.
                if (validList.Contains(p => p.HardwareValue == value.BiosValue))
                {
                    ControlValidationManager.Add(controlInfo.Id, ValidationErrorType.AcpiDiscreteUniqueness, "Supported values for discrete control are not unique");
                    validList.Clear();
                    return false;
                }

                validList.Add(new AcpiHardwareControlSetting
                {
                    HardwareValue = value.BiosValue,
                    DisplayValue = displayValue
                });
            }

            controlData.ControlId = controlInfo.Id;
            controlData.SupportedValues = validList;
            return true;
        }
    }
}
