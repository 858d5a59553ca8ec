namespace BravaRex.HardwareServices
{
    using BravaRex.Common;

    /// <summary>
    /// Kinds of fault found in the control descriptions that the BIOS reports.
    /// </summary>
    public enum ValidationErrorType
    {
        ErcDcTransitional,
        ErcDcSupportedValues,
        RestrictedDynamicControl,
        DuplicateControl,
        AcpiControlValueCount,
        AcpiMinMax,
        AcpiValueStepSize,
        AcpiDiscreteUniqueness,
        ValueNotSupported,
        ActiveValueNotSupported,
    }

    /// <summary>
    /// Reports the faults found while reading the BIOS's control descriptions.
    /// </summary>
    public static class ControlValidationManager
    {
        public static void Add(uint controlId, ValidationErrorType type, string message)
        {
            Log.LogWarning("Control {0} failed validation ({1}): {2}", ControlIdHelper.ControlIdToString(controlId), type, message);
        }
    }
}
