namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A base clock domain.
    /// </summary>
    public enum BclkDomain
    {
        CoreCompute,
        SoC,
    }
}
