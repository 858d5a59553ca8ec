namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A class that provides the interface for
    /// accessing XMP data.
    /// </summary>
    public class XmpDataAccess : IXmpDataAccess
    {
        /// <summary>
        /// An ACPI hardware service instance
        /// </summary>
        private IAcpiHardwareService acpiHwService;

        /// <summary>
        /// A storage object that contains the collection
        /// for profile 1 XMP settings.
        /// </summary>
        private IEnumerable<XmpControlData> profile1Data;

        /// <summary>
        /// A storage object that contains the collection
        /// for profile 2 XMP settings.
        /// </summary>
        private IEnumerable<XmpControlData> profile2Data;

        /// <summary>
        /// Initializes a new instance of the XmpDataAccess class
        /// </summary>
        public XmpDataAccess()
            : this(IoC.Resolve<IAcpiHardwareService>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the XmpDataAccess class
        /// </summary>
        /// <param name="acpiService">An instance of a class
        /// that implements the IAcpiHardwareService interface.
        /// </param>
        public XmpDataAccess(IAcpiHardwareService acpiService)
        {
            // The parameterless constructor resolves the service from the container, so this check
            // also catches a failed resolution.
            Contract.Assert(acpiService != null, "acpiService must not be null.");
            this.acpiHwService = acpiService;
        }

        /// <summary>
        /// Gets the collection of data for Profile 1 controls.
        /// </summary>
        public IEnumerable<XmpControlData> Profile1Values
        {
            get
            {
                // The data loads lazily on first access. GetProfileData always stores a list for
                // profile 1, even an empty one after a failure, so the load is not retried.
                if (this.profile1Data == null)
                {
                    this.GetProfileData(1);
                }

                return this.profile1Data;
            }
        }

        /// <summary>
        /// Gets the collection of data for Profile 2 controls.
        /// </summary>
        public IEnumerable<XmpControlData> Profile2Values
        {
            get
            {
                if (this.profile2Data == null)
                {
                    this.GetProfileData(2);
                }

                return this.profile2Data;
            }
        }

        /// <summary>
        /// Translates a value that is represented as an integer raw value and a precision
        /// into a decimal value.
        /// </summary>
        /// <param name="settingPrecision">The "number of decimal places" portion of the value.</param>
        /// <param name="settingValue">The integer value for the object.</param>
        /// <returns>The decimal value that represents this setting after conversion from raw values.</returns>
        private static decimal TranslateSettingValue(uint settingPrecision, uint settingValue)
        {
            // The raw value is read as a signed int, so values above int.MaxValue come out
            // negative. For example, 0xFFFFFFFF gives -1.
            decimal result = (decimal)(int)settingValue;

            for (int i = 0; i < settingPrecision; i++)
            {
                // This decimal is 0.1, so each pass moves the decimal point one place left. For
                // example, precision 2 with a raw value of 1350 gives 13.50.
                result = result * new decimal(1, 0, 0, false, 1);
            }

            return result;
        }

        /// <summary>
        /// Gets a collection of XmpControlData objects from the platform
        /// for the profile ID requested.
        /// </summary>
        /// <param name="profileId">An integer value that represents the profile ID. Should be 1 or 2.</param>
        private void GetProfileData(uint profileId)
        {
            List<XmpControlData> profileData = new List<XmpControlData>();

            try
            {
                uint retCode = 0;

                // call the HW service object
                byte[] buffer;
                this.acpiHwService.GetXmpData(profileId, out retCode, out buffer);

                // A nonzero return code is only logged, and any buffer that came back is still
                // parsed.
                if (retCode != 0)
                {
                    Log.LogError("Error returned while getting xmp data for profile " + profileId + ": " + retCode);
                }

                // Check the returned buffer. If there are a valid number of objects,
                // deserialize the buffer and convert the data into the XmpControlData object
                if (buffer != null)
                {
                    // deserialize the buffer into a collection of XmpDisplayValue data
                    IEnumerable<XmpDisplayValue> acpiData = AcpiHardwareSerialization.FromGetXmpData(buffer);

                    // convert the XmpDisplayValues into XmpControlData objects and return the collection
                    if (acpiData != null)
                    {
                        // The raw value and precision are kept alongside the converted decimal, so
                        // callers can use either form.
                        foreach (XmpDisplayValue item in acpiData)
                        {
                            XmpControlData data = new XmpControlData
                            {
                                ControlId = item.ControlId,
                                Precision = item.Precision,
                                Value = item.DisplayValue,
                                FormattedValue = TranslateSettingValue(item.Precision, item.DisplayValue)
                            };

                            profileData.Add(data);
                        }
                    }
                }
                else
                {
                    Log.LogError("No XMP data found for profile " + profileId);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Exception thrown while retrieving XMP controls for profile " + profileId);
            }
            finally
            {
                // assign the instantiated collection to our storage object
                switch (profileId)
                {
                    // The assignment happens in finally, so it runs even after an exception. Any
                    // items added before the failure are kept, and an empty list still counts as
                    // loaded.
                    case 1:
                        this.profile1Data = profileData;
                        break;

                    case 2:
                        this.profile2Data = profileData;
                        break;

                    // Any other ID stores nothing, so the corresponding profile field stays null.
                    default:
                        Log.LogError("Invalid profile id selection provided: " + profileId);
                        break;
                }
            }
        }
    }
}
