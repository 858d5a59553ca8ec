/*
 * Checks the order in which the activation ordering puts four controls, two of which need a
 * reboot.
 */
namespace BravaRex.Tests
{
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.XtuApplicationInterfaces;
    using Xunit;

    /// <summary>
    /// The order in which an activation writes its controls.
    /// </summary>
    public class ActivationOrderingTests
    {
        [Fact]
        public void RunTimeWritesComeFirstBetweenTheBatchBroadcasts()
        {
            Service.Start();
            var controls = new[]
            {
                new ProposableTuningControl { ControlId = 1, RebootRequired = true },
                new ProposableTuningControl { ControlId = 2 },
                new ProposableTuningControl { ControlId = 3, RebootRequired = true },
                new ProposableTuningControl { ControlId = 4 },
            };

            uint[] order = Service.Resolve<IActivationOrdering>().OrderActivation(controls).Select(c => c.ControlId).ToArray();

            // The expected order puts 2 and 4, which need no reboot, ahead of 1 and 3, and keeps
            // each pair in input order. The ordering adds the ids 0xE0000002 and 0xE0000004 as the
            // first and last entries.
            Assert.Equal(new uint[] { 0xE0000002, 2, 4, 1, 3, 0xE0000004 }, order);
        }
    }
}
