/*
 * Reads and writes overclocking mailbox fields through IOcMailboxService, turning each numeric
 * field id into a MailboxFieldInfo that supplies the command bytes, two parameters, a bit offset
 * and a bit length. Single-field calls first check that the field is compatible with the detected
 * processor family and model. Package fields that have per-core counterparts are fanned out across
 * every physical core, with the per-core mode switched in before the fan-out and restored in a
 * finally block. Batch calls group requests by command, Param1 and Param2 so that one multi-core
 * service call covers many fields, then slice bits back out per field or spread the worst
 * completion code to every field. The per-core mode restore flag and saved value are instance
 * state shared by SetOCMBPerCoreMode, ResetOCMBPerCoreMode and every method that calls them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using IntelOverclockingSDK.Common;
using MailboxFieldId = BravaRex.Common.MailboxFieldId;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// This class is used to get access to the Open Capsule Mailbox.
    /// This provides the main overclocking control mechanism.
    /// </summary>
    public partial class OcMailboxAccess : IOcMailboxAccess
    {
        #region Fields (7)

        /// <summary>
        /// Every mailbox command goes out through this service, either as a single-core read or
        /// write or as a multi-core call with a list of core affinities.
        /// </summary>
        private IOcMailboxService mailboxService;
        private IPlatformInformation platformInfo;
        /// <summary>
        /// Built once in the constructor for this platform; every field id lookup in GetFieldInfo
        /// searches its Fields collection.
        /// </summary>
        private Common.MailboxFieldResolver mailboxFields;

        private IEqualityComparer<IEnumerable<int>> listComparer = new ListComparer();
        /// <summary>
        /// Field ids whose Param1 is not fixed: GetFieldInfo overwrites Param1 on each lookup of
        /// one of these ids with a voltage-regulator address read from the mailbox through
        /// GetVrAddress.
        /// </summary>
        private uint[] iccMaxControls = { Constants.PlatformIccMax, Constants.CpuIccMax, Constants.RingIccMax, Constants.GfxIccMax, Constants.SaIccMax, Constants.PlatformIccMaxGC, Constants.CpuIccMaxGC, Constants.RingIccMaxGC, Constants.GtsIccMaxGC, Constants.SaIccMaxGC };

        /// <summary>
        /// Set to true only after SetOCMBPerCoreMode has successfully changed the mode;
        /// ResetOCMBPerCoreMode writes the saved value back only while this is true.
        /// </summary>
        private bool _doOCMBPerCoreModeRestore = false;
        /// <summary>
        /// The per-core mode value read just before SetOCMBPerCoreMode changes it, so that
        /// ResetOCMBPerCoreMode can put the earlier mode back.
        /// </summary>
        private uint _OCMBPerCoreModeRestoreValue = 0;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="OcMailboxAccess" /> class.
        /// </summary>
        /// <param name="service">The service that we use to access the OC Mailbox.</param>
        /// <param name="platInfo">The platform info that describes the platform we're running on.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Parameter has been validated by Contract.Assert")]
        public OcMailboxAccess(IOcMailboxService service, IPlatformInformation platInfo)
        {
            // Both dependencies are required, because the resolver built below reads platform data
            // straight away and every later call goes through the service.
            Common.Contract.Assert(service != null, "mailboxService must not be null");
            Common.Contract.Assert(platInfo != null, "platformInfo must not be null");
            this.mailboxService = service;
            this.platformInfo = platInfo;

            // The resolver is built from the processor family, the processor constants and the
            // core topology, so field ids resolve to this platform's layout for the lifetime of
            // the instance.
            this.mailboxFields = new Common.MailboxFieldResolver(this.platformInfo.ProcessorFamily, this.platformInfo.ProcessorConstants, this.platformInfo.Cores, 1);
        }

        #endregion Constructors

        #region Methods (24)

        // Public Methods (24)

        /// <summary>
        /// This function determines if the ratio overclocking is supported for specified block
        /// </summary>
        /// <returns>
        /// True if platform supports Ratio overclocking for specified block; otherwise, false
        /// </returns>
        public bool RatioSupported(Common.MailboxDomain domain)
        {
            // Stays false for any domain not listed in the switch and when a read throws, so
            // callers get a plain no rather than an exception.
            bool isSupported = false;
            try
            {
                switch (domain)
                {
                    case Common.MailboxDomain.Core:
                        // A non-zero maximum ratio counts as support. ReadMailboxValue returns 0
                        // for a field that is not valid on this platform, so such a field reads as
                        // unsupported.
                        isSupported = ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio) > 0;
                        break;

                    case Common.MailboxDomain.Ring:
                        isSupported = ReadMailboxValue(MailboxFieldId.RingMaxRatio) > 0;
                        break;

                    case Common.MailboxDomain.SystemAgent:
                        isSupported = ReadMailboxValue(MailboxFieldId.SaMaxRatio) > 0;
                        break;

                    case Common.MailboxDomain.GT:
                        isSupported = ReadMailboxValue(MailboxFieldId.GtGfxMaxRatio) > 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Failed to determine if ratio overclocking is supported for domain: " + domain.ToString());
            }

            Common.Log.LogInformation("Max ratio overclocking support for domain {0} = {1}", domain.ToString(), isSupported);

            return isSupported;
        }

        /// <summary>
        /// This function determines if the Voltage override is supported for specified block
        /// </summary>
        /// <returns>
        /// True if platform supports voltage override overclocking for specified block; otherwise, false
        /// </returns>
        public bool VoltageOverrideSupported(Common.MailboxDomain domain)
        {
            // Same pattern as RatioSupported: a non-zero value in the field chosen for the domain
            // means supported, and anything unmatched or failing gives false.
            bool isSupported = false;
            try
            {
                switch (domain)
                {
                    case Common.MailboxDomain.Core:
                        isSupported = ReadMailboxValue(MailboxFieldId.ProcessorPerCoreVoltageLimit) > 0;
                        break;

                    case Common.MailboxDomain.Ring:
                        isSupported = ReadMailboxValue(MailboxFieldId.RingPerCoreVoltageLimit) > 0;
                        break;

                    case Common.MailboxDomain.SystemAgent:
                        isSupported = ReadMailboxValue(MailboxFieldId.SaVoltageOverride) > 0;
                        break;

                    case Common.MailboxDomain.IOAnalog:
                        isSupported = ReadMailboxValue(MailboxFieldId.VsaIclVoltageOffset) > 0;
                        break;

                    case Common.MailboxDomain.GT:
                        isSupported = ReadMailboxValue(MailboxFieldId.GtVoltageMode) > 0;
                        break;

                    case Common.MailboxDomain.Memory:
                        isSupported = ReadMailboxValue(MailboxFieldId.MemoryVddqVoltageOverride) > 0;
                        break;

                    case Common.MailboxDomain.IOLogic:
                        isSupported = ReadMailboxValue(MailboxFieldId.D2DVccio1PccVoltageLimitPCU) > 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Failed to determine if voltage override is supported for domain: " + domain.ToString());
            }

            Common.Log.LogInformation("Voltage override overclocking support for domain {0} = {1}", domain.ToString(), isSupported);

            return isSupported;
        }

        /// <summary>
        /// This function determines if SVID VR controls are enabled for specified block
        /// </summary>
        /// <returns>
        /// True if platform supports SVID overclocking for specified block; otherwise, false
        /// </returns>
        public bool IccMaxVRSupported(Common.MailboxDomain domain)
        {
            // Unlike the other support checks, a control value of zero counts as supported here,
            // so for example a ProcessorIccMaxControl reading of 0 yields true and 1 yields false.
            bool isSupported = false;
            try
            {
                switch (domain)
                {
                    case Common.MailboxDomain.Core:
                        isSupported = ReadMailboxValue(MailboxFieldId.ProcessorIccMaxControl) == 0;
                        break;

                    case Common.MailboxDomain.Ring:
                        isSupported = ReadMailboxValue(MailboxFieldId.RingIccMaxControl) == 0;
                        break;

                    case Common.MailboxDomain.GT:
                        isSupported = ReadMailboxValue(MailboxFieldId.GtIccMaxControl) == 0;
                        break;

                    case Common.MailboxDomain.SystemAgent:
                        isSupported = ReadMailboxValue(MailboxFieldId.SystemAgentIccMaxControl) == 0;
                        break;

                    case Common.MailboxDomain.IOAnalog:
                        isSupported = ReadMailboxValue(MailboxFieldId.IccMaxIAControlsDisable) == 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Failed to determine if SVID is enabled for domain: " + domain.ToString());
            }

            Common.Log.LogInformation("ICCMAxVRSupported offset overclocking support for domain {0} = {1}", domain.ToString(), isSupported);

            return isSupported;
        }


        /// <summary>
        /// This function determines if the voltage mode offset is supported for specified block
        /// </summary>
        /// <returns>
        /// True if platform supports voltage mode offset overclocking for specified block; otherwise, false
        /// </returns>
        public bool VoltageOffsetSupported(Common.MailboxDomain domain)
        {
            // Each domain maps to one field, and a non-zero reading of that field means voltage
            // offset is supported for the domain.
            bool isSupported = false;
            try
            {
                switch (domain)
                {
                    case Common.MailboxDomain.Core:
                        isSupported = ReadMailboxValue(MailboxFieldId.ProcessorPerCoreThermalLimitTCMax) > 0;
                        break;

                    case Common.MailboxDomain.Ring:
                        isSupported = ReadMailboxValue(MailboxFieldId.RingPerCoreThermalLimitTCMax) > 0;
                        break;

                    case Common.MailboxDomain.SystemAgent:
                        isSupported = ReadMailboxValue(MailboxFieldId.SaVoltageOffsetSupported) > 0;
                        break;

                    case Common.MailboxDomain.IOAnalog:
                        isSupported = ReadMailboxValue(MailboxFieldId.VsaIcl1VoltageOffset) > 0;
                        break;

                    case Common.MailboxDomain.GT:
                        isSupported = ReadMailboxValue(MailboxFieldId.GtVfBinAdjustOptIn) > 0;
                        break;

                    case Common.MailboxDomain.Memory:
                        isSupported = ReadMailboxValue(MailboxFieldId.MemoryVddqVccstgOffsetVccstg) > 0;
                        break;

                    case Common.MailboxDomain.Syscomp:
                        isSupported = ReadMailboxValue(MailboxFieldId.SyscompVoltageOffsetSupported) > 0;
                        break;

                    case Common.MailboxDomain.IOLogic:
                        isSupported = ReadMailboxValue(MailboxFieldId.IOL1VoltageOffset) > 0;
                        break;
                }
            }
            catch (Exception ex)
            {
                Common.Log.LogError(ex + "Failed to determine if voltage offset is supported for domain: " + domain.ToString());
            }

            Common.Log.LogInformation("Voltage offset overclocking support for domain {0} = {1}", domain.ToString(), isSupported);

            return isSupported;
        }

        /// <summary>
        /// Check if the mailbox percore field is valid for this platform
        /// </summary>
        /// <param name="fieldId">field Id</param>
        /// <returns>true if this mailbox is valid for current platform</returns>
        public bool IsMailboxValidForThisPlatform(uint fieldId)
        {
            // Null means the resolver has no field with this id, which counts as invalid for the
            // platform.
            Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);
            if (fieldInfo != null)
            {
                // Compatibility is judged by the field info against both the processor family and
                // the model.
                return fieldInfo.IsCompatible(platformInfo.ProcessorFamily, platformInfo.ProcessorModel);
            }
            Common.Log.LogError("Unable to retrieve fieldinfo for fieldId {0}", fieldId.ToString());
            return false;
        }

        /// <summary>
        /// Returns the entire register from the field's read command without applying Offset or
        /// Length, so neighbouring fields that share the command come back too.
        /// </summary>
        public uint ReadWholeMailboxValue(uint fieldId)
        {
            if (IsMailboxValidForThisPlatform(fieldId))
            {
                var fieldInfo = GetFieldInfo(fieldId);
                // A ReadCommand of zero means the field has no read command; in that case control
                // falls through to the error log and 0 is returned, the same as for an invalid
                // platform.
                if (fieldInfo.ReadCommand != 0)
                {
                    return mailboxService.ReadMailbox((byte)fieldInfo.ReadCommand, (byte)fieldInfo.Param1, (byte)fieldInfo.Param2, true);
                }
            }

            Common.Log.LogError("Attempted to read OCMB fieldId {0} on an invalid platform", fieldId.ToString());
            return 0;
        }

        /// <summary>
        /// Read OCMB field and converts retrieved value to decimal per formatting described in the OCMB spec.
        /// </summary>
        /// <param name="fieldId">field Id</param>
        /// <param name="doRetries">Option to retry in case of failure</param>
        /// <returns>field Value</returns>
        public decimal ReadFormattedMailboxValue(uint fieldId, bool doRetries = true)
        {
            // Returns 0 for an unsupported field. ReadMailboxValue runs the same platform check
            // again before it reads.
            if (IsMailboxValidForThisPlatform(fieldId))
        {
            // The field info supplies the DataFormat that turns raw bits into a decimal.
            Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);
            // Get the mailbox value.
            uint rawValue = ReadMailboxValue(fieldId, doRetries);

            // format it by how it's described by the field's data format type and return it.
            return fieldInfo.DataFormat.BytesToValue(rawValue);
        }
        // A return of 0 from here cannot be told apart from a field that really holds 0.
        Common.Log.LogError("Attempted to read OCMB fieldId {0} on an invalid platform", fieldId.ToString());
            return 0;
        }

        /// <summary>
        /// Read OCMB field
        /// </summary>
        /// <param name="fieldId">field Id</param>
        /// <param name="doRetries">Option to retry in case of failure</param>
        /// <returns>field Value</returns>
        public uint ReadMailboxValue(uint fieldId, bool doRetries = true)
        {
            // An invalid field logs and returns 0 without touching the hardware.
            if (IsMailboxValidForThisPlatform(fieldId) == false) {
                Common.Log.LogError("Attempted to read OCMB fieldId {0} on an invalid platform", fieldId.ToString());
                return 0;
            }
            Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);
            // A non-empty result means the package field is read by querying every core's own
            // field, not a single package-wide register.
            IEnumerable<uint> perCoreIds = GetCorrespondingPerCoreIdsFromPackageId(fieldId);
            if (perCoreIds.Any())
            {

                uint val = 0;
                // Per-core fields are read with the mailbox in per-core mode. The previous mode is
                // saved first and put back in the finally block.
                this.SetOCMBPerCoreMode(Command11VFOverrideMode.PerCore);
                try
                {
                    // compare each core against the first one we check, so we can choose this value at the end

                    var readValues = new List<MailboxReadRequest>() { new MailboxReadRequest() { FieldId = perCoreIds.ElementAt(0), Cores = new List<int>() { 0, }}};
                    val = this.ReadMultiMailboxValues(readValues).First().Value;

                    // Skip(1) leaves out the first physical core, which the reference read above
                    // already covered.
                    foreach (var core in this.platformInfo.Cores.PhysicalCores.Skip(1))
                    {
                        // The per-core field id is chosen by physical core index, while the read
                        // is sent to that core's logical index.
                        readValues[0].FieldId = perCoreIds.ElementAt(core.PhysicalCoreIndex);
                        readValues[0].Cores = new List<int>() { core.LogicalCoreIndex };
                        var val2 = this.ReadMultiMailboxValues(readValues).First().Value;
                        if (val != val2)
                        {
                            // Any core that differs from the reference makes the package value
                            // undefined. For example, per-core readings of 50, 50 and 52 return
                            // TuningControlUndefinedValue rather than 50.
                            return IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
                        }
                    }
                }
                finally
                {
                    // Runs on the early return and on exceptions as well, so the per-core mode is
                    // restored on every exit path.
                    this.ResetOCMBPerCoreMode();
                }
                return val;

            }
            else {
                // Fields with no per-core counterpart are read directly, passing the bit offset
                // and length so that only the field's own bits come back.
                return ReadMailboxValue(fieldInfo.ReadCommand, (byte)fieldInfo.Param1, (byte)fieldInfo.Param2, (byte)fieldInfo.Offset, (byte)fieldInfo.Length, doRetries);
            }
        }
        /// <summary>
        /// Maps a package-level field id to the list of its per-core field ids. Only two ids have a
        /// mapping: ProcessorRatioLimit when the processor supports per-core ratios, and
        /// ProcessorOverrideOffset when it supports per-core voltage.
        /// </summary>
        private IEnumerable<uint> GetCorrespondingPerCoreIdsFromPackageId(uint packageFieldId)
        {
            if (packageFieldId == MailboxFieldId.ProcessorRatioLimit &&
                this.platformInfo.ProcessorConstants.SupportsPerCoreRatios)
            {
                return MailboxFieldId.ProcessorCoreRatioLimit;
            }

            if (this.platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
            {
                switch (packageFieldId)
                {
                    case MailboxFieldId.ProcessorOverrideOffset:
                        return MailboxFieldId.ProcessorCoreVoltageMode;
                }
            }
            // An empty list, not null, tells callers to take the single-register path; they test
            // it with Any().
            return new List<uint>();
        }

        /// <summary>
        /// Resets the OCMB core mode.
        /// </summary>
        public void ResetOCMBPerCoreMode()
        {
            // Writes the saved mode back only if SetOCMBPerCoreMode actually changed it, so
            // calling this without a successful Set does nothing.
            if (this._doOCMBPerCoreModeRestore)
            {
                this.WriteMailboxValue(MailboxFieldId.MailboxPerCoreMode, this._OCMBPerCoreModeRestoreValue);
            }
        }

        /// <summary>
        /// Sets the OCMB CORE_VF_OC_MODE.
        /// </summary>
        /// <param name="desiredValue">The desired value.</param>
        /// <returns></returns>
        public MailboxCompletionCode SetOCMBPerCoreMode(Command11VFOverrideMode desiredValue)
        {

            MailboxCompletionCode result = MailboxCompletionCode.Success;
            // MailboxPerCoreMode is not one of the two ids mapped in
            // GetCorrespondingPerCoreIdsFromPackageId, so this read and the restoring write take
            // the direct path and do not come back into per-core handling.
            this._OCMBPerCoreModeRestoreValue = this.ReadMailboxValue(MailboxFieldId.MailboxPerCoreMode);
            // If the mode already equals the desired value, nothing is written and the method
            // returns Success.
            if ((uint)desiredValue != this._OCMBPerCoreModeRestoreValue)
            {
                // The write's raw completion code is cast to the enum, and the restore flag is set
                // only when that code is Success.
                result = (MailboxCompletionCode)this.WriteMailboxValue(MailboxFieldId.MailboxPerCoreMode, (uint)desiredValue);
                if (result == MailboxCompletionCode.Success)
                {
                    this._doOCMBPerCoreModeRestore = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Read OCMB mailbox Command validation status
        /// </summary>
        /// <param name="fieldId">field Id</param>
        /// <returns>valid Command</returns>
        public bool IsOcMailboxCommandValid(uint fieldId)
        {
            // Checks whether the mailbox accepts the field's read command by sending the command
            // and looking only at the completion code, not at the data.
            if (IsMailboxValidForThisPlatform(fieldId))
            {
                Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);

                if (fieldInfo.ReadCommand != 0)
                {
                    uint completionCode = mailboxService.ReadMailboxForCompletionCode((byte)fieldInfo.ReadCommand, (byte)fieldInfo.Param1, (byte)fieldInfo.Param2);
                    Common.Log.LogInformation("Attempted to read ReadMailboxValueForCompletionCode : {0}", completionCode.ToString());
                    // Only the three codes below mark the command as invalid. Every other code,
                    // including other failures, is treated as valid.
                    switch (completionCode)
                    {
                        case (uint)MailboxCompletionCode.OverclockingLocked:
                        case (uint)MailboxCompletionCode.InvalidDomain:
                        case (uint)MailboxCompletionCode.UnrecognizedCommand:
                            return false;

                        default:
                            return true;
                    }
                }
            }

            // Reached for an invalid platform and also for a field with no read command, so both
            // of these return false.
            Common.Log.LogError("Attempted to read OCMB fieldId {0} on an invalid platform", fieldId.ToString());

            return false;
        }

        /// <summary>
        /// Write OCMB field
        /// </summary>
        /// <param name="fieldId">field Id</param>
        /// <param name="value">field value</param>
        public uint WriteFormattedMailboxValue(uint fieldId, decimal value)
        {
            // No platform check is made here; WriteMailboxValue makes it after the conversion.
            Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);
            // The field's DataFormat encodes the decimal into the raw bits that are written.
            uint bytes = fieldInfo.DataFormat.ValueToBytes(value);

            // Perform a raw write with those bytes and return the result.
            return WriteMailboxValue(fieldId, bytes);
        }

        public uint WriteMailboxValue(uint fieldId, uint value)
        {
            // Invalid fields are never written; callers receive CommandNotValidForThisPlatform as
            // the result code.
            if (this.IsMailboxValidForThisPlatform(fieldId))
            {
                // For ProcessorRatioLimit and for the raw ids 4 and 8, the value is first adjusted
                // by GetMaxRatioLimit, which can only raise it.
                if (fieldId == MailboxFieldId.ProcessorRatioLimit || fieldId == 4u || fieldId == 8u)
                {
                    value = this.GetMaxRatioLimit(value);
                }


                // Package fields with per-core counterparts are written by sending the same value
                // to each physical core's own field.
                IEnumerable<uint> perCoreIds = GetCorrespondingPerCoreIdsFromPackageId(fieldId);
                if (perCoreIds.Any())
                {
                    uint maxThrottled = 0;
                    // Switches to per-core mode for the fan-out, saving the previous mode so that
                    // the finally block can restore it.
                    this.SetOCMBPerCoreMode(Command11VFOverrideMode.PerCore);
                    try
                    {
                        var writes = new List<MailboxWriteValue>();
                        // One write entry per physical core: the field id is picked by physical
                        // core index and the write is aimed at the logical core index.
                        foreach (var core in this.platformInfo.Cores.PhysicalCores)
                        {
                            writes.Add(new MailboxWriteValue() { FieldId = perCoreIds.ElementAt(core.PhysicalCoreIndex), WriteValue = value, Cores = new List<int>() { core.LogicalCoreIndex, } });

                        }
                        // The largest completion code across all per-core fields becomes the
                        // result, so a single failing core makes the whole write report failure.
                        maxThrottled = this.WriteMultiMailboxValues(writes).Select(x => x.Value).Max();


                        // Returns a non-zero code straight away; the finally block still restores
                        // the mode.
                        if (maxThrottled != 0)
                        {
                            return maxThrottled;
                        }
                    }
                    finally
                    {
                        this.ResetOCMBPerCoreMode();
                    }

                    // Reached only when every per-core write returned 0.
                    return maxThrottled;
                }
                else
                {
                    Common.MailboxFieldInfo fieldInfo = GetFieldInfo(fieldId);

                    // Direct write for fields without per-core counterparts. Both the write and
                    // read commands are passed along with the offset and length, so the write can
                    // target the field's own bits within the register.
                    return WriteMailboxValue(fieldInfo.WriteCommand, fieldInfo.ReadCommand, (byte)fieldInfo.Param1, (byte)fieldInfo.Param2, (byte)fieldInfo.Offset, (byte)fieldInfo.Length, value);
                }
            }
            else
            {
                Common.Log.LogError("Attempted to write fieldId {0} on an invalid platform", fieldId.ToString());
                return (uint)MailboxCompletionCode.CommandNotValidForThisPlatform;
            }
        }

        public IList<FormattedMailboxReadOutput> ReadFormattedMultiMailboxValues(IList<MailboxReadRequest> readRequests)
        {
            // Reads the raw values in batch first, then formats each one with the DataFormat of
            // its own field.
            IList<MailboxReadOutput> unformattedResult = this.ReadMultiMailboxValues(readRequests);
            List<FormattedMailboxReadOutput> result = new List<FormattedMailboxReadOutput>();
            foreach (var readOut in unformattedResult)
            {
                // The field info is looked up again by id for each output, so the formatting
                // follows each field's own data format.
                var fieldInfo = this.GetFieldInfo(readOut.FieldId);
                FormattedMailboxReadOutput formattedOutput = new FormattedMailboxReadOutput() { FieldId = readOut.FieldId, Value = fieldInfo.DataFormat.BytesToValue(readOut.Value) };
                result.Add(formattedOutput);
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public IList<MailboxReadOutput> ReadMultiMailboxValues(IList<MailboxReadRequest> readValues)
        {
            // Results are appended per group, so their order follows the grouping below, not the
            // order of the requests.
            List<MailboxReadOutput> result = new List<MailboxReadOutput>();

            // Key is the field info paired with a core; the value is the core affinity, which
            // later picks the read request target and the index into the returned register array.
            Dictionary<MailboxFieldInfoSingleCore, int> mgmtCommandGroup = new Dictionary<MailboxFieldInfoSingleCore, int>();

            // first, make a list of all our individual read values
            foreach (var v in readValues)
            {
                Common.MailboxFieldInfo fi = this.GetFieldInfo(v.FieldId);
                var cores = v.Cores;
                // A request with an empty core list is read on core 0.
                if (cores.Any())
                {
                    foreach (int c in cores)
                    {
                        mgmtCommandGroup.Add(new MailboxFieldInfoSingleCore() { MailboxFieldInfo = fi, Core = c }, c);
                    }
                }
                else
                {
                    mgmtCommandGroup.Add(new MailboxFieldInfoSingleCore() { MailboxFieldInfo = fi, Core = 0 }, 0);
                }
            }

            // Now, group this by read command
            var commandGroup = mgmtCommandGroup.GroupBy(v => v.Key.MailboxFieldInfo.ReadCommand);



            // Now, group by field params and send the reads
            foreach (var commands in commandGroup)
            {
                // Now, group by field params and send the reads
                var param1Group = commands.ToList().GroupBy(v => v.Key.MailboxFieldInfo.Param1);
                foreach (var param1 in param1Group)
                {
                    var param2Group = param1.ToList().GroupBy(m => m.Key.MailboxFieldInfo.Param2);
                    foreach (var param2 in param2Group)
                    {
                        // One multi-core read covers every field and core in this command and
                        // parameter group and returns one full register value per core.
                        var fullReadValues = this.ReadMulticoreMailboxValues(param2.ToList());
                        // Entries are split by core so that each one is sliced from its own core's
                        // register value.
                        var aggregatedParamGroup = param2.ToList().GroupBy(v => v.Value);
                        foreach (var aggregatedParams in aggregatedParamGroup)
                        {
                            // Cuts each field's bits out of its core's full register value. For
                            // example, two fields on core 0 at offsets 0 and 8 with length 8 both
                            // come from the single value read for core 0.
                            var splitValues = this.ExtractMailboxIdValuesFromAggregatedValue(aggregatedParams.ToList(), fullReadValues);
                            if (splitValues != null)
                            {
                                result = result.Concat(splitValues).ToList();
                            }
                        }
                    }
                }
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public Dictionary<uint, uint> WriteMultiMailboxValues(IList<MailboxWriteValue> writeValues)
        {
            // this is the resulting dictionary of values, we mostly need it to pass failure codes back up
            Dictionary<uint, uint> result = new Dictionary<uint, uint>();

            // Key is the field info and core; the value carries the field id, the value to write
            // and the core, so the writes can be grouped the same way as the reads.
            Dictionary<MailboxFieldInfoSingleCore, MailboxWriteValueSingleCore> mgmtCommandGroup = new Dictionary<MailboxFieldInfoSingleCore, MailboxWriteValueSingleCore>();

            // first, make a list of all our individual write values
            foreach (var w in writeValues)
            {
                Common.MailboxFieldInfo fi = this.GetFieldInfo(w.FieldId);
                var cores = w.Cores;
                // A write with an empty core list goes to core 0.
                if (cores.Any())
                {
                    foreach (int c in cores)
                    {
                        mgmtCommandGroup.Add(new MailboxFieldInfoSingleCore() { MailboxFieldInfo = fi, Core = c }, new MailboxWriteValueSingleCore() { FieldId = w.FieldId, WriteValue = w.WriteValue, Core = c });
                    }
                }
                else
                {
                    mgmtCommandGroup.Add(new MailboxFieldInfoSingleCore() { MailboxFieldInfo = fi, Core = 0 }, new MailboxWriteValueSingleCore() { FieldId = w.FieldId, WriteValue = w.WriteValue, Core = 0 });
                }
            }

            // Now, group this by write command
            var commandGroup = mgmtCommandGroup.GroupBy(m => m.Key.MailboxFieldInfo.WriteCommand);



            // Now, group by field params and send the writes
            foreach (var commands in commandGroup)
            {
                // Now, group by field params and send the writes
                var param1Group = commands.ToList().GroupBy(m => m.Key.MailboxFieldInfo.Param1);
                foreach (var param1 in param1Group)
                {
                    var param2Group = param1.ToList().GroupBy(m => m.Key.MailboxFieldInfo.Param2);
                    foreach (var param2 in param2Group)
                    {
                        // Within one register group, the entries for each core are combined into a
                        // single IpfWriteParams carrying the register value to write for that
                        // core.
                        var affinityGroup = param2.ToList().GroupBy(d => d.Value.Core);
                        List<IpfWriteParams> aggregatedValues = new List<IpfWriteParams>();
                        foreach (var affinity in affinityGroup)
                        {
                            var curAffinityList = affinity.ToList();
                            // The combined value and its command, params, core and field ids are
                            // what WriteAggregatedMailboxValue uses.
                            var aggregatedValue = this.GetAggregatedValueForAffinity(curAffinityList);
                            aggregatedValues.Add(aggregatedValue);


                        }
                        // Cores whose combined register value is identical share one multi-core
                        // write. Cores with different values get separate writes.
                        var aggregatedValueGroup = aggregatedValues.ToList().GroupBy(d => d.WriteValue);
                        foreach (var aggregateValues in aggregatedValueGroup)
                        {
                            var res = this.WriteAggregatedMailboxValue(aggregateValues.ToList());
                            foreach (var r in res)
                            {
                                // Indexer assignment, so if the same field id appears in more than
                                // one write group, the code from the last group wins.
                                result[r.Key] = r.Value;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get the MailboxFieldInfo instance associated with a given mailbox field ID. 
        /// </summary>
        /// <param name="id">ID of the mailbox field.</param>
        /// <returns>Field info, or null if it doesn't exist.</returns>
        public Common.MailboxFieldInfo GetFieldInfo(uint id)
        {
            // SingleOrDefault returns null when no field has this id and throws if several fields
            // share it.
            Common.MailboxFieldInfo info = this.mailboxFields.Fields.SingleOrDefault(p => p.Id == id);

            // Special case for ICC Max group of controls. Their param1 value is a field ID of a mailbox field
            // that is platform dependent. Its field info doesn't tell us what field it refers to, so we use this method
            // to get that value.
            if (iccMaxControls.Contains(id))
            {
                // Param1 is overwritten on the resolver's own field info object each time, so
                // every lookup of an ICC max control also performs a mailbox read of its address
                // field.
                if (info != null)
                {
                    // The address comes from GetVrAddress, which reads the platform-dependent
                    // address field for this controller.
                    info.Param1 = GetVrAddress(id);
                }
            }
            return info;
        }

        /// <summary>
        /// Raises a ratio by the long-duration maintenance percentage read from the MSR monitor,
        /// never lowering it, and falls back to the input if anything fails.
        /// </summary>
        private uint GetMaxRatioLimit(uint value)
        {
            try
            {
                // The MSR monitor is resolved by name from the IoC container on every call.
                IHardwareMonitorAccess msrReader = Common.IoC.Resolve<IHardwareMonitorAccess>("Msr");

                decimal lfmCeiling = msrReader.GetMonitorCurrentValue((uint)MonitorId.LongDurationMaintenance_LFM);

                // The larger of the raw value and the scaled value is kept. For example, 50 with a
                // reading of 110 gives 55, while 50 with a reading of 80 stays 50.
                decimal maxRatioLimit = Math.Max(value, ((decimal)value * lfmCeiling / 100));
                Common.Log.LogImportant("Writing ratio value to OC Mailbox: {0}", value);
                // The cast truncates, so 45 with a reading of 105 gives 47.25, which becomes 47.
                return (uint)maxRatioLimit;
            }
            catch (Exception ex)
            {
                // On any exception the unchanged input value is written.
                Common.Log.LogError("Issue Observed while calculating maxRatioLimit");
                Common.Log.LogError(ex.ToString());
            }

            return value;
        }

        public uint GetVrAddress(uint iccMaxControl)
        {
            // Each controller and its GT counterpart read the same address field. Any other id
            // returns 0 without touching the mailbox.
            switch (iccMaxControl)
            {
                case Constants.IccMaxController.PlatformIccMax:
                case Constants.IccMaxController.PlatformIccMaxGT:
                    return ReadMailboxValue(Constants.IccMaxMailBoxAddress.PlatformAddr);
                case Constants.IccMaxController.CPU_IccMax:
                case Constants.IccMaxController.CPU_IccMaxGT:
                    return ReadMailboxValue(Constants.IccMaxMailBoxAddress.CPU_Addr);
                case Constants.IccMaxController.Ring_IccMax:
                case Constants.IccMaxController.Ring_IccMaxGT:
                    return ReadMailboxValue(Constants.IccMaxMailBoxAddress.RingAddr);
                case Constants.IccMaxController.SA_IccMax:
                case Constants.IccMaxController.SA_IccMaxGT:
                    return ReadMailboxValue(Constants.IccMaxMailBoxAddress.SaAddr);
                case Constants.IccMaxController.Gfx_IccMax:
                case Constants.IccMaxController.Gfx_IccMaxGT:
                    return ReadMailboxValue(Constants.IccMaxMailBoxAddress.GfxAddr);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Builds one multi-core read: the command and params come from the first entry with a
        /// non-zero read command, and every entry adds its core to the affinity list.
        /// </summary>
        private uint[] ReadMulticoreMailboxValues(IList<KeyValuePair<MailboxFieldInfoSingleCore, int>> readValues)
        {
            bool first = true;
            byte readCommand = 0;
            // Param1 and Param2 start at 15 and readCommand at 0; these values are sent only if no
            // entry has a read command.
            byte param1 = (byte)15;
            byte param2 = (byte)15;
            List<int> affinities = new List<int>();
            foreach (var readV in readValues)
            {
                Common.MailboxFieldInfo fieldInfo = readV.Key.MailboxFieldInfo;
                if ((first) && (fieldInfo.ReadCommand != 0))
                {
                    first = false;
                    readCommand = (byte)fieldInfo.ReadCommand;
                    param1 = (byte)fieldInfo.Param1;
                    param2 = (byte)fieldInfo.Param2;

                }
                // Each entry adds its core, so two fields on the same core add that core twice.
                affinities.Add(readV.Value);
            }

            return this.mailboxService.ReadMultiCoreMailbox(readCommand, param1, param2, affinities);
        }

        /// <summary>
        /// Turns full per-core register values into per-field values by shifting and masking with
        /// each field's Offset and Length.
        /// </summary>
        private IList<MailboxReadOutput> ExtractMailboxIdValuesFromAggregatedValue(IList<KeyValuePair<MailboxFieldInfoSingleCore, int>> readValues, uint[] fullReadValues)
        {
            List<MailboxReadOutput> output = new List<MailboxReadOutput>();
            foreach (var readV in readValues)
            {
                uint rawValue = 0;
                Common.MailboxFieldInfo fieldInfo = readV.Key.MailboxFieldInfo;
                int affinity = readV.Value;
                // Fields without a read command produce a value of 0 instead of being sliced.
                if (fieldInfo.ReadCommand != 0)
                {
                    // The returned array is indexed by the core number stored as the entry's
                    // value.
                    uint fullReadValue = fullReadValues[affinity];
                    uint shifted = fullReadValue >> (byte)fieldInfo.Offset;
                    // The mask keeps the low Length bits. For example, a register of 0x00003200
                    // with Offset 8 and Length 8 shifts to 0x32 and masks to 0x32.
                    rawValue = shifted & (uint)(Math.Pow(2, fieldInfo.Length) - 1);

                    // A Length of 63 keeps the low 31 bits, and any Length above 63 keeps all 32
                    // bits of the shifted value.
                    if (fieldInfo.Length == 63)
                    {
                        rawValue = shifted & 0x7fffffff;
                    }
                    else if (fieldInfo.Length > 63)
                    {
                        rawValue = shifted & 0xffffffff;
                    }

                }
                output.Add(new MailboxReadOutput() { FieldId = readV.Key.MailboxFieldInfo.Id, Value = rawValue });
            }

            return output;
        }

        private Dictionary<uint, uint> WriteAggregatedMailboxValue(IList<IpfWriteParams> writeValues)
        {
            // An empty group produces an empty result and makes no hardware call.
            if (writeValues.Count == 0)
            {
                return new Dictionary<uint, uint>();
            }
            // The command, params and value are taken from the first entry; the grouping in
            // WriteMultiMailboxValues puts only entries that share all of them into one list.
            IpfWriteParams iwp = writeValues[0];
            byte writeCommand = iwp.WriteCommand;
            byte param1 = iwp.Param1;
            byte param2 = iwp.Param2;
            uint aggregatedValue = iwp.WriteValue;
            List<int> affinities = new List<int>();
            Dictionary<uint, uint> idResult = new Dictionary<uint, uint>();
            HashSet<uint> allIPFFields = new HashSet<uint>();



            // Collects every target core and the union of all field ids covered by the combined
            // writes.
            foreach (var val in writeValues)
            {
                affinities.Add(val.Core);
                foreach (uint ipf in val.FieldIds)
                {
                    allIPFFields.Add(ipf);
                }
            }

            // then, write across the affinity, and get an array
            uint[] coreResults = this.mailboxService.WriteMultiCoreMailbox(aggregatedValue, writeCommand, param1, param2, affinities);

            // Every field covered by this write receives the worst (largest) completion code
            // across all cores, not its own core's code.
            uint worstError = coreResults.Max();
            foreach (var id in allIPFFields)
            {
                idResult[id] = worstError;
            }
            return idResult;
        }

        public enum FrequencyPoint
        {
            POLICY_LEGACY = 0,
            POLICY_ATOMIC_POINT_ONE = 1,
            POLICY_ATOMIC_POINT_TWO = 2,
            POLICY_ATOMIC_POINT_THREE = 3,
            POLICY_ATOMIC_POINT_FOUR = 4,
            POLICY_ATOMIC_POINT_MAX = 5
        }

        #endregion Methods
    }
}
