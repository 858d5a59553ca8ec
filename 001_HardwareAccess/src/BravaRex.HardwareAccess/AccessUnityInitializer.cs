/*
 * Registers the hardware-access layer's implementations with the IoC container when the layer
 * starts up, logging before and after. Tuning devices and monitors share one interface per group,
 * so each is registered under a name that tells them apart. The remaining services each have one
 * implementation for their interface and are registered without a name. Other classes depend on
 * these names: ClientTdpControlsAccess looks up the window-control device by the exact string used
 * here.
 */
namespace BravaRex.HardwareAccess
{
    using System.Diagnostics.CodeAnalysis;
    using BravaRex.Common;
    using BravaRex.HardwareAccess.VFDomainAccess;
    using BravaRex.HardwareAccess.Translators;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    [InitializationFixture]
    internal static class AccessUnityInitializer
    {
        /// <summary>
        /// Performs initialization for all of the common layer components.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Can't be avoided unless we move to a config file based initialization")]
        [InitializationMethod]
        public static void Initialize()
        {
            Log.LogImportant("Initializing AccessUnityInitializer");

            // The performance counter factory is built here and registered as an already built
            // instance, rather than as a type for the container to construct.
            var perfCounterFactory = new PerformanceCounterFactory();
            IoC.RegisterInstance<IPerformanceCounterFactory>(perfCounterFactory);

            //Register all HardwareAccessDevice Services
            IoC.RegisterSingleton<IHardwareAccessDevice, MsrTuning>("Msr");
            // ClientTdpControlsAccess.Write resolves "TdpWindowControls" by this exact string and
            // skips the PL1 time-window write if the result is not a TdpWindowControlsAccess.
            // Renaming the registration here must be matched there, or that write is skipped.
            IoC.RegisterSingleton<IHardwareAccessDevice, ClientTdpControlsAccess>("TdpControls");
            IoC.RegisterSingleton<IHardwareAccessDevice, TdpWindowControlsAccess>("TdpWindowControls");
            IoC.RegisterSingleton<IHardwareAccessDevice, OcMailboxTuning>("OcMailbox");
            // From here on the registrations use nameof, so each registration name follows its
            // class name if the class is renamed, unlike the string literals above.
            IoC.RegisterSingleton<IHardwareAccessDevice, CflTurboRatioControls>(nameof(CflTurboRatioControls));
            IoC.RegisterSingleton<IHardwareAccessDevice, EfficientCorePackageTurboRatioAccess>(nameof(EfficientCorePackageTurboRatioAccess));
            IoC.RegisterSingleton<IHardwareAccessDevice, PerCoreRatioControls>(nameof(PerCoreRatioControls));
            IoC.RegisterSingleton<IHardwareAccessDevice, RingVoltageFrequencyTuning>(nameof(RingVoltageFrequencyTuning));
            IoC.RegisterSingleton<IHardwareAccessDevice, GraphicsVoltageFrequencyTuning>(nameof(GraphicsVoltageFrequencyTuning));
            IoC.RegisterSingleton<IHardwareAccessDevice, NGUVoltageFrequencyTuning>(nameof(NGUVoltageFrequencyTuning));

            IoC.RegisterSingleton<IHardwareAccessDevice, XmpAccess>(nameof(XmpAccess));
            IoC.RegisterSingleton<IHardwareAccessDevice, RealTimeMemoryFrequencyAccess>(nameof(RealTimeMemoryFrequencyAccess));
            // ComputeAndSoCBclkTuning appears three times in this method: as a tuning device, as
            // the IComputeBclkProvider and as a monitor under its own type name. It implements all
            // three interfaces.
            IoC.RegisterSingleton<IHardwareAccessDevice, ComputeAndSoCBclkTuning>(nameof(ComputeAndSoCBclkTuning));
            IoC.RegisterSingleton<IHardwareAccessDevice, CoreParkingControls>(nameof(CoreParkingControls));
            IoC.RegisterSingleton<IHardwareAccessDevice, ThrottleTemperatureControl>(nameof(ThrottleTemperatureControl));
            IoC.RegisterSingleton<IHardwareAccessDevice, SmiTuning>(nameof(SmiTuning));

            //Register Misc Services
            IoC.RegisterSingleton<ICpuidInfoAccess, CpuidInfoAccess>();
            IoC.RegisterSingleton<IOcMailboxAccess, OcMailboxAccess>();
            IoC.RegisterSingleton<ISPDAccess, SPDAccess>();
            IoC.RegisterSingleton<IPlatformInformation, PlatformInformation>();
            IoC.RegisterSingleton<IComputeBclkProvider, ComputeAndSoCBclkTuning>();
            IoC.RegisterSingleton<IMsrAccess, MsrAccess>();
            IoC.RegisterSingleton<IXmpDataAccess, XmpDataAccess>();
            IoC.RegisterSingleton<IAcpiHwInit, AcpiHwInit>();

            //Register Monitors Services
            IoC.RegisterSingleton<IHardwareMonitorAccess, MsrMonitorAccess>("Msr");
            IoC.RegisterSingleton<IHardwareMonitorAccess, CpuMonitorAccess>("Cpu");
            IoC.RegisterSingleton<IHardwareMonitorAccess, MemoryUtilizationMonitor>(nameof(MemoryUtilizationMonitor));
            IoC.RegisterSingleton<IHardwareMonitorAccess, CpuUtilizationMonitor>(nameof(CpuUtilizationMonitor));
            IoC.RegisterSingleton<IHardwareMonitorAccess, ComputeAndSoCBclkTuning>(nameof(ComputeAndSoCBclkTuning));

            //Common
            IoC.RegisterSingleton<IAuxiliaryWatchdogFlag, AuxiliaryWatchdogFlag>();
            IoC.RegisterSingleton<IWatchdogAccess, XtuWatchdogAccess>();

            //Translators
            IoC.RegisterSingleton<OcMailboxValueConversion, OcMailboxValueConversion>();

            Log.LogImportant("AccessUnityInitializer Initialized");
        }
    }
}
