/*
 * Runs as a one-shot console tool. It sets up the container from this assembly, resolves ITuning,
 * prints every control, and samples each hardware monitor once. When arguments are given, it
 * parses them as ID=VALUE proposals, proposes them as one batch and activates them. The exit code
 * is 0 only when every monitor became ready in time and, if there were arguments, all of them
 * parsed, the proposal was accepted and activation succeeded. ServiceStateNotification.ShutDown
 * runs at the end whether or not those steps succeeded.
 */
namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;

    /// <summary>
    /// Starts the tuning service: lists the controls, reads the monitors once, and applies the ID=VALUE arguments.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// ReadMonitors polls readiness for at most this long, then prints whatever values the
        /// monitors hold.
        /// </summary>
        private static readonly TimeSpan MonitorStartTimeout = TimeSpan.FromSeconds(5);

        public static int Main(string[] args)
        {
            Initialization.Run(typeof(Program).Assembly);
            ITuning tuning = IoC.Resolve<ITuning>();

            Console.WriteLine("Controls:");
            PrintControls(tuning.AvailableControls);

            Console.WriteLine("Monitors:");
            // With no monitors registered, the list is empty, All is true and the run still counts
            // as succeeded.
            bool succeeded = ReadMonitors(IoC.TryResolveAll<IHardwareMonitorAccess>().ToList());

            if (args.Length > 0)
            {
                List<TuningProposal> proposal = args.Select(ParseProposal).ToList();
                // ToList parses every argument first, so each unreadable one is printed before
                // anything is proposed. Any null stops Apply from running. For example, "0x10=5
                // abc" proposes nothing and exits with 1. A monitor failure does not stop Apply;
                // it only fails the exit code.
                succeeded &= !proposal.Contains(null) && Apply(tuning, proposal);
            }

            IoC.Resolve<ServiceStateNotification>().ShutDown();
            return succeeded ? 0 : 1;
        }

        private static void PrintControls(IEnumerable<ProposableTuningControl> controls)
        {
            foreach (ProposableTuningControl control in controls)
            {
                Console.WriteLine(
                    "  {0,-60} active {1,-10} default {2,-10} {3,-12} [{4} .. {5}]",
                    ControlIdHelper.ControlIdToString(control.ControlId),
                    control.Active,
                    control.Default,
                    control.Settable ? "settable" : "read-only",
                    control.SupportedValues.DefaultIfEmpty().Min(),
                    control.SupportedValues.DefaultIfEmpty().Max());
            }
        }

        private static bool ReadMonitors(List<IHardwareMonitorAccess> monitors)
        {
            // All monitors are started before the shared wait, so the five seconds cover them
            // together rather than one after another.
            monitors.ForEach(m => m.StartMonitors());
            Stopwatch waited = Stopwatch.StartNew();
            while (!monitors.All(m => m.MonitorsReady) && waited.Elapsed < MonitorStartTimeout)
            {
                Thread.Sleep(100);
            }

            foreach (IHardwareMonitorAccess monitor in monitors)
            {
                foreach (HardwareMonitorData data in monitor.AvailableMonitors)
                {
                    Console.WriteLine("  {0,-60} {1}", MonitorIdHelper.MonitorIdToString(data.MonitorId), monitor.GetMonitorCurrentValue(data.MonitorId));
                }
            }

            // Readiness is checked again after printing, so a monitor that becomes ready during
            // printing still counts; stopping follows in either case.
            bool ready = monitors.All(m => m.MonitorsReady);
            monitors.ForEach(m => m.StopMonitors());
            return ready;
        }

        private static bool Apply(ITuning tuning, IList<TuningProposal> proposal)
        {
            // ProposeChange gives no per-entry verdict. On refusal, each entry is explained
            // separately by RefusalReason, which may report "accepted" for entries that were not
            // the cause.
            if (!tuning.ProposeChange(proposal, out IList<TuningProposalResult> delta, out bool requiresReboot))
            {
                Console.WriteLine("Proposal refused:");
                foreach (TuningProposal entry in proposal)
                {
                    Console.WriteLine("  {0}: {1}", ControlIdHelper.ControlIdToString(entry.ControlId), RefusalReason(tuning, entry));
                }

                return false;
            }

            Console.WriteLine("Proposal delta{0}:", requiresReboot ? " (requires a reboot)" : string.Empty);
            foreach (TuningProposalResult result in delta)
            {
                Console.WriteLine("  {0,-60} -> {1}{2}", ControlIdHelper.ControlIdToString(result.ControlId), result.ProposedValue, result.Enabled ? string.Empty : " (disabled)");
            }

            // Active values are snapshotted by ControlId before activation, so the list printed
            // afterwards holds only controls whose Active value moved.
            Dictionary<uint, decimal> before = tuning.AvailableControls.ToDictionary(c => c.ControlId, c => c.Active);
            // Reboot is not forced and there is no tuning delay.
            bool activated = tuning.ActivateChanges(false, 0);
            Console.WriteLine(activated ? "Activated; changed controls:" : "Activation failed; changed controls:");
            PrintControls(tuning.AvailableControls.Where(c => c.Active != before[c.ControlId]));
            return activated;
        }

        private static string RefusalReason(ITuning tuning, TuningProposal entry)
        {
            // The checks run in order: unknown id, then read-only, then a value outside
            // SupportedValues. For example, supported {1, 2, 3} with 5 proposed gives "5 is not a
            // supported value [1 .. 3]".
            ProposableTuningControl control = tuning.AvailableControls.FirstOrDefault(c => c.ControlId == entry.ControlId);
            if (control == null)
            {
                return "no such control";
            }

            if (!control.Settable)
            {
                return "not settable";
            }

            return control.SupportedValues.Contains(entry.ProposedValue)
                ? "accepted"
                : string.Format(CultureInfo.InvariantCulture, "{0} is not a supported value [{1} .. {2}]", entry.ProposedValue, control.SupportedValues.Min(), control.SupportedValues.Max());
        }

        /// <summary>
        /// Reads an ID=VALUE argument; prints it and returns null when it can't be read.
        /// </summary>
        private static TuningProposal ParseProposal(string argument)
        {
            // An argument with no '=' or with more than one yields a part count other than two and
            // is rejected.
            string[] parts = argument.Split('=');
            string id = parts[0].Trim();
            // A "0x" prefix switches the id to hexadecimal after it is stripped, so "0x1A=2.5"
            // gives control 26 with value 2.5. A bare "0x" leaves an empty id and fails.
            bool hex = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            // Invariant culture makes '.' the decimal separator whatever the machine's locale;
            // NumberStyles.Number also allows surrounding spaces, a sign and thousands separators.
            if (parts.Length == 2
                && uint.TryParse(hex ? id.Substring(2) : id, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out uint controlId)
                && decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            {
                return new TuningProposal() { ControlId = controlId, ProposedValue = value };
            }

            Console.WriteLine("Cannot read argument \"{0}\": expected ID=VALUE", argument);
            return null;
        }
    }
}
