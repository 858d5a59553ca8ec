/*
 * Drives a BIOS mailbox through two MCHBAR registers: a command goes to the interface register and
 * a 32-bit value moves through the data register. Read looks up a field's descriptor and checks it
 * against the processor family and model. It then sends the read command and fetches the data
 * register. SetActiveFrequencyPoint writes the data register first and the command second. The
 * last frequency point is cached in activeMemoryPolicy, and SetActiveFrequencyPoint skips any
 * write that matches the cache. Callers keep that cache in step with hardware through
 * SaveActiveDynamicMemoryPolicy.
 */
using System;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

using IoC = BravaRex.Common.IoC;

namespace BravaRex.HardwareAccess
{
    public partial class BiosMailboxAccess : IBiosMailboxAccess
    {
        private IMsrAccess msrAccess;
        private readonly IMchBarService mmioService;
        /// <summary>
        /// Source of the field descriptors. Every lookup here matches on Id with SingleOrDefault,
        /// so two descriptors with the same Id would make the lookup throw.
        /// </summary>
        private BiosMailboxFieldResolver biosMailboxFields;

        /// <summary>
        /// Number of extra reads PollReadyBusyBit makes after its first one, so the interface
        /// register is read at most six times in all.
        /// </summary>
        private const int readyBusyMaxPollCount = 5;

        /// <summary>
        /// Shift that copies a frequency point into the upper nibble on CFL and ADL_N, e.g. 3
        /// becomes (3 &lt;&lt; 4) | 3 = 0x33.
        /// </summary>
        private const int frequencyPointOffset = 0x4;
        private const int param1Offset = 0x8;
        private const int param2Offset = 0x10;

        /// <summary>
        /// Bit 31 of the interface register. IsRegisterReady treats it as ready when clear and busy
        /// when set.
        /// </summary>
        private const UInt32 readyBusyBitMask = (UInt32)0x1 << 31;

        public enum FrequencyPoint : int
        {
            POLICY_LEGACY               = 0,
            POLICY_ATOMIC_POINT_ONE     = 1,
            POLICY_ATOMIC_POINT_TWO     = 2,
            POLICY_ATOMIC_POINT_THREE   = 3,
            POLICY_ATOMIC_POINT_FOUR    = 4,
            POLICY_ATOMIC_POINT_MAX     = 5,
        };
        /// <summary>
        /// Cached frequency point, not read back from hardware. It starts at 0 and changes only
        /// through SaveActiveDynamicMemoryPolicy.
        /// </summary>
        public FrequencyPoint activeMemoryPolicy = FrequencyPoint.POLICY_LEGACY;

        public BiosMailboxAccess(IMchBarService mmioService, IMsrAccess msrAccess)
        {
            Contract.Assert(msrAccess != null, "platformInfo must not be null");
            Contract.Assert(mmioService != null, "mmioService must not be null");

            this.msrAccess = msrAccess;
            this.mmioService = mmioService;

            biosMailboxFields = new BiosMailboxFieldResolver();
        }

        /// <summary>
        /// Resolves the descriptor for the id and asks it whether the current processor family and
        /// model are compatible with it.
        /// </summary>
        public bool IsBiosMailboxValidForThisPlatform(BiosMailboxId biosMailboxId)
        {
            BiosMailboxFieldInfo biosMailboxInfo = biosMailboxFields.Fields.SingleOrDefault(p => p.Id == biosMailboxId);
            return biosMailboxInfo.IsCompatible(
                msrAccess.GetProcessorFamily(),
                msrAccess.GetProcessorModel());
        }

        /// <summary>
        /// Returns the field's 32-bit value, or 0 when the id is not valid for this platform, the
        /// command fails or anything throws. Callers cannot tell these cases from a genuine 0. The
        /// command is sent with true here and with false in SetActiveFrequencyPoint.
        /// </summary>
        public uint Read(BiosMailboxId biosMailboxId)
        {
            uint ret = 0;

            try
            {
                if (IsBiosMailboxValidForThisPlatform(biosMailboxId))
                {
                    var biosMailbox = biosMailboxFields.Fields.SingleOrDefault(p => p.Id == biosMailboxId);

                    if (biosMailbox != null)
                    {
                        // The data register is read only after the command reports success,
                        // because the returned value is taken from that register.
                        if (WriteResult.Successful == WriteCommandToInterfaceRegister(biosMailbox, true))
                        {
                            ret = ReadDataRegister();
                        }
                        else
                        {
                            Log.LogError("BiosMailBoxAccess : Error during Read operation");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "BiosMailBoxAccess : Exception while Read operation");
            }

            return ret;
        }

        /// <summary>
        /// Reads 4 bytes at MAILBOX_DATA. An exception is logged and gives 0.
        /// </summary>
        private UInt32 ReadDataRegister()
        {
            UInt32 ret = 0;
            try
            {
                ret = mmioService.ReadMchBarOffset(MchBarOffset.MAILBOX_DATA, 4);
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "BiosMailBoxAccess : Exception while reading Data Register");
            }
            return ret;
        }

        /// <summary>
        /// Takes a decimal, so uint arguments convert implicitly. The cast drops any fraction, and
        /// a value outside the uint range makes it throw; that exception is caught and reported as
        /// Failed.
        /// </summary>
        public WriteResult WriteToDataRegister(decimal value)
        {
            WriteResult ret = WriteResult.Failed;
            try
            {
                mmioService.WriteMchBarOffset(MchBarOffset.MAILBOX_DATA, (UInt32)value, 4);
                ret = WriteResult.Successful;
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "BiosMailBoxAccess : Exception while writing to Data Register");
            }
            return ret;
        }

