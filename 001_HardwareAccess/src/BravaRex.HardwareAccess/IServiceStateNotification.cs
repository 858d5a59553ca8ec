using System;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Announces changes of the service's and the system's power state.
    /// </summary>
    public interface IServiceStateNotification
    {
        event EventHandler OnServiceShutDown;

        event EventHandler OnSystemEnteringSuspend;

        event EventHandler OnSystemResumingFromSuspend;
    }
}
