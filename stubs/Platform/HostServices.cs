namespace BravaRex.Platform
{
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using PlatformDetection;

    /// <summary>
    /// What the simulated machine has outside the processor cores.
    /// </summary>
    internal class PlatformDetect : IPlatformDetect
    {
        private readonly SimulatedPlatform platform;

        public PlatformDetect(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public bool IsiGfxPresent => platform.IntegratedGraphics;
    }

    /// <summary>
    /// The service's registry settings on the simulated machine.
    /// </summary>
    internal class RegistryAbstraction : IRegistryAbstraction
    {
        private readonly SimulatedPlatform platform;

        public RegistryAbstraction(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public bool DisableWatchdogTimer => platform.Registry.DisableWatchdogTimer ?? false;

        public int GetWatchdogRebootTimeOut => platform.Registry.WatchdogRebootTimeout ?? 600;

        public int GetWatchdogRuntimeTimeout => platform.Registry.WatchdogRuntimeTimeout ?? 10;
    }

    /// <summary>
    /// The operating system of the simulated machine. A restart is only recorded.
    /// </summary>
    internal class SystemMethods : ISystemMethods
    {
        private readonly SimulatedPlatform platform;

        public SystemMethods(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public void Reboot()
        {
            lock (platform)
            {
                platform.RebootRequests++;
                Log.LogImportant("Restart requested ({0} so far); the simulated machine records it and keeps running", platform.RebootRequests);
            }
        }
    }
}
