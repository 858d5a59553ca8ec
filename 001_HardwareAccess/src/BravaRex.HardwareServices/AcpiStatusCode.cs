namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Status codes of the ACPI tuning interface.
    /// </summary>
    public enum AcpiStatusCode : uint
    {
        AcpiOK = 0,
    }
}
