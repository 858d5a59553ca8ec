/*
 * Runs each job of the tuning service against the default simulated machine. The jobs are
 * initialization, listing controls, proposing, activation, discard, XMP profiles, read-back,
 * suspend options and reboot. The activation tests check the effect by reading the machine's MSRs,
 * IPF values and mailbox words, not the service's own state. They also write to single devices
 * resolved through IoC.
 */
namespace BravaRex.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.Platform;
    using BravaRex.XtuApplication;
    using BravaRex.XtuApplicationInterfaces;
    using Xunit;

    /// <summary>
    /// One test per job of the service, on the simulated Arrow Lake-S machine.
    /// </summary>
    public class JobTests
    {
        private const uint PowerLimit1 = 48;
        private const uint CoreVoltageOverride = 2;
        private const uint CoreVoltageOffset = 34;
        private const uint CoreVoltageMode = 35;
        private const uint EfficientCoreRatio = 0xD0000006;
        private const uint RingRatio = 76;
        /// <summary>
        /// This is the value a device returns for a control it does not hold, or that has no single
        /// value.
        /// </summary>
        private const uint Undefined = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
        private static readonly uint OneCoreTurboRatio = ControlIdHelper.CoreMaxTurboRatio[0];

        [Fact]
        public void InitializationBringsThePlatformUp()
        {
            Service.Start();
            IPlatformInformation platform = Service.Resolve<IPlatformInformation>();

            // The default machine identifies as the Nova family, an unlocked model with 8 P-cores
            // and 16 E-cores, and with no compatibility flags set.
            Assert.Equal(ProcessorFamily.Nova, platform.ProcessorFamily);
            Assert.Equal(ProcessorModel.Unlocked, platform.ProcessorModel);
            Assert.Equal(8u, platform.NumPhysicalPCores);
            Assert.Equal(16u, platform.NumPhysicalECores);
            Assert.Equal((SystemCompatibility)0, ((PlatformInformation)platform).SystemCompatibilityFlags);
        }

        [Fact]
        public void ListsTheControlsOfTheDevices()
        {
            Service.Start();
            List<ProposableTuningControl> controls = Service.Resolve<ITuning>().AvailableControls.ToList();

            ProposableTuningControl pl1 = controls.Single(c => c.ControlId == PowerLimit1);
            Assert.Equal(125m, pl1.Active);
            Assert.True(pl1.Settable);
            Assert.Contains(controls, c => c.ControlId == OneCoreTurboRatio && c.Active == 55);
            Assert.Contains(controls, c => c.ControlId == CoreVoltageMode);
        }

        [Fact]
        public void ProposalIsAcceptedOrRefused()
        {
            Service.Start();
            ITuning tuning = Service.Resolve<ITuning>();

            Assert.True(tuning.ProposeChange(Proposal(PowerLimit1, 100), out IList<TuningProposalResult> delta, out bool reboot));
            Assert.Contains(delta, d => d.ControlId == PowerLimit1 && d.ProposedValue == 100);
            Assert.False(reboot);

            // A refused proposal leaves the earlier accepted one in place, so PL1 stays proposed
            // at 100.
            Assert.False(tuning.ProposeChange(Proposal(PowerLimit1, 5000), out _, out _));
            Assert.Equal(100m, Control(tuning, PowerLimit1).Proposed);
        }

        [Fact]
        public void ActivationWritesTheHardwareWithTheWatchdogArmed()
        {
            SimulatedPlatform machine = Service.Start();
            ITuning tuning = Service.Resolve<ITuning>();
            tuning.ProposeChange(Proposal(PowerLimit1, 100, OneCoreTurboRatio, 60, RingRatio, 42, EfficientCoreRatio, 48, CoreVoltageOverride, 1.25m, CoreVoltageMode, 1), out _, out _);

            Assert.True(tuning.ActivateChanges(false, 0));

            // IPF holds the limit times 1000, so 100 becomes 100000.
            Assert.Equal(100000, (int)machine.ReadIpf("Platform.SOC.Power.PL1.Limit"));
            Assert.Equal(60ul, machine.ReadMsr(0x1AD) & 0xFF);
            Assert.Equal(42ul, machine.ReadMsr(0x620) & 0x7F);
            // The E-core ratio of 48 (0x30) goes into all eight bytes of MSR 0x650.
            Assert.Equal(0x3030303030303030ul, machine.ReadMsr(0x650));
            Assert.Equal(48m, ((EfficientCorePackageTurboRatioAccess)IoC.Resolve<IHardwareAccessDevice>(nameof(EfficientCorePackageTurboRatioAccess))).GetActiveValuesMap()[EfficientCoreRatio]);
            // Bits 8 to 20 of each P-core word hold the 1.25 V target as 1280 (1.25 × 1024), plus
            // bit 12 of that field (bit 20 of the word) for voltage mode 1.
            Assert.All(PerformanceCoreVfWords(machine), word => Assert.Equal((1u << 12) | 1280, (word >> 8) & 0x1FFF));
            Assert.Equal(1.25m, tuning.GetTuningControlByID(CoreVoltageOverride));
            Assert.Equal(1m, tuning.GetTuningControlByID(CoreVoltageMode));
            Assert.True(machine.Watchdog.Running);
            Assert.Equal(100m, Control(tuning, PowerLimit1).Active);

            // The second activation changes only E-core bucket 0 and the override of P-core 3.
            tuning.ProposeChange(Proposal(ControlIdHelper.EfficientCoreMaxTurboRatio[0], 50, ControlIdHelper.ProcessorCoreVoltageOverride[3], 1.5m), out _, out _);
            Assert.True(tuning.ActivateChanges(false, 0));

            // Only the lowest byte of the MSR becomes 0x32 (50), and the other seven bytes keep
            // 48.
            Assert.Equal(0x3030303030303032ul, machine.ReadMsr(0x650));
            // 5376 is 4096 + 1280, the mode bit plus 1.25 V. P-core 3 gets 5632, which is 4096 +
            // 1536 for 1.5 V.
            Assert.Equal(new uint[] { 5376, 5376, 5376, 5632, 5376, 5376, 5376, 5376 }, PerformanceCoreVfWords(machine).Select(word => (word >> 8) & 0x1FFF));

            IHardwareAccessDevice ring = IoC.TryResolveAll<IHardwareAccessDevice>().Single(d => d.TuningControls.Any(c => c.ControlId == RingRatio));
            // A direct write to a device is framed by the ids 0xE0000002 and 0xE0000004 in the
            // same way as in the activation order. Of the two ring writes, the last one (44) is
            // the value that lands in the MSR.
            ring.Write(0xE0000002, 0);
            ring.Write(RingRatio, 43);
            Assert.True(ring.Write(RingRatio, 44).GeneralCode.IsSuccess());
            ring.Write(0xE0000004, 0);
            Assert.Equal(44ul, machine.ReadMsr(0x620) & 0x7F);

            IHardwareAccessDevice turbo = IoC.Resolve<IHardwareAccessDevice>(nameof(CflTurboRatioControls));
            // The temperature word is saved first, so the test can show that the refused write of
            // 101 leaves the mailbox word unchanged.
            uint temperatureWord = machine.MailboxWords[(0x22, 0, 0)][0];
            turbo.Write(0xE0000002, 0);
            Assert.False(turbo.Write(ControlIdHelper.TVBTemperature[0], 101).GeneralCode.IsSuccess());
            turbo.Write(0xE0000004, 0);
            Assert.Equal(temperatureWord, machine.MailboxWords[(0x22, 0, 0)][0]);
        }

        [Fact]
        public void TurboRatioIsRequestedInThePerformanceControlWhenHwpIsOff()
        {
            SimulatedPlatform machine = Service.StartWith(new Dictionary<string, object> { { "Platform.SOC.Info.HWPEnable", 0 } });
            ITuning tuning = Service.Resolve<ITuning>();
            tuning.ProposeChange(Proposal(OneCoreTurboRatio, 60), out _, out _);

            Assert.True(tuning.ActivateChanges(false, 0));

            // With HWP off, every core's IA32_PERF_CTL holds 0x7F00, which is 0x7F in bits 8 to
            // 15, and the energy-performance bias is 6.
            Assert.All(machine.PerCore[CommonDefinitions.PerCoreFeature.IA32_PERF_CTL], value => Assert.Equal(0x7F00ul, value));
            Assert.All(machine.PerCore[CommonDefinitions.PerCoreFeature.IA32_ENERGY_PERF_BIAS], value => Assert.Equal(6ul, value));
        }

        [Fact]
        public void DiscardReturnsTheProposalToTheActiveValues()
        {
            Service.Start();
            ITuning tuning = Service.Resolve<ITuning>();
            tuning.ProposeChange(Proposal(PowerLimit1, 100), out _, out _);

            tuning.DiscardChanges(out IList<TuningProposalResult> changes);

            // The returned changes carry PL1 back to its active value of 125.
            Assert.Contains(changes, c => c.ControlId == PowerLimit1 && c.ProposedValue == 125);
            Assert.Equal(125m, Control(tuning, PowerLimit1).Proposed);
        }

        [Fact]
        public void ReadsTheXmpProfilesOfTheBios()
        {
            SimulatedPlatform machine = Service.Start();

            List<List<TuningProposal>> profiles = Service.Resolve<ITuning>().GetXmpProfiles();

            // Profile 0 of the service matches BIOS XMP profile 1.
            Assert.Equal(2, profiles.Count);
            var first = machine.Bios.Xmp[1].First();
            Assert.Contains(profiles[0], p => p.ControlId == first.ControlId);
        }

        [Fact]
        public void ReadsOneControlFromTheHardware()
        {
            SimulatedPlatform machine = Service.Start();
            ITuning tuning = Service.Resolve<ITuning>();
            tuning.ProposeChange(Proposal(CoreVoltageOffset, -48.828125m), out _, out _);
            Assert.True(tuning.ActivateChanges(false, 0));
            // The offset of −48.828125 mV is −50 steps, which is 0x7CE in the upper 11 bits of
            // every P-core word.
            Assert.All(PerformanceCoreVfWords(machine), word => Assert.Equal(0x7CEu, word >> 21));
            // This sets bit 20 directly in the machine's words, behind the service's back. The
            // service then reports the mode as 1 in both the read and the Active value, which
            // shows that they come from the hardware.
            foreach (uint[] word in machine.MailboxWords.Where(w => w.Key == (0x10, 0, 0)).Select(w => w.Value))
            {
                for (int core = 0; core < word.Length; core++)
                {
                    word[core] |= 1u << 20;
                }
            }

            Assert.Equal(1m, tuning.GetTuningControlByID(CoreVoltageMode));
            Assert.Equal(1m, Control(tuning, CoreVoltageMode).Active);
            Assert.Equal(-48.828125m, tuning.GetTuningControlByID(CoreVoltageOffset));
            // The device named OcMailbox answers Undefined for the all-core offset, so the tuning
            // service gets −48.828125 from another device.
            Assert.Equal(Undefined, IoC.Resolve<IHardwareAccessDevice>("OcMailbox").GetTuningControlByID(CoreVoltageOffset));

            tuning.ProposeChange(Proposal(ControlIdHelper.ProcessorCoreVoltageOffset[3], -0.09765625m), out _, out _);
            Assert.True(tuning.ActivateChanges(false, 0));
            // Once P-core 3 has its own offset, PerCoreRatioControls reports the all-core offset
            // as Undefined.
            Assert.Equal(Undefined, ((PerCoreRatioControls)IoC.Resolve<IHardwareAccessDevice>(nameof(PerCoreRatioControls))).GetActiveValuesMap()[CoreVoltageOffset]);
        }

        [Fact]
        public void SetsTheSuspendRestoreOptions()
        {
            Service.Start();
            var tuning = (XtuTuning)Service.Resolve<ITuning>();

            tuning.SetSuspendRestoreOptions(false, new List<uint>() { PowerLimit1 });

            Assert.False(tuning.DoRestoreAtSuspend);
            Assert.Equal(new[] { PowerLimit1 }, tuning.RestoreExcludeControlList);
        }

        [Fact]
        public void RebootIsHandedToTheSystem()
        {
            SimulatedPlatform machine = Service.Start();

            Service.Resolve<ITuning>().Reboot();

            // Reboot is passed to the machine exactly once.
            Assert.Equal(1, machine.RebootRequests);
        }

        private static List<TuningProposal> Proposal(params decimal[] idsAndValues)
        {
            // Takes the arguments as id, value pairs, with each id cast from decimal to uint. An
            // odd count drops the last value.
            return Enumerable.Range(0, idsAndValues.Length / 2)
                .Select(i => new TuningProposal() { ControlId = (uint)idsAndValues[2 * i], ProposedValue = idsAndValues[(2 * i) + 1] })
                .ToList();
        }

        /// <summary>The V/F override words (command 0x10) of the P-cores.</summary>
        private static List<uint> PerformanceCoreVfWords(SimulatedPlatform machine)
        {
            // Each P-core's word is taken at that core's logical index in the array under the key
            // (0x10, 0, 0).
            return Service.Resolve<IPlatformInformation>().Cores.PhysicalCores
                .Where(core => core.Arch == CoreArchitecture.PerformanceCore)
                .Select(core => machine.MailboxWords[(0x10, 0, 0)][core.LogicalCoreIndex])
                .ToList();
        }

        private static ProposableTuningControl Control(ITuning tuning, uint controlId)
        {
            // Single throws if the control is not listed.
            return tuning.AvailableControls.Single(c => c.ControlId == controlId);
        }
    }
}
