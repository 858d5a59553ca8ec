namespace BravaRex.HardwareAccess
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// Step the current value to the given write value
    /// </summary>
    public class WriteStepping : IWriteStepping
    {
        /// <summary>
        /// The write stepping configuration files
        /// </summary>
        private IWriteSteppingConfiguration steppingConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteStepping"/> class.
        /// </summary>
        /// <param name="steppingConfiguration">The stepping config to use</param>
        public WriteStepping(IWriteSteppingConfiguration steppingConfiguration)
        {
            Contract.Assert(steppingConfiguration != null, "steppingConfiguration must not be null");
            this.steppingConfiguration = steppingConfiguration;
        }

        /// <summary>
        /// Determines the step list between the current value and the requested value
        /// </summary>
        /// <param name="tuningControlData">Current tuning control data</param>
        /// <param name="writeValue">value to use to calculate how many steps, if any, are required</param>
        /// <returns>list of steps</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Covered by assertion")]
        public IEnumerable<decimal> StepChange(TuningControlData tuningControlData, decimal writeValue)
        {
            Contract.Assert(tuningControlData != null, "tuningControlData must not be null");
            Contract.Assert(tuningControlData.SupportedValues != null, "supportedValues enumeration must not be null");

            decimal stepSize;
            // Controls without a configured step size are written in one go: the result is just
            // the write value, and it is not checked against the supported values.
            if (!this.steppingConfiguration.ControlRequiresStepping(tuningControlData.ControlId, out stepSize))
            {
                List<decimal> directStep = new List<decimal>() 
                {
                    writeValue 
                };
                return directStep;
            }

            // Only stepped controls reject an unsupported target, and they return null rather than
            // an empty list.
            if (!tuningControlData.SupportedValues.Contains(writeValue))
            {
                // value isn't valid
                return null;
            }

            List<decimal> supportedValues = tuningControlData.SupportedValues.ToList();
            int index = supportedValues.IndexOf(tuningControlData.Active);
            // A zero step would make GenerateNextStep recurse on the same value forever.
            Contract.Assert(stepSize > 0, "stepSize must be greater than zero");
            Contract.Assert(index >= 0, "Current value must be a supported value");

            IList<decimal> stepList = new List<decimal>();
            // GenerateNextStep only walks upward, so a downward change is built from the target up
            // to Active and then flipped. E.g. values 0..6, step 2, Active 6, write 1: the walk
            // gives [3,5,6], reversing gives [6,5,3], and dropping Active and appending 1 gives
            // [5,3,1].
            if (writeValue < tuningControlData.Active)
            {
                GenerateNextStep(stepList, supportedValues, tuningControlData.Active, stepSize, writeValue);
                Contract.Assert(stepList.Count > 0, "stepList must not be empty");
                stepList = stepList.Reverse().ToList();
                stepList.RemoveAt(0);
                stepList.Add(writeValue);
            }
            else
            {
                // An upward change; writing the current value gives an empty list.
                GenerateNextStep(stepList, supportedValues, writeValue, stepSize, tuningControlData.Active);
            }

            return stepList;
        }

        /// <summary>
        /// Internal routine which recursively adds steps to the step list to get form current value to requested value
        /// </summary>
        /// <param name="stepList">step list to populate</param>
        /// <param name="supportedValues">List of values which can be written per multiplier</param>
        /// <param name="writeValue">value to end the step list at</param>
        /// <param name="stepSize">size of each step</param>
        /// <param name="currentValue">value to start the step from</param>
        internal static void GenerateNextStep(IList<decimal> stepList, IList<decimal> supportedValues, decimal writeValue, decimal stepSize, decimal currentValue)
        {
            // Needs writeValue >= currentValue and ascending supportedValues. A step never exceeds
            // stepSize unless no supported value lies within it, in which case the next supported
            // value is taken. E.g. values 0,5,10, step 3, from 0 to 10 gives [5,10].
            Contract.Assert(stepList != null, "stepList must already be initialized and non-null");
            int index = supportedValues.IndexOf(currentValue);
            Contract.Assert(index >= 0, "Current value must be a supported value");

            // for ease, assume knee on multiplier and supported values are in increasing order
            if (writeValue.Equals(currentValue))
            {
                return;
            }
            
            // Clamping makes the last step land exactly on the target.
            var nextValue = currentValue + stepSize;
            if (nextValue > writeValue)
            {
                nextValue = writeValue;
            }

            bool updateKnee = false;
            decimal knee = currentValue;
                
            // The scan starts at currentValue itself, so knee tracks the largest supported value
            // not above nextValue until the loop stops.
            for (int i = index; !updateKnee && i < supportedValues.Count; i++)
            {
                if (supportedValues[i] == nextValue)
                {
                    // no update required, already at a supported value
                    knee = supportedValues[i];
                    stepList.Add(knee);
                    updateKnee = true;
                    if (supportedValues[i].Equals(writeValue))
                    {
                        // found the value, we are done writing the value
                        return;
                    }
                }
                else if (supportedValues[i] > nextValue)
                {
                    // need to adjust the knee, the step requires
                    // an unsupported value, use the next valid one
                    if (knee.Equals(currentValue))
                    {
                        // No supported value lies between current and nextValue, so take the first
                        // one above it: a step larger than stepSize rather than no progress.
                        knee = supportedValues[i];
                    }

                    // Otherwise step to the last supported value below nextValue.
                    stepList.Add(knee);
                    updateKnee = true;
                    continue;
                }
                else
                {
                    knee = supportedValues[i];
                }
            }
            
            // if we're updating the knee, we havent finished the list
            if (updateKnee)
            {
                // Recursion depth grows with the number of steps.
                GenerateNextStep(stepList, supportedValues, writeValue, stepSize, knee);
            }
            else
            {
                // Reached only when every remaining supported value is below nextValue; the
                // largest is appended and stepping ends.
                stepList.Add(knee);
            }
        }
    }
}
