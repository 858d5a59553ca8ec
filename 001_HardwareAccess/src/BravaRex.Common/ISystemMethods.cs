namespace BravaRex.Common
{
    /// <summary>
    /// Operating system services the tuning service needs.
    /// </summary>
    public interface ISystemMethods
    {
        /// <summary>
        /// Restarts the machine.
        /// </summary>
        void Reboot();
    }
}
