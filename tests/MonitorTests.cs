/*
 * Resolves one monitor access by name, starts it, waits until it is ready, and reads every monitor
 * it lists into a dictionary keyed by monitor id. Seeded machine settings and mailbox words show
 * up as the expected readings. Read is internal so that ErrorPathTests can run all monitor
 * accesses through it.
 */
namespace BravaRex.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using Xunit;

    /// <summary>
    /// Each group of monitors reports values computed from the simulated machine.
    /// </summary>
    public class MonitorTests
    {
        [Fact]
        public void MsrMonitorsFollowThePowerTemperatureAndClocks()
        {
            Service.StartWith(new Dictionary<string, object>()
            {
                { "Platform.SOC.Thermal.PackageTemp", 3532 },
                { "Platform.SOC.Power.PSys", 150000 },
            });

            Dictionary<uint, decimal> values = Read("Msr");

            Assert.Equal(80m, values[(uint)MonitorId.PackageTemperature]);
            // PSys 150000 is reported as 150 for package power, one thousandth of the seeded
            // value.
            Assert.Equal(150m, values[(uint)MonitorId.PackagePower]);
            // The core frequency is rounded to two places before the comparison with 4.1.
            Assert.Equal(4.1m, decimal.Round(values[MonitorIdHelper.CoreFrequency[0]], 2));
            Assert.Equal(3.8m, values[(uint)MonitorId.RingFrequency]);
        }

        [Fact]
        public void CpuMonitorsFollowTheGraphicsAndMemory()
        {
            Service.StartWith(new Dictionary<string, object>() { { "Platform.Graphics.IGfx.Performance.Frequency.ActualFrequency", 1900 } });

            Dictionary<uint, decimal> values = Read("Cpu");

            Assert.Equal(1900m, values[(uint)MonitorId.GfxFrequency]);
            Assert.Equal(6400m, decimal.Round(values[(uint)MonitorId.MemoryFrequency]));
        }

        [Fact]
        public void ReferenceClockMonitorsFollowTheMailbox()
        {
            Service.Start().MailboxWords[(0x28, 0, 0)][0] = 102000;

            // Monitor 15 of this group reports the mailbox value 102000 as 102.
            Assert.Equal(102m, Read("ComputeAndSoCBclkTuning")[15]);
        }

        [Fact]
        public void UtilizationMonitorsReadTheOperatingSystem()
        {
            Service.Start();

            decimal cpu = Read("CpuUtilizationMonitor")[1008];
            decimal memory = Read("MemoryUtilizationMonitor")[1009];

            // These come from the running operating system, so only a range and a positive value
            // are checked.
            Assert.InRange(cpu, 0m, 100m);
            Assert.True(memory > 0m);
        }

        private static Dictionary<uint, decimal> Read(string name)
        {
            return Read(IoC.Resolve<IHardwareMonitorAccess>(name));
        }

        internal static Dictionary<uint, decimal> Read(IHardwareMonitorAccess monitor)
        {
            monitor.StartMonitors();
            Stopwatch waited = Stopwatch.StartNew();
            // This polls every 50 ms for at most 5 seconds. After that it reads anyway, even if
            // the monitors never became ready.
            while (!monitor.MonitorsReady && waited.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
            }

            Dictionary<uint, decimal> values = monitor.AvailableMonitors.ToDictionary(m => m.MonitorId, m => monitor.GetMonitorCurrentValue(m.MonitorId));
            monitor.StopMonitors();
            return values;
        }
    }
}
