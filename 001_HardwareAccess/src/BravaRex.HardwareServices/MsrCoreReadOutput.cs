namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A register read on several cores.
    /// </summary>
    public class MsrCoreReadOutput
    {
    }
}
