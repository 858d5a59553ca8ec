namespace BravaRex.HardwareAccess.Translators
{
	using System.Collections.Generic;
	using Common;
	using Common.Structs;
	using HardwareServices;
	using Newtonsoft.Json.Linq;
	using System;

	/// <summary>
	/// See ICpuidInfoAccess Interface for documentation
	/// </summary>
	internal class CpuidInfoAccess : ICpuidInfoAccess
	{
		/// <summary>
		/// Every hardware query goes through this service, and IpfStatus is checked only once, in
		/// the constructor.
		/// </summary>
		private IIpfService _ipfService;

		private ProcessorFamily _processorFamily;
		private ProcessorModel _processorModel;
		private uint _coreCount;
		private string _brandString;

		public CpuidInfoAccess() : this(IoC.Resolve<IIpfService>())
		{
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="CpuidInfoAccess"/> class
		/// </summary>
		public CpuidInfoAccess(IIpfService ipfService)
		{
			this._ipfService = ipfService;

			// When IPF is not connected, family, model and core count keep their defaults. A core
			// count of 0 makes ReadAllPerCoreCpuInfo and ReadAllPerCoreArchitecture return empty
			// results.
			if (this._ipfService.IpfStatus == IpfConnectionStatus.CONNECTED)
			{
				uint signature = GetSignature();
				this._processorFamily = ProcessorFamilyResolver.DetermineFamily(signature);
				// Family and model are resolved once here, so the getters below return these
				// cached values without querying again.
				this._processorModel = ProcessorFamilyResolver.DetermineModel(signature, GetBrandString());

				// This count is cached and bounds the per-core loops. The "Platform.SOC.Info.Core"
				// array must hold at least this many entries.
				this._coreCount = this._ipfService.GetUintValue("Platform.SOC.Info.CoreCount", true);
			}
		}

		/// <summary>
		/// Create a 32-bit hex string for a CpuIdLeaf value
		/// </summary>
		/// <param name="leaf">The <see cref="CpuIdLeaf"/> var to convert to a string</param>
		/// <returns>The formatted 32-bit hex string</returns>
		private string LeafToString(CpuIdLeaf leaf)
		{
			// Keys are zero-padded to 8 hex digits, so a leaf value of 7 becomes "0x00000007".
			// Combined with subleaf 0, the lookup key is "0x00000007-0x00000000".
			return "0x" + leaf.ToString("x").PadLeft(8, '0').ToLower();
		}

		/// <summary>
		/// Create a 32-bit hex string for an integer value
		/// </summary>
		/// <param name="subleaf">The subleaf id integer value</param>
		/// <returns>The formatted 32-bit hex string</returns>
		private string SubleafToString(int subleaf)
		{
			return "0x" + subleaf.ToString("x").PadLeft(8, '0').ToLower();
		}

		private CpuidInfo GetCpuidInfo(JToken coreInfo)
		{
			CpuidInfo info = new CpuidInfo();
			// Register values arrive as hex strings. Base-16 conversion throws on non-hex text or
			// on values wider than 32 bits.
			info.eax = Convert.ToUInt32(coreInfo["eax"].ToString(), 16);
			info.ebx = Convert.ToUInt32(coreInfo["ebx"].ToString(), 16);
			info.ecx = Convert.ToUInt32(coreInfo["ecx"].ToString(), 16);
			info.edx = Convert.ToUInt32(coreInfo["edx"].ToString(), 16);

			return info;
		}

		/// <summary>
		/// Get CPU information for a given core and leaf
		/// </summary>
		/// <param name="coreIndex">The specific core index to query.</param>
		/// <param name="leaf">The leaf node who's values are to be returned.</param>
		/// <param name="subleaf">CPUID Subleaf identifier</param>
		/// <returns>The eax, ebx, ecx, edx <see cref="CpuidInfo"/> structure for the leaf</returns>
		public CpuidInfo GetCpuidInfo(int coreIndex, CpuIdLeaf leaf, int subleaf)
		{
			JArray platformInfo = (JArray)this._ipfService.GetIpfNode("Platform.SOC.Info.Core");

			// An out-of-range coreIndex, or a leaf/subleaf pair missing from the node, fails here
			// rather than returning an empty result.
			JObject thisLeafInfo = (JObject)platformInfo[coreIndex]["EAX-ECX"][LeafToString(leaf) + "-" + SubleafToString(subleaf)];

			return GetCpuidInfo(thisLeafInfo);
		}

		/// <summary>
		/// Gets the signature of the processor as defined by the 8-bits extended model ID and 4-bit extended family ID from leaf 1
		/// </summary>
		/// <returns>The processor signature</returns>
		public uint GetSignature()
		{
			// The signature is stored as a hex string and parsed with base 16.
			return Convert.ToUInt32(this._ipfService.GetStringValue("Platform.SOC.Info.Signature", true).ToString(), 16);
		}

		/// <summary>
		/// Get CPU information for all cores for a given leaf
		/// </summary>
		/// <param name="leaf">The leaf node who's values are to be returned.</param>
		/// <param name="subleaf">CPUID Subleaf identifier</param>
		/// <returns>A dictionary of CpuidInfo structures keyed by core index</returns>
		public Dictionary<int, CpuidInfo> ReadAllPerCoreCpuInfo(CpuIdLeaf leaf, int subleaf)
		{
			Log.LogInformation("Read All Per Core CPU Info for leaf: " + LeafToString(leaf) + " and sub-leaf: " + subleaf.ToString());

			JArray platformInfo = (JArray)this._ipfService.GetIpfNode("Platform.SOC.Info.Core");
			Dictionary<int, CpuidInfo> returnDict = new Dictionary<int, CpuidInfo>();

			// The loop runs to the cached core count, not the JSON array length. Extra array
			// entries are ignored.
			for (int core = 0; core < this._coreCount; core++)
			{
				JObject thisLeafInfo = (JObject)platformInfo[core]["EAX-ECX"][LeafToString(leaf) + "-" + SubleafToString(subleaf)];

				returnDict.Add(core, GetCpuidInfo(thisLeafInfo));
			}

			return returnDict;
		}

		public CoreArchitecture[] ReadAllPerCoreArchitecture()
		{
			CoreArchitecture[] returnArray = new CoreArchitecture[this._coreCount];
			JArray platformInfo = (JArray)this._ipfService.GetIpfNode("Platform.SOC.Info.Core");

			for (int core = 0; core < this._coreCount; core++)
			{
				string coreType = platformInfo[core]["Type"].ToString();
				// Only the exact string "Core" maps to PCore. Any other Type value is treated as
				// ECore.
				returnArray[core] = (coreType == "Core") ? CoreArchitecture.PCore : CoreArchitecture.ECore;
			}

			return returnArray;
		}

		/// <summary>
		/// Gets the processor family
		/// </summary>
		/// <returns>The <see cref="ProcessorFamily"/></returns>
		public ProcessorFamily GetProcessorFamily()
		{
			return this._processorFamily;
		}

		/// <summary>
		/// Gets the processor model
		/// </summary>
		/// <returns>The <see cref="ProcessorModel"/></returns>
		public ProcessorModel GetProcessorModel()
		{
			return this._processorModel;
		}

		/// <summary>
		/// Get Brand String Provided by CPU ID
		/// </summary>
		/// <returns>The brand string</returns>
		public string GetBrandString()
		{
			// The value is cached only when non-null. A null read is retried on the next call.
			if (this._brandString == null)
			{
				// The IPF Driver will pad the brand string to the length of 48 bytes due to data type in the driver struct
				// We need to remove those '\0' characters by the trim so the brand string will be parsed properly
				// and we will return the same length string as previously from the old driver interface
				this._brandString = this._ipfService.GetStringValue("Platform.SOC.Info.BrandString", true)?.Trim(new char[] { '\0', ' ', '\t' });
			}

			return this._brandString;
		}
	}
}
