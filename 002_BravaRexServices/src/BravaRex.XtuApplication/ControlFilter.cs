namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// Drops the aggregated controls that have no supported value left: nothing can be shown or proposed for them.
    /// </summary>
    internal class ControlFilter : IControlFilter
    {
        public IList<TuningControlData> FilterControlList(IList<TuningControlData> controls)
        {
            foreach (TuningControlData control in controls.Where(c => c.SupportedValues == null || !c.SupportedValues.Any()))
            {
                Log.LogInformation("- Filtered out {0}: no supported values", ControlIdHelper.ControlIdToString(control.ControlId));
            }

            return controls.Where(c => c.SupportedValues != null && c.SupportedValues.Any()).ToList();
        }
    }
}
