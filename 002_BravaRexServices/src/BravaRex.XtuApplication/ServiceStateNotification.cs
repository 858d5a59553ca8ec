namespace BravaRex.XtuApplication
{
    using System;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// The service's own state events.
    /// </summary>
    public class ServiceStateNotification : IServiceStateNotification
    {
        public event EventHandler OnServiceShutDown;

        public event EventHandler OnSystemEnteringSuspend;

        public event EventHandler OnSystemResumingFromSuspend;

        /// <summary>
        /// Tells the listeners that the service stops.
        /// </summary>
        public void ShutDown()
        {
            this.OnServiceShutDown?.Invoke(this, EventArgs.Empty);
        }
    }
}
