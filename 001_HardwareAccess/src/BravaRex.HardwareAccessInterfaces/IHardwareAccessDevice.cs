using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// A device that exposes tuning controls and writes them to the hardware.
    /// </summary>
    public interface IHardwareAccessDevice
    {
        /// <summary>
        /// Gets the controls the device supports.
        /// </summary>
        IEnumerable<TuningControlData> TuningControls { get; }

        /// <summary>
        /// Gets a value indicating whether the device applies writes at run time.
        /// </summary>
        bool IsRealTimeDevice { get; }

        /// <summary>
        /// Gets a value indicating whether the device supplies the default values of its controls.
        /// </summary>
        bool SuppliesDefaultValue { get; }

        /// <summary>
        /// Gets a value indicating whether the device receives writes to every control, not only its own.
        /// </summary>
        bool PromiscuousListener { get; }

        /// <summary>
        /// Reads the current value of a control from the hardware.
        /// </summary>
        decimal GetTuningControlByID(uint controlID);

        /// <summary>
        /// Writes a value to a control.
        /// </summary>
        TuningResult Write(uint controlId, decimal value);
    }
}
