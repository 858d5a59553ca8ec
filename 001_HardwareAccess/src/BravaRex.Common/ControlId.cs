namespace BravaRex.Common
{
    /// <summary>
    /// Ids of controls that the BIOS provides over ACPI.
    /// </summary>
    public static class ControlId
    {
        public const uint AcGpu = 326;
    }
}
