/*
 * Tests for TuningAggregation built from stub devices. Each test builds Device instances with
 * fixed TuningControlData, hands them to a new aggregation through Aggregate, and checks either
 * the merged control list or the outcome of a write. Aggregate starts the service on the default
 * simulated platform first, so the control filter and MSR access come from the container that the
 * initializers fill. Device records every control id it is asked to write, which lets the tests
 * see which devices a write reached.
 */
namespace BravaRex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.XtuApplication;
    using BravaRex.XtuApplicationInterfaces;
    using Xunit;

    /// <summary>
    /// How the controls of several devices become one list, and how a write reaches the devices.
    /// </summary>
    public class TuningAggregationTests
    {
        /// <summary>
        /// Control gives every control this id, so controls from different devices meet under one
        /// id.
        /// </summary>
        private const uint Id = 100;

        [Fact]
        public void SharedControlIsMergedAndControlWithoutValuesDropped()
        {
            // The run-time device supplies defaults and reports 2 to 5 with active 5 and default
            // 2.5. The BIOS device reports 1 to 4 with active 1.
            TuningControlData reported = Control(5, 2, 3, 4, 5);
            reported.Default = 2.5m;
            var bios = new Device(false, false, Control(1, 1, 2, 3, 4));
            // This second control on the run-time device has no supported values.
            var runTime = new Device(true, true, reported, new TuningControlData { ControlId = Id + 1, SupportedValues = new decimal[0] });

            TuningControlData control = Aggregate(bios, runTime).TuningControls.Single();

            // Only the values both devices report, 2 to 4, are expected to remain. Single also
            // checks that the control without values was dropped.
            Assert.Equal(new[] { 2m, 3m, 4m }, control.SupportedValues);
            Assert.Equal(4m, control.Active);
            Assert.Equal(3m, control.Default);
        }

        [Fact]
        public void ControlIsSettableWhenOneDeviceCanSetIt()
        {
            TuningControlData readOnly = Control(2, 2);
            readOnly.Settable = false;

            // The first device can't set the control and reports only 2. The merged control is
            // expected to be settable and to list the second device's values, 1 to 3.
            TuningControlData control = Aggregate(new Device(false, false, readOnly), new Device(false, false, Control(2, 1, 2, 3))).TuningControls.Single();

            Assert.True(control.Settable);
            Assert.Equal(new[] { 1m, 2m, 3m }, control.SupportedValues);
        }

        [Fact]
        public void BroadcastReachesEveryDevice()
        {
            // The second device reports no controls, yet each write is expected to be recorded on
            // it too.
            var devices = new[] { new Device(false, false, Control(1, 1, 2)), new Device(true, false) };
            ITuningAggregation aggregation = Aggregate(devices);

            Assert.True(aggregation.Write(0xE0000002, 0, false));
            Assert.True(aggregation.Write(0xE0000004, 0, false));

            Assert.All(devices, d => Assert.Equal(new uint[] { 0xE0000002, 0xE0000004 }, d.Writes));
        }

        [Fact]
        public void FailingOrThrowingDeviceFailsTheWriteAndKeepsActive()
        {
            // Each case pairs a device that succeeds with one that returns WriteFailure or throws.
            var failing = new Device(false, false, Control(1, 1, 2)) { Result = TuningErrorCode.WriteFailure };
            var throwing = new Device(false, false, Control(1, 1, 2)) { Throws = true };

            foreach (Device device in new[] { failing, throwing })
            {
                ITuningAggregation aggregation = Aggregate(new Device(false, false, Control(1, 1, 2)), device);

                Assert.False(aggregation.Write(Id, 2, false));
                // Active stays at the starting value 1 rather than the requested 2.
                Assert.Equal(1m, aggregation.TuningControls.Single().Active);
            }
        }

        private static TuningAggregation Aggregate(params Device[] devices)
        {
            // Runs every initializer again, so each aggregation gets its services from a freshly
            // started default platform.
            Service.Start();
            var aggregation = new TuningAggregation(Service.Resolve<IControlFilter>(), Service.Resolve<IMsrAccess>());
            aggregation.Initialize(devices);
            return aggregation;
        }

        private static TuningControlData Control(decimal active, params decimal[] supported)
        {
            // Default equals active and the control is settable; the tests change either on the
            // returned object.
            return new TuningControlData { ControlId = Id, Active = active, Default = active, Settable = true, SupportedValues = supported };
        }

        /// <summary>
        /// A device with fixed controls that records its writes.
        /// </summary>
        private class Device : IHardwareAccessDevice
        {
            private readonly TuningControlData[] controls;

            public Device(bool realTime, bool suppliesDefault, params TuningControlData[] controls)
            {
                this.IsRealTimeDevice = realTime;
                this.SuppliesDefaultValue = suppliesDefault;
                this.controls = controls;
            }

            public IEnumerable<TuningControlData> TuningControls => controls;

            public bool IsRealTimeDevice { get; }

            public bool SuppliesDefaultValue { get; }

            public bool PromiscuousListener => false;

            public TuningErrorCode Result { get; set; }

            public bool Throws { get; set; }

            /// <summary>
            /// Filled in Write before any throw, so a failed or throwing write still appears here.
            /// </summary>
            public List<uint> Writes { get; } = new List<uint>();

            /// <summary>
            /// Always 0; the tests read values only through TuningControls.
            /// </summary>
            public decimal GetTuningControlByID(uint controlID) => 0;

            public TuningResult Write(uint controlId, decimal value)
            {
                Writes.Add(controlId);
                return Throws ? throw new InvalidOperationException("device failure") : new TuningResult(controlId, Result);
            }
        }
    }
}
