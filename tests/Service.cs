namespace BravaRex.Tests
{
    using System;
    using System.IO;
    using BravaRex.Common;
    using BravaRex.Platform;
    using BravaRex.XtuApplication;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Starts the service as the program does, on the default simulated machine or on a variant of it.
    /// </summary>
    internal static class Service
    {
        private static readonly string DefaultPlatform = Path.Combine(AppContext.BaseDirectory, "arrowlake-s.json");

        /// <summary>
        /// Runs every initializer on the platform file and returns the machine's state.
        /// </summary>
        public static SimulatedPlatform Start(string platformFile = null)
        {
            // The platform file is handed over through this variable, so it has to be set before
            // the initializers run.
            Environment.SetEnvironmentVariable("BRAVAREX_PLATFORM", platformFile ?? DefaultPlatform);
            Initialization.Run(typeof(Program).Assembly);
            return SimulatedPlatform.Current;
        }

        /// <summary>
        /// Starts on the default machine with some IPF values replaced.
        /// </summary>
        public static SimulatedPlatform StartWith(object ipfValues, object rest = null)
        {
            JObject file = rest == null ? new JObject() : JObject.FromObject(rest);
            // Base points at the default file, so the written file only needs to hold the
            // overrides. Base and Ipf replace any same-named keys in rest.
            file["Base"] = DefaultPlatform;
            file["Ipf"] = new JObject { ["Values"] = JObject.FromObject(ipfValues) };
            // A fresh name on every call keeps separate starts from writing over each other's
            // file.
            string path = Path.Combine(Path.GetTempPath(), $"bravarex-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, file.ToString());
            return Start(path);
        }

        public static T Resolve<T>() => IoC.Resolve<T>();
    }
}
