/*
 * Proposes one value at a time to the tuning service and checks the delta it returns, or the
 * controls it lists afterwards, for the follow-on changes. These cover the turbo ratio buckets,
 * the power limits, voltage override against offset and mode, and turbo against EIST. Every test
 * starts the process-wide service again, so each one begins from the machine's active values. Some
 * tests call StartWith, which seeds the simulated machine with settings, or with a mailbox answer,
 * before the service comes up.
 */
namespace BravaRex.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.XtuApplicationInterfaces;
    using Xunit;

    /// <summary>
    /// The rules between controls that a proposal sets off on the Arrow Lake-S machine.
    /// </summary>
    public class DependencyResolutionTests
    {
        private const uint PowerLimit2 = 47;
        private const uint PowerLimit1 = 48;
        private const uint TurboEnable = 160;
        private const uint CoreVoltageOverride = 2;
        private const uint CoreVoltageOffset = 34;
        private const uint CoreVoltageMode = 35;
        private const uint GraphicsVoltageOverride = 81;
        private const uint ProcessorCoreRatio = 0xD0000005;
        /// <summary>
        /// These are the first eight per-core-count turbo ratio ids, from the one-core bucket up to
        /// the eight-core bucket.
        /// </summary>
        private static readonly uint[] TurboRatios = ControlIdHelper.CoreMaxTurboRatio.Take(8).ToArray();

        [Fact]
        public void LowerOneCoreRatioPullsTheOtherBucketsAndTheCoreRatioDown()
        {
            Service.Start();

            // Proposing 50 to the one-core bucket lowers all eight buckets, and the core ratio, to
            // 50.
            Dictionary<uint, decimal> delta = Propose(TurboRatios[0], 50);

            Assert.All(TurboRatios, id => Assert.Equal(50m, delta[id]));
            Assert.Equal(50m, delta[ProcessorCoreRatio]);
        }

        [Fact]
        public void HigherTwoCoreRatioRaisesTheOneCoreRatioOnly()
        {
            Service.Start();

            Dictionary<uint, decimal> delta = Propose(TurboRatios[1], 60);

            // Raising the two-core bucket to 60 lifts the one-core bucket to match. The delta
            // holds only those two ids, so the higher buckets stay as they were.
            Assert.Equal(60m, delta[TurboRatios[0]]);
            Assert.Equal(new uint[] { TurboRatios[0], TurboRatios[1] }, delta.Keys.OrderBy(id => id));
        }

        [Fact]
        public void LowerCoreRatioLowersTheLastBucket()
        {
            Service.Start();

            Dictionary<uint, decimal> delta = Propose(ProcessorCoreRatio, 50);

            // Lowering the core ratio to 50 pulls the eight-core bucket down to 50. The seven-core
            // bucket keeps its proposed value of 54.
            Assert.Equal(50m, delta[TurboRatios[7]]);
            Assert.Equal(54m, Control(TurboRatios[6]).Proposed);
        }

        [Fact]
        public void PowerLimit2NeverFallsBelowPowerLimit1()
        {
            Service.Start();

            Assert.Equal(100m, Propose(PowerLimit2, 100)[PowerLimit1]);
            // Discarding here takes the proposal back to the active values, so the second check
            // does not start from PL1 = 100. Lowering PL2 to 100 drags PL1 down with it, and
            // raising PL1 to 300 pushes PL2 up with it.
            Service.Resolve<ITuning>().DiscardChanges(out _);
            Assert.Equal(300m, Propose(PowerLimit1, 300)[PowerLimit2]);
        }

        [Fact]
        public void VoltageOverrideDisablesTheOffsetUntilItIsBackToDefault()
        {
            Service.Start();

            Propose(CoreVoltageOverride, 1.25m);
            // While the override is set, the offset is disabled and held at its default. Putting
            // 0.75 back into the override enables the offset again.
            Assert.False(Control(CoreVoltageOffset).Enabled);
            Assert.Equal(Control(CoreVoltageOffset).Default, Control(CoreVoltageOffset).Proposed);

            Propose(CoreVoltageOverride, 0.75m);
            Assert.True(Control(CoreVoltageOffset).Enabled);
        }

        [Fact]
        public void VoltageOverrideOnAVrSharedByAllDomainsIsProposedToTheOthersAfterAnyOtherControl()
        {
            // The second argument seeds the mailbox word under the key "0x04,0x00,0x00" with zero.
            // With that word set, the graphics override proposed in the same batch as PL1 also
            // comes out as 1.0 on the core override.
            Service.StartWith(new Dictionary<string, object>(), new { OcMailbox = new { Words = new Dictionary<string, string> { { "0x04,0x00,0x00", "0x0" } } } });

            Assert.True(Service.Resolve<ITuning>().ProposeChange(new[] { new TuningProposal { ControlId = PowerLimit1, ProposedValue = 100 }, new TuningProposal { ControlId = GraphicsVoltageOverride, ProposedValue = 1.0m } }, out _, out _));

            Assert.Equal(1.0m, Control(CoreVoltageOverride).Proposed);
        }

        [Fact]
        public void NoVoltageOverrideDisablesTheVoltageMode()
        {
            Service.Start();

            Propose(CoreVoltageMode, 1);
            Propose(CoreVoltageOverride, 0);

            // Setting the override to 0 after the mode was 1 disables the mode and sets its
            // proposed value back to 0.
            Assert.False(Control(CoreVoltageMode).Enabled);
            Assert.Equal(0m, Control(CoreVoltageMode).Proposed);
        }

        [Fact]
        public void TurboCannotBeProposedAndWhenOffDisablesItsDependents()
        {
            Service.Start();
            // The turbo enable control refuses any proposal. StartWith then brings up a machine
            // with turbo disabled, and on it the eight buckets and the core voltage offset are all
            // disabled.
            Assert.False(Service.Resolve<ITuning>().ProposeChange(new[] { new TuningProposal { ControlId = TurboEnable, ProposedValue = 0 } }, out _, out _));

            Service.StartWith(new Dictionary<string, object> { { "Platform.SOC.Info.TurboModeDisable", true } });

            Assert.All(TurboRatios.Append(CoreVoltageOffset), id => Assert.False(Control(id).Enabled));
        }

        [Fact]
        public void EistOffTurnsTurboOff()
        {
            Service.StartWith(new Dictionary<string, object> { { "Platform.SOC.Info.EISTEnable", false } });

            // With EIST off, turbo is proposed as 0 and disabled, and so is the one-core bucket
            // that depends on it.
            Assert.Equal(0m, Control(TurboEnable).Proposed);
            Assert.False(Control(TurboEnable).Enabled);
            Assert.False(Control(TurboRatios[0]).Enabled);
        }

        private static Dictionary<uint, decimal> Propose(uint controlId, decimal value)
        {
            // The helper fails the test if the proposal is refused. The delta becomes a dictionary
            // keyed by control id, so a delta that named one id twice would throw.
            Assert.True(Service.Resolve<ITuning>().ProposeChange(new[] { new TuningProposal { ControlId = controlId, ProposedValue = value } }, out IList<TuningProposalResult> delta, out _));
            return delta.ToDictionary(d => d.ControlId, d => d.ProposedValue);
        }

        private static ProposableTuningControl Control(uint controlId)
        {
            // Single throws if the id is not listed, which also fails the calling test.
            return Service.Resolve<ITuning>().AvailableControls.Single(c => c.ControlId == controlId);
        }
    }
}
