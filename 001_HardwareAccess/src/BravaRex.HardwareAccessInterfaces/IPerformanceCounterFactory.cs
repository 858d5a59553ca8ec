using System;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Creates operating system performance counters.
    /// </summary>
    public interface IPerformanceCounterFactory
    {
        /// <summary>
        /// Creates a counter; a null instance name selects a counter without instances.
        /// </summary>
        IPerformanceCounter CreatePerformanceCounter(string categoryName, string counterName, string instanceName);
    }

    public static class PerformanceCounterFactoryExtensions
    {
        /// <summary>
        /// Creates a counter whose instance name is worked out by the caller's function.
        /// </summary>
        public static IPerformanceCounter CreatePerformanceCounter(this IPerformanceCounterFactory factory, string categoryName, string counterName, Func<string> instanceNameProvider)
        {
            return factory.CreatePerformanceCounter(categoryName, counterName, instanceNameProvider());
        }
    }
}
