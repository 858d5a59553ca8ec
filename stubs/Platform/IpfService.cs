namespace BravaRex.Platform
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareServices;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The IPF service of the simulated machine.
    /// </summary>
    internal class IpfService : IIpfService
    {
        private const decimal ZeroCelsiusInDeciKelvin = 2732m;

        private readonly SimulatedPlatform platform;

        public IpfService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public IpfConnectionStatus IpfStatus => platform.IpfStatus;

        public string MinSupportedIpfVersion => platform.MinSupportedIpfVersion;

        public string InstalledIpfVersion => platform.InstalledIpfVersion;

        public string ProviderVersion => platform.ProviderVersion;

        public bool GetBoolValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, token => token.Type == JTokenType.String && !char.IsDigit(((string)token)[0])
                ? (string)token == "Enabled" || string.Equals((string)token, "true", StringComparison.OrdinalIgnoreCase)
                : SimulatedPlatform.Number(token) != 0);
        }

        public int GetIntValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, token => unchecked((int)SimulatedPlatform.Number(token)));
        }

        public uint GetUintValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, token => unchecked((uint)SimulatedPlatform.Number(token)));
        }

        public ulong GetUlongValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, SimulatedPlatform.Number);
        }

        public string GetStringValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, token => token.Type == JTokenType.String ? (string)token : token.ToString());
        }

        public decimal GetTemperatureValue(string path, bool throwOnException = false)
        {
            return Get(path, throwOnException, token => ((decimal)SimulatedPlatform.Number(token) - ZeroCelsiusInDeciKelvin) / 10m);
        }

        public JToken GetIpfNode(string path)
        {
            lock (platform)
            {
                if (platform.Ipf.ContainsKey(path))
                {
                    return platform.ReadIpf(path).DeepClone();
                }

                var node = new JObject();
                foreach (string key in platform.Ipf.Keys.Where(k => k.StartsWith(path + ".", StringComparison.Ordinal)))
                {
                    string[] names = key.Substring(path.Length + 1).Split('.');
                    JObject parent = node;
                    foreach (string name in names.Take(names.Length - 1))
                    {
                        parent = (JObject)(parent[name] ??= new JObject());
                    }

                    parent[names.Last()] = platform.ReadIpf(key).DeepClone();
                }

                if (!node.HasValues)
                {
                    throw new DriverAccessException("IPF has no node {0}", path);
                }

                return node;
            }
        }

        public void SetValue(string path, object value)
        {
            lock (platform)
            {
                platform.WriteIpf(path, JToken.FromObject(value));
            }
        }

        public IEnumerable<GroupAffinity> ConvertCoresListToGroupAffinities(IEnumerable<int> cores)
        {
            return ConvertCoresListToGroupAffinitiesWithData(cores, 0);
        }

        public IEnumerable<GroupAffinity> ConvertCoresListToGroupAffinitiesWithData(IEnumerable<int> cores, ulong data)
        {
            return cores.Distinct().GroupBy(core => core / 64).OrderBy(group => group.Key).Select(group => new GroupAffinity
            {
                Group = (ushort)group.Key,
                Mask = group.Aggregate(0UL, (mask, core) => mask | (1UL << (core % 64))),
                Data = data,
            }).ToList();
        }

        public IpfPerCoreResult GetPerCoreValues(CommonDefinitions.PerCoreFeature feature, IEnumerable<GroupAffinity> affinities, bool doRetries)
        {
            lock (platform)
            {
                platform.AdvanceCounters();
                List<int> cores = affinities.SelectMany(Cores).ToList();
                if (!IsReachable(feature, cores, out ulong[] values))
                {
                    return new IpfPerCoreResult { IsSuccessful = false, Data = new ulong[0] };
                }

                return new IpfPerCoreResult { IsSuccessful = true, Data = Enumerable.Range(0, platform.CoreCount).Select(core => cores.Contains(core) ? values[core] : 0UL).ToList() };
            }
        }

        public IpfPerCoreResult SetPerCoreValues(CommonDefinitions.PerCoreFeature feature, IEnumerable<GroupAffinity> affinities, bool doRetries)
        {
            lock (platform)
            {
                if (!IsReachable(feature, affinities.SelectMany(Cores), out ulong[] values))
                {
                    return new IpfPerCoreResult { IsSuccessful = false, Data = new ulong[0] };
                }

                foreach (GroupAffinity affinity in affinities)
                {
                    foreach (int core in Cores(affinity))
                    {
                        values[core] = affinity.Data;
                    }
                }

                return new IpfPerCoreResult { IsSuccessful = true, Data = affinities.Select(affinity => affinity.Data).ToList() };
            }
        }

        public CoreParkingResponse GetCoreParkingStatus(IEnumerable<uint> hgsIndices, uint classType, bool throwOnException = false)
        {
            lock (platform)
            {
                if (platform.IpfStatus != IpfConnectionStatus.CONNECTED || !Enum.IsDefined(typeof(CoreParkClassType), classType))
                {
                    if (throwOnException)
                    {
                        throw new DriverAccessException("Core parking status of class {0} cannot be read", classType);
                    }

                    return new CoreParkingResponse { IsSuccessful = false, Status = new string[0] };
                }

                return new CoreParkingResponse { IsSuccessful = true, Status = ParkingStatus(hgsIndices) };
            }
        }

        public CoreParkingResponse SetCoreParkingStatus(IEnumerable<uint> hgsIndices, CoreActionsKey action)
        {
            lock (platform)
            {
                List<uint> known = platform.HgsIndices.ToList();
                if (platform.IpfStatus != IpfConnectionStatus.CONNECTED || !hgsIndices.All(known.Contains))
                {
                    return new CoreParkingResponse { IsSuccessful = false, Status = ParkingStatus(hgsIndices) };
                }

                foreach (uint hgs in hgsIndices)
                {
                    if (action == CoreActionsKey.Park)
                    {
                        platform.ParkedCores.Add(hgs);
                    }
                    else
                    {
                        platform.ParkedCores.Remove(hgs);
                    }
                }

                return new CoreParkingResponse { IsSuccessful = true, Status = ParkingStatus(hgsIndices) };
            }
        }

        private static IEnumerable<int> Cores(GroupAffinity affinity)
        {
            return Enumerable.Range(0, 64).Where(bit => (affinity.Mask & (1UL << bit)) != 0).Select(bit => (affinity.Group * 64) + bit);
        }

        private bool IsReachable(CommonDefinitions.PerCoreFeature feature, IEnumerable<int> cores, out ulong[] values)
        {
            return platform.PerCore.TryGetValue(feature, out values) &&
                platform.IpfStatus == IpfConnectionStatus.CONNECTED &&
                cores.All(core => core < platform.CoreCount);
        }

        private string[] ParkingStatus(IEnumerable<uint> hgsIndices)
        {
            List<uint> known = platform.HgsIndices.ToList();
            return hgsIndices.Select(hgs => !known.Contains(hgs) ? "Unknown" : platform.ParkedCores.Contains(hgs) ? "Parked" : "UnParked").ToArray();
        }

        private T Get<T>(string path, bool throwOnException, Func<JToken, T> convert)
        {
            lock (platform)
            {
                try
                {
                    return convert(platform.ReadIpf(path));
                }
                catch (Exception e) when (!throwOnException)
                {
                    Log.LogWarning("IPF read of {0} failed: {1}", path, e.Message);
                    return default(T);
                }
                catch (Exception e) when (!(e is DriverAccessException))
                {
                    throw new DriverAccessException("IPF value {0} cannot be read: {1}", path, e.Message);
                }
            }
        }
    }
}