        public uint GetActiveDynamicMemoryPolicy()
        {
            return (uint)activeMemoryPolicy;
        }

        /// <summary>
        /// Returns point 3 for CFL, CML and WHL with model S or W, and point 1 for every other
        /// family or model.
        /// </summary>
        public uint GetXMP1FrequencyPoint()
        {
            var family = msrAccess.GetProcessorFamily();
            var ret = FrequencyPoint.POLICY_ATOMIC_POINT_ONE;
            if (family == ProcessorFamily.CFL ||
                (family == ProcessorFamily.WHL && (msrAccess.GetProcessorModel() == ProcessorModel.S || msrAccess.GetProcessorModel() == ProcessorModel.W)) ||
                family == ProcessorFamily.CML)
            {
                ret = FrequencyPoint.POLICY_ATOMIC_POINT_THREE;
            }

            return (uint)ret;
        }

        /// <summary>
        /// Values of 5 and above are ignored without error and leave the previous cached value in
        /// place.
        /// </summary>
        public void SaveActiveDynamicMemoryPolicy(uint policyId)
        {
            if (policyId < (uint)FrequencyPoint.POLICY_ATOMIC_POINT_MAX)
            {
                activeMemoryPolicy = (FrequencyPoint)policyId;
            }
            return;
        }

        /// <summary>
        /// One 4-byte read of the interface register. The result is true when bit 31 is 0.
        /// </summary>
        private bool IsRegisterReady()
        {
            UInt32 value = mmioService.ReadMchBarOffset(MchBarOffset.MAILBOX_INTERFACE, 4);
            value &= readyBusyBitMask;
            return value == 0;
        }

        /// <summary>
        /// Reads once, then re-reads up to readyBusyMaxPollCount times while the bit stays set,
        /// with no wait between reads. Returns false if the register is still busy after the last
        /// read or if a read throws.
        /// </summary>
        private bool PollReadyBusyBit()
        {
            bool ret = false;
            try
            {
                bool isRegisterReady = IsRegisterReady();
                for (int i = 0; !isRegisterReady && i < readyBusyMaxPollCount; i++, isRegisterReady = IsRegisterReady())
                {
                }

                if (isRegisterReady)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Exception thrown in working thread while trying to poll the BIOS_MAILBOX ReadyBust bit : {0}.", ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Returns false without touching hardware when the point equals the cached one, or when no
        /// FREQUENCY_POINT descriptor exists.
        /// </summary>
        public bool SetActiveFrequencyPoint(uint frequencyPoint)
        {
            bool result = false;
            if (frequencyPoint != GetActiveDynamicMemoryPolicy())
            { 
                var biosMailbox = biosMailboxFields.Fields.SingleOrDefault(p => p.Id == BiosMailboxId.FREQUENCY_POINT);
                if (biosMailbox != null)
                {
                    uint regValue = frequencyPoint;
                    // CFL and ADL_N take the point in both nibbles. BiosMailboxTuning decodes it
                    // from the upper one on those families.
                    if (msrAccess.GetProcessorFamily() == ProcessorFamily.CFL || msrAccess.GetProcessorFamily() == ProcessorFamily.ADL_N)
                    {
                        regValue = (frequencyPoint << frequencyPointOffset) | frequencyPoint;
                    }
                    // The && skips the command when the data write fails. The cache is updated
                    // only when both steps succeed.
                    if (WriteResult.Successful == WriteToDataRegister(regValue) &&
                        WriteResult.Successful == WriteCommandToInterfaceRegister(biosMailbox, false))
                    {
                        SaveActiveDynamicMemoryPolicy(frequencyPoint);
                        result = true;
                    }
                    else
                    {
                        Log.LogError("BiosMailBoxAccess : Error while setting active SAGV point");
                    }
                }
            }
            return result;
        }
    }
}
