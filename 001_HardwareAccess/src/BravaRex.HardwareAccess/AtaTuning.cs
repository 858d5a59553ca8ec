using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Exposes ATA drive fields as tuning controls. Each field is read once at initialization, raw
    /// values are mapped to display values, and chosen display values are written back.
    /// </summary>
    public class AtaTuning : IHardwareAccessDevice
    {
        private IAtaAccess ataAccess;
        private AtaValueConversion valueConverter;
        private IRegistryAbstraction registry;
        private List<AtaTuningControl> tuningControl = new List<AtaTuningControl>();
        private Dictionary<uint, AtaFieldId> ataControlMap = new Dictionary<uint, AtaFieldId>();

        /// <summary>
        /// Resolves its dependencies from the IoC container.
        /// </summary>
        public AtaTuning()
            : this(IoC.Resolve<IAtaAccess>(), 
                   IoC.Resolve<AtaValueConversion>(),
                   IoC.Resolve<IRegistryAbstraction>()) 
        { }

        public AtaTuning(IAtaAccess access, AtaValueConversion converter, IRegistryAbstraction reg)
        {
            Contract.Assert(access != null, "ataAccess must not be null");
            this.ataAccess = access;
            this.valueConverter = converter;
            this.registry = reg;

            Contract.Assert(tuningControl != null, "tuningControl must not be null");
            Contract.Assert(ataControlMap != null, "ataControlMap must not be null");
        }

        /// <summary>
        /// Tells whether the device is meant to report real-time, or accurate change events.
        /// An event is meant to be considered real-time if it will call OnTuningChange within six (6) seconds of a hardware change.
        /// In addition to this, non-real-time devices will not be written during a power state change to prevent overloads.
        /// </summary>
        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Tells whether the device is meant to report a hardware-supplied default value for each control's hardware default setting.
        /// If this is the case, the device must call OnTuningChange with a change for each tuning control after initialization.
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get { return false; }
        }
        /// <summary>
        /// Tells whether the device is meant to be a listen-only device.
        /// Normally, this means that the application will ignore the values reported by the device.
        /// The device may still supply values, since it will be written with all zeroes on disable, and will provide its control metadata if asked.
        /// Effectively, listen-only means "please let me do the control's work for me."
        /// </summary>
        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Reports all of the available tuning controls.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // Default mirrors the value read at initialization or the last successful write.
                // Read-only controls are reported as not settable and as needing a reboot.
                return tuningControl.Select(v => new TuningControlData()
                {
                    ControlId = v.ControlId,
                    Settable = !v.ReadOnly,
                    RebootRequired = v.ReadOnly,
                    Active = v.ActiveValue,
                    Default = v.ActiveValue,
                    SupportedValues = v.ValueMapping.Select(vm => vm.DisplayValue),
                });
            }
        }

        /// <summary>
        /// Initializes the class
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
           // Without the registry flag no controls are created, so every Write returns
           // NotApplicable.
           if(registry.GetSsdTuningEnable)
            {
                InitializeAtaControlMaps();

                // get all of the ATA controls for the device
                foreach (KeyValuePair<uint, AtaFieldId> kvp in ataControlMap)
                {
                    // Each control is guarded separately, so one failing field is logged and left
                    // out without stopping the rest.
                    try
                    {
                        // Starts writable. InitializeAtaControl raises this to read-only if the
                        // drive's current value maps to a read-only entry.
                        AtaTuningControl control = InitializeAtaControl(kvp.Key, kvp.Value, false);
                        if (control != null)
                        {
                            tuningControl.Add(control);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Write the provided value out to a tuning control
        /// </summary>
        /// <param name="controlId">Id of the control</param>
        /// <param name="value">Value to set to the control</param>
        /// <returns>The success or failure of the tuning event</returns>
        public WriteResult Write(uint controlId, decimal value)
        {
            Contract.Assert(tuningControl != null, "tuningControl must not be null");

            // find the entry in the control table
            AtaTuningControl entry = tuningControl.Where(v => v.ReadOnly == false)
                .SingleOrDefault(v => v.ControlId == controlId);

            // Unknown ids and read-only controls both fall through to NotApplicable rather than
            // InvalidValue.
            if (entry != null)
            {
                // The value must equal a display value exactly. For PowerStatus, 450 selects write
                // value 2 (2 * 25 + 400). Read-only values were filtered out and cannot be chosen.
                AtaValueMapping mapping = entry.ValueMapping.FirstOrDefault(v => v.DisplayValue == value);
                if (mapping == null)
                {
                    return WriteResult.InvalidValue;
                }

                int status = 0;
                try
                {
                    IAtaDrive drive;
                    GetDrive(controlId, out drive);

                    status = ataAccess.WriteAtaField(drive, entry.FieldId, mapping.WriteValue);
                }
                catch (Exception e)
                {

                    Log.LogError(e.ToString());
                    return WriteResult.InvalidValue;
                }

                // Any nonzero status counts as failure and leaves ActiveValue unchanged.
                if (status != 0)
                {
                    return WriteResult.InvalidValue;
                }

                // Updated only after a successful write, so TuningControls reports what the drive
                // accepted.
                entry.ActiveValue = mapping.DisplayValue;

                return WriteResult.Success;
            }

            // we couldn't find it, may be part of someone else's collection
            return WriteResult.NotApplicable;
        }

        // scan all drives and device states to populate the control/field data
        private AtaTuningControl InitializeAtaControl(uint controlId, AtaFieldId ataId, bool readOnly)
        {
            ulong dataValue;
            AtaFieldInfo fieldInfo = ataAccess.GetFieldInfo(ataId);

            // A control whose drive is missing or whose read throws is skipped by returning null.
            if (!TryReadAta(controlId, ataId, out dataValue))
            {
                return null;
            }

            // get the valid settings
            decimal multiplier;
            List<AtaSupportedValue> supportedValues = valueConverter.GetAtaSupportedValues(fieldInfo);

            // The multiplier only scales the values shown in log messages. The reported value
            // comes from the mapping's DisplayValue.
            if (!valueConverter.AtaMultipliers.TryGetValue(ataId, out multiplier))
            {
                multiplier = 1;
            }

            IEnumerable<AtaValueMapping> valueMappingList = null;

            // the value map contains the writeValue for each control, created
            // from the supported values of the field
            {
                // Select is lazy, so Last, FirstOrDefault and the stored ValueMapping each build
                // fresh mapping objects. Changes to one enumeration's objects are not seen by the
                // next.
                valueMappingList = supportedValues.Select(v => new AtaValueMapping()
                {
                    DisplayValue = v.DisplayValue,
                    MappedValues = new ulong[] { v.WriteValue },
                    WriteValue = v.WriteValue,
                    ReadOnly = v.ReadOnly
                });

                // Assumes the supported values are non-empty and ascend by WriteValue. Last throws
                // on an empty list, and that exception is caught and logged in Initialize. For
                // PowerStatus the last write value is 8, so a raw 9 is rejected.
                if (dataValue > valueMappingList.Last().WriteValue)
                {
                    Log.LogError("The value of {0} for control {1} is outside of the control's range.", 
                        (decimal)dataValue * multiplier, 
                        ControlIdHelper.ControlIdToString(controlId));

                    return null;
                }
            }

            decimal activeValue = (decimal)dataValue * multiplier;

            // A raw value inside the range but matching no mapping is also rejected.
            AtaValueMapping activeMapping = valueMappingList
                        .FirstOrDefault(mapping =>
                            mapping.MappedValues.Contains(dataValue));
            if (activeMapping == null)
            {
                Log.LogError("- Could not map active value of {0} for Control {1}",
                            activeValue,
                            ControlIdHelper.ControlIdToString(controlId));
                return null;
            }
            else
            {
                activeValue = activeMapping.DisplayValue;
                // A read-only current value locks the whole control, even though other values
                // could be written.
                readOnly |= activeMapping.ReadOnly;
            }

            return new AtaTuningControl()
            {
                FieldId = ataId,
                ControlId = controlId,
                ActiveValue = activeValue,
                ReadOnly = readOnly,
                ValueMapping = valueMappingList.Where(v => !v.ReadOnly),
            };
        }

        /// <summary>
        /// Find out what the mapping of each control and its ID is by querying the ATA Field Resolver.
        /// </summary>
        private void InitializeAtaControlMaps()
        {
            foreach (IAtaDrive drive in ataAccess.Drives)
            {
            }
        }

        // reads a value for the specified drive and handles errors
        // always returns a value, no checks/balances necessary
        private bool TryReadAta(uint controlId, AtaFieldId ata, out ulong value)
        {
            // Value stays zero on every false return.
            value = 0;
            IAtaDrive drive;
            bool driveFound = GetDrive(controlId, out drive);
            try
            {
                if (driveFound)
                {
                    value = ataAccess.ReadAtaField(drive, ata);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // A read exception is logged as a warning and reported only as false.
                Log.LogWarning(e);
                // we will simply get a zero value and assume failure
                return false;
            }

            return true;
        }

        // locate a drive that matches this control id
        private bool GetDrive(uint controlId, out IAtaDrive result)
        {
            result = null;

            foreach (IAtaDrive drive in ataAccess.Drives)
            {
                // Bits 24-27 of the control id are masked out before comparing. Ids that differ
                // only there resolve to the same drive, and the first match wins.
                if (drive.ControlCode == (controlId & 0xF0FFFFFF))
                {
                    result = drive;
                    return true;
                }
            }

            return false;
        }

        internal class AtaValueMapping
        {
            public decimal DisplayValue { get; set; }
            public ulong WriteValue { get; set; }
            public bool ReadOnly { get; set; }
            public IEnumerable<ulong> MappedValues { get; set; }
        }

        internal class AtaTuningControl
        {
            public AtaFieldId FieldId { get; set; }
            public uint ControlId { get; set; }
            public bool ReadOnly { get; set; }
            public decimal ActiveValue { get; set; }
            public IEnumerable<AtaValueMapping> ValueMapping { get; set; }
        }
    } 
}
