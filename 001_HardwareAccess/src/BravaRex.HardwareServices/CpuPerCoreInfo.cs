namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The CPUID registers read on one core.
    /// </summary>
    public class CpuPerCoreInfo
    {
    }
}
