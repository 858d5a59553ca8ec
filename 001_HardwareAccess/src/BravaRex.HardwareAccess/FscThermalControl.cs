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
    ///   Controls the fan duty cycle for Fan state controllers in the IO chip / EC
    /// </summary>
    public class FscThermalControl : IHardwareAccessDevice
    {
        /// <summary>
        /// This sentinel lies outside the 0..100 duty range, so it cannot be mistaken for a real
        /// percentage.
        /// </summary>
        private const decimal AutomaticSpeedValue = decimal.MaxValue;

        private readonly IThermalHardwareService thermalService;

        private List<TuningControlData> controlData = new List<TuningControlData>();

        /// <summary>
        ///   Initializes a new instance of the <see cref="FscThermalControl" /> class.
        /// </summary>
        /// <param name="thermalService"> </param>
        public FscThermalControl(IThermalHardwareService thermalService)
        {
            Contract.Assert(thermalService != null, "thermalService must not be null");
            this.thermalService = thermalService;
        }

        #region IHardwareAccessDevice Implementation

        /// <summary>
        ///   Controller Does not supply a default value for writing in its own controllers
        /// </summary>
        public bool SuppliesDefaultValue => false;

        /// <summary>
        ///   Always true for a control registered as realtime support.
        /// </summary>
        public bool IsRealTimeDevice => true;

        /// <summary>
        ///   Whether this driver/device wants to see all other driver's data values as they are written
        /// </summary>
        public bool PromiscuousListener => false;

        /// <summary>
        ///   Returns the list of controls this device handles.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls => controlData;

        /// <summary>
        ///   Called to initialize the controller. Sets up the internal list of controls that
        ///   this controller implements and their current state.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing FSC Thermal Control Device");

            // Add automatic speed value, then the duty cycle percentages
            var singleSupportedValues = new List<decimal>();
            singleSupportedValues.Add(AutomaticSpeedValue);

            // The supported values end up as the automatic sentinel followed by 0 through 100,
            // which is 102 entries in total.
            for (decimal i = 0;
                 i <= 100;
                 i++)
            {
                singleSupportedValues.Add(i);
            }

            // Setup each fan controller control
            foreach (var fanController in thermalService.FanControllerData)
            {
                var activeValue = fanController.Automatic
                    ? AutomaticSpeedValue
                    : fanController.ManualDutyCycle;

                var fanControl = new TuningControlData
                {
                    ControlId = fanController.FanControllerId,
                    RebootRequired = false,
                    Settable = true,
                    SupportsDynamicMode = true,
                    SupportedValues = singleSupportedValues.ToList(),
                    Active = activeValue,
                    AtBoot = activeValue,
                    Default = activeValue
                };

                Log.LogInformation("+ Found Fan Controller {0}", ControlIdHelper.ControlIdToString(fanControl.ControlId));
                controlData.Add(fanControl);
            }

            Log.LogImportant("FSC Thermal Control Device Initialized");
        }

        /// <summary>
        ///   Writes the specified value to the appropriate control in the device.
        /// </summary>
        /// <param name="controlId"> The control to write to. </param>
        /// <param name="value"> The value to write. </param>
        public WriteResult Write(uint controlId, decimal value)
        {
            // check to see if we even handle this control
            if (!controlData.Contains(v => v.ControlId == controlId))
            {
                return WriteResult.ControlNotSupported;
            }

            var result = false;
            try
            {
                // Convert the automatic speed value to a bool telling whether it's automatic or not
                bool automatic = (value == AutomaticSpeedValue);
                // When automatic is true, the sentinel itself is passed as the duty cycle
                // argument.
                result = thermalService.WriteControllerDutyCycle(controlId, automatic, value);
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught performing controller write on the thermal service.");
                result = false;
            }

            // A false return and an exception are both reported as Error, with no distinction
            // between them.
            if (!result)
            {
                return WriteResult.Error;
            }

            return WriteResult.Success;
        }

        /// <summary>
        ///   Gets the tuning control by ID.
        /// </summary>
        /// <param name="controlID"> </param>
        /// <returns> </returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        #endregion
    }
}
