/*
 * Wraps each operating system performance counter in a private adapter so callers depend only on
 * IPerformanceCounter. The factory builds the System.Diagnostics counter from the category,
 * counter and instance names and hands it to the adapter, which forwards each NextValue call to
 * it.
 */
namespace BravaRex.HardwareAccess
{
    using System.Diagnostics;
    using BravaRex.HardwareAccessInterfaces;

    /// <summary>
    /// Creates counters over the operating system's performance counters.
    /// </summary>
    public class PerformanceCounterFactory : IPerformanceCounterFactory
    {
        public IPerformanceCounter CreatePerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            return new SystemPerformanceCounter(new PerformanceCounter(categoryName, counterName, instanceName));
        }

        private class SystemPerformanceCounter : IPerformanceCounter
        {
            private readonly PerformanceCounter counter;

            public SystemPerformanceCounter(PerformanceCounter counter)
            {
                this.counter = counter;
            }

            public decimal NextValue()
            {
                // The cast turns the counter's float reading into the decimal the interface
                // returns.
                return (decimal)counter.NextValue();
            }
        }
    }
}
