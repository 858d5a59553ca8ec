namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Where a base clock comes from: the processor's own generator or an external clock chip.
    /// </summary>
    public enum BclkSource
    {
        InternalBclk = 0,
        ExternalBclk = 1,
    }
}
