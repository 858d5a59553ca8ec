namespace BravaRex.Platform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.HardwareServices;

    /// <summary>
    /// The overclocking mailbox of the simulated machine. Each write command is its read command + 1,
    /// so a write replaces the word its read command returns, on the core it runs on.
    /// </summary>
    internal class OcMailboxService : IOcMailboxService
    {
        private readonly SimulatedPlatform platform;

        public OcMailboxService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public uint ReadMailbox(byte command, byte param1, byte param2, bool useCache)
        {
            lock (platform)
            {
                return platform.ReadMailbox(command, param1, param2);
            }
        }

        public uint ReadMailboxForCompletionCode(byte command, byte param1, byte param2)
        {
            lock (platform)
            {
                return CompletionCode((command, param1, param2), 0);
            }
        }

        public uint[] ReadMultiCoreMailbox(byte command, byte param1, byte param2, IEnumerable<int> cores)
        {
            lock (platform)
            {
                List<int> listed = Listed(cores);
                var words = new uint[Math.Max(platform.CoreCount, listed.Max() + 1)];
                foreach (int core in listed)
                {
                    words[core] = platform.ReadMailbox(command, param1, param2, core);
                }

                return words;
            }
        }

        public uint[] WriteMultiCoreMailbox(uint data, byte command, byte param1, byte param2, IEnumerable<int> cores)
        {
            lock (platform)
            {
                var readKey = ((byte)(command - 1), param1, param2);
                return Listed(cores).Select(core =>
                {
                    uint code = platform.MailboxCompletionCodes.TryGetValue((command, param1, param2), out uint writeCode) ? writeCode : CompletionCode(readKey, core);
                    if (code == (uint)MailboxCompletionCode.Success)
                    {
                        uint[] words = platform.MailboxWords[readKey];
                        words[words.Length == 1 ? 0 : core] = data;
                    }

                    return code;
                }).ToArray();
            }
        }

        /// <summary>
        /// No listed core means the package: the command runs on core 0.
        /// </summary>
        private static List<int> Listed(IEnumerable<int> cores)
        {
            List<int> listed = cores.Distinct().ToList();
            return listed.Count == 0 ? new List<int> { 0 } : listed;
        }

        private uint CompletionCode((byte, byte, byte) key, int core)
        {
            if (platform.MailboxCompletionCodes.TryGetValue(key, out uint code))
            {
                return code;
            }

            return platform.MailboxWords.TryGetValue(key, out uint[] words) && (words.Length == 1 || core < words.Length)
                ? (uint)MailboxCompletionCode.Success
                : (uint)MailboxCompletionCode.UnrecognizedCommand;
        }
    }
}
