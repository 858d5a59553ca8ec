using System.Collections.Generic;
using BravaRex.Common;
using Newtonsoft.Json.Linq;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The Intel Innovation Platform Framework: platform values addressed by path
    /// (for example "Platform.SOC.Power.PL1.Limit"), per-core register access and core parking.
    /// </summary>
    /// <remarks>
    /// A getter that fails throws <see cref="DriverAccessException"/> when <c>throwOnException</c> is set,
    /// and returns the type's default value otherwise.
    /// </remarks>
    public interface IIpfService
    {
        IpfConnectionStatus IpfStatus { get; }

        string MinSupportedIpfVersion { get; }

        string InstalledIpfVersion { get; }

        string ProviderVersion { get; }

        bool GetBoolValue(string path, bool throwOnException = false);

        int GetIntValue(string path, bool throwOnException = false);

        uint GetUintValue(string path, bool throwOnException = false);

        ulong GetUlongValue(string path, bool throwOnException = false);

        string GetStringValue(string path, bool throwOnException = false);

        /// <summary>
        /// Reads a temperature in degrees Celsius (IPF holds temperatures in tenths of a Kelvin).
        /// </summary>
        decimal GetTemperatureValue(string path, bool throwOnException = false);

        /// <summary>
        /// Reads a whole subtree, such as the per-core array "Platform.SOC.Info.Core".
        /// </summary>
        JToken GetIpfNode(string path);

        /// <summary>
        /// Writes a value (a number or a string); temperatures are written in tenths of a Kelvin.
        /// </summary>
        void SetValue(string path, object value);

        /// <summary>
        /// Groups logical cores into processor-group affinities.
        /// </summary>
        IEnumerable<GroupAffinity> ConvertCoresListToGroupAffinities(IEnumerable<int> cores);

        /// <summary>
        /// Groups logical cores into processor-group affinities that all carry the same data.
        /// </summary>
        IEnumerable<GroupAffinity> ConvertCoresListToGroupAffinitiesWithData(IEnumerable<int> cores, ulong data);

        /// <summary>
        /// Reads a per-core register on every core of the affinities; Data is indexed by logical core, 0 for a core outside them.
        /// </summary>
        IpfPerCoreResult GetPerCoreValues(CommonDefinitions.PerCoreFeature feature, IEnumerable<GroupAffinity> affinities, bool doRetries);

        /// <summary>
        /// Writes each affinity's data to a per-core register on its cores.
        /// </summary>
        IpfPerCoreResult SetPerCoreValues(CommonDefinitions.PerCoreFeature feature, IEnumerable<GroupAffinity> affinities, bool doRetries);

        /// <summary>
        /// Reads the parking state of cores (by HGS index) for one parking class;
        /// Status holds "Parked", "UnParked" or "Unknown" per core, in the order asked.
        /// </summary>
        CoreParkingResponse GetCoreParkingStatus(IEnumerable<uint> hgsIndices, uint classType, bool throwOnException = false);

        /// <summary>
        /// Parks or unparks cores (by HGS index).
        /// </summary>
        CoreParkingResponse SetCoreParkingStatus(IEnumerable<uint> hgsIndices, CoreActionsKey action);
    }
}
