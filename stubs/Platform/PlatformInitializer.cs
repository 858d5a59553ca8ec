namespace BravaRex.Platform
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareServices;
    using PlatformDetection;

    [InitializationFixture]
    internal static class PlatformInitializer
    {
        /// <summary>
        /// Loads the platform file (the one BRAVAREX_PLATFORM names, or arrowlake-s.json beside the program), hands its
        /// WMI classes to WMI, and registers the stand-ins over it, and the state itself.
        /// </summary>
        [InitializationMethod]
        public static void Initialize()
        {
            string path = Environment.GetEnvironmentVariable("BRAVAREX_PLATFORM") is string named && named.Length > 0
                ? named
                : Path.Combine(AppContext.BaseDirectory, "arrowlake-s.json");
            SimulatedPlatform platform = SimulatedPlatform.Load(path);
            SimulatedPlatform.Current = platform;
            ManagementObjectSearcher.Classes = name => platform.Wmi.GetValueOrDefault(name);
            Log.LogImportant("Simulated platform loaded from {0}", path);

            IoC.RegisterInstance(platform);
            IoC.RegisterInstance<IIpfService>(new IpfService(platform));
            IoC.RegisterInstance<IOcMailboxService>(new OcMailboxService(platform));
            IoC.RegisterInstance<IMsrService>(new MsrService(platform));
            IoC.RegisterInstance<IWatchdogService>(new WatchdogService(platform));
            IoC.RegisterInstance<IAcpiHardwareService>(new AcpiHardwareService(platform));
            IoC.RegisterInstance<ISmiHardwareService>(new SmiHardwareService(platform));
            IoC.RegisterInstance<ISPDService>(new SpdService(platform));
            IoC.RegisterInstance<IPlatformDetect>(new PlatformDetect(platform));
            IoC.RegisterInstance<IRegistryAbstraction>(new RegistryAbstraction(platform));
            IoC.RegisterInstance<ISystemMethods>(new SystemMethods(platform));
        }
    }
}
