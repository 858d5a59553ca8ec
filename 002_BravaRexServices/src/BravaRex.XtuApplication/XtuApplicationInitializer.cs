/*
 * Maps eight tuning interfaces of the service to their classes in this assembly through
 * IoC.RegisterSingleton, inside the method marked for initialization.
 */
namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.HardwareAccess;

    [InitializationFixture]
    internal static class XtuApplicationInitializer
    {
        /// <summary>
        /// Registers the service's tuning logic.
        /// </summary>
        [InitializationMethod]
        public static void Initialize()
        {
            IoC.RegisterSingleton<ITuning, XtuTuning>();
            IoC.RegisterSingleton<ITuningAggregation, TuningAggregation>();
            IoC.RegisterSingleton<IDependencyResolution, DependencyResolution>();
            IoC.RegisterSingleton<IActivationOrdering, ActivationOrdering>();
            IoC.RegisterSingleton<IControlFilter, ControlFilter>();
            IoC.RegisterSingleton<IDerivedControls, DerivedControls>();
            // OneWayRunTimeControls needs an IPlatformInformation in its constructor, and no class
            // for that interface is registered here.
            IoC.RegisterSingleton<IOneWayRunTimeControls, OneWayRunTimeControls>();
            IoC.RegisterSingleton<IServiceStateNotification, ServiceStateNotification>();
        }
    }
}
