namespace BravaRex.HardwareAccess
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// generic implementation of the stepping configuration
    /// </summary>
    public class WriteSteppingConfiguration : IWriteSteppingConfiguration
    {
        /// <summary>
        /// hardcoded list of controls and step sizes
        /// </summary>
        private static List<SteppedControlInfo> steppedControlInfo = new List<SteppedControlInfo>()
        {
            new SteppedControlInfo(){ControlId = 1, StepSize = 3.0M},
            new SteppedControlInfo(){ControlId = 2, StepSize = 0.20M},
            new SteppedControlInfo(){ControlId = 34, StepSize = 0.20M},
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteSteppingConfiguration"/> class.
        /// </summary>
        public WriteSteppingConfiguration()
        {
        }

        /// <summary>
        /// Determines if stepping is required for a particular contorl
        /// </summary>
        /// <param name="controlId">Control id to get the step size of</param>
        /// <param name="stepSize">step size</param>
        /// <returns>True if stgepping is required, otherwise false</returns>
        public bool ControlRequiresStepping(uint controlId, out decimal stepSize)
        {
            // Only the listed control ids are stepped; any other id is written directly. If an id
            // were listed twice, the first entry would win.
            var controlInfo = steppedControlInfo.FirstOrDefault(v => v.ControlId == controlId);
            // Unstepped controls report a step size of 0, which StepChange never uses on that
            // path.
            stepSize = 0;
            if (controlInfo != null)
            {
                stepSize = controlInfo.StepSize;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Information per control id about the step size required for a control
        /// </summary>
        private class SteppedControlInfo
        {
            /// <summary>
            /// Gets or sets the control id this information corresponds to
            /// </summary>
            public uint ControlId { get; set; }

            /// <summary>
            /// Gets or sets the step size for this control ID
            /// </summary>
            public decimal StepSize { get; set; }
        }        
    }
}
