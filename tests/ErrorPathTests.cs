/*
 * Starts the service on machines with overclocking locked, with the power limits locked, or with
 * no integrated graphics. Each test checks which controls and monitors stay available and what
 * still reaches the hardware. The controls come from ITuning, and the monitors come from every
 * monitor access that IoC resolves.
 */
namespace BravaRex.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.Platform;
    using BravaRex.XtuApplicationInterfaces;
    using Xunit;

    /// <summary>
    /// Parts that lock overclocking or the power limits, or lack integrated graphics.
    /// </summary>
    public class ErrorPathTests
    {
        private const uint PowerLimit1 = 48;
        private const uint PowerLimit2Enable = 49;
        private static readonly uint OneCoreTurboRatio = ControlIdHelper.CoreMaxTurboRatio[0];

        [Fact]
        public void OcLockedPartOffersNoOverclockingControls()
        {
            // The mailbox answers the command key "0x01,0x00,0x00" with completion code 5, and
            // from that the platform sets PLATFORM_OC_LOCKED.
            var file = new { OcMailbox = new { CompletionCodes = new Dictionary<string, int> { { "0x01,0x00,0x00", 5 } } } };
            Service.StartWith(new Dictionary<string, object>(), file);
            var platform = (PlatformInformation)Service.Resolve<IPlatformInformation>();
            ITuning tuning = Service.Resolve<ITuning>();

            Assert.True(platform.SystemCompatibilityFlags.HasFlag(SystemCompatibility.PLATFORM_OC_LOCKED));
            // On this machine the one-core turbo ratio, the core voltage override (2) and the core
            // voltage offset (34) are not listed, and a proposal to the ratio is refused. PL1 can
            // still be read, and the ring frequency monitor still reports 3.8.
            Assert.DoesNotContain(tuning.AvailableControls, c => c.ControlId == OneCoreTurboRatio || c.ControlId == 2 || c.ControlId == 34);
            Assert.False(Propose(tuning, OneCoreTurboRatio, 50));
            Assert.Null(Record.Exception(() => tuning.GetTuningControlByID(PowerLimit1)));
            Assert.Contains(IoC.TryResolveAll<IHardwareMonitorAccess>().SelectMany(MonitorTests.Read), m => m.Key == (uint)MonitorId.RingFrequency && m.Value == 3.8m);
        }

        [Fact]
        public void LockedPowerLimitsAreNotWrittenAtRunTime()
        {
            SimulatedPlatform machine = Service.StartWith(new Dictionary<string, object> { { "Platform.SOC.Power.PowerLimitLock", 1 } });
            ITuning tuning = Service.Resolve<ITuning>();
            // The power-limit MSR is read before any proposal, so the test can show that
            // activation leaves it untouched.
            ulong limits = machine.ReadMsr(0x610);

            // With the lock set, PL2 enable is not settable and a proposal to it is refused. PL1
            // still accepts 100, but after activation neither MSR 0x610 nor the IPF value changes.
            // The IPF value stays at 125000, which is the active 125 times 1000.
            Assert.False(tuning.AvailableControls.Single(c => c.ControlId == PowerLimit2Enable).Settable);
            Assert.False(Propose(tuning, PowerLimit2Enable, 0));
            Assert.True(Propose(tuning, PowerLimit1, 100));
            tuning.ActivateChanges(false, 0);

            Assert.Equal(limits, machine.ReadMsr(0x610));
            Assert.Equal(125000, (int)machine.Ipf["Platform.SOC.Power.PL1.Limit"]);
        }

        [Fact]
        public void NoIntegratedGraphicsMeansNoGraphicsControlsOrMonitors()
        {
            Service.StartWith(new Dictionary<string, object>(), new { IntegratedGraphics = false });
            // Ids 59, 81, 82 and 83 are the graphics controls. None of them, and none of the five
            // graphics monitors, may be listed when the machine reports no integrated graphics.
            var graphicsControls = new uint[] { 59, 81, 82, 83 };
            var graphicsMonitors = new[] { MonitorId.GraphicsPower, MonitorId.GfxFrequency, MonitorId.GfxMediaFrequency, MonitorId.GfxVoltage, MonitorId.GfxTemperature }.Select(m => (uint)m);

            Assert.DoesNotContain(Service.Resolve<ITuning>().AvailableControls, c => graphicsControls.Contains(c.ControlId));
            Assert.DoesNotContain(IoC.TryResolveAll<IHardwareMonitorAccess>().SelectMany(m => m.AvailableMonitors), m => graphicsMonitors.Contains(m.MonitorId));
        }

        /// <summary>
        /// The helper returns only whether the service accepted the proposal, and it discards the
        /// delta and the reboot flag.
        /// </summary>
        private static bool Propose(ITuning tuning, uint controlId, decimal value)
        {
            return tuning.ProposeChange(new[] { new TuningProposal { ControlId = controlId, ProposedValue = value } }, out _, out _);
        }
    }
}
