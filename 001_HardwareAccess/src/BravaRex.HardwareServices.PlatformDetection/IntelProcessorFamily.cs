namespace BravaRex.HardwareServices.PlatformDetection
{
    using BravaRex.Common;

    /// <summary>
    /// Processor families by their Intel names.
    /// </summary>
    public static class IntelProcessorFamily
    {
        public const ProcessorFamily RaptorLake = ProcessorFamily.RaptorLake;
    }
}
