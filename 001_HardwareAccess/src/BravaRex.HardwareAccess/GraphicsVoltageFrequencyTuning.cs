/*
 * Configures a graphics-domain instance of the shared voltage/frequency tuning logic by passing
 * the static GRAPHICS_INFO table of control ids, mailbox ids and limits to the base class. Support
 * is decided once, in the constructor: it needs integrated graphics plus nonzero reads from three
 * capability mailboxes. Ratio reads fall back through two mailbox reads to a fixed ratio chosen by
 * processor model. Alternative ratio writes, extra controls and cache overrides are all inert.
 */
using System.Collections.Generic;
using BravaRex.Common;
using PlatformDetection;

namespace BravaRex.HardwareAccess
{
    internal class GraphicsVoltageFrequencyTuning : DomainVoltageFrequencyTuning
    {
        private bool _supported = false;

        public GraphicsVoltageFrequencyTuning(IOcMailboxAccess ocmb, IPlatformDetect platformDetect, IPlatformInformation platformInfo) : base(GRAPHICS_INFO, ocmb, platformInfo)
        {
            // All three capability mailboxes are read at construction. The non-short-circuit &
            // below means every read happens even when integrated graphics is absent.
            bool fmaxBypassInterfaceSupported = ocmb.ReadMailboxValue(0x18, true) > 0;
            bool graphicsVoltageSupported = ocmb.ReadMailboxValue(0x19, true) > 0;
            bool graphicsFrequencySupported = ocmb.ReadMailboxValue(0x17, true) > 0;
            _supported = platformDetect.IsiGfxPresent & fmaxBypassInterfaceSupported & graphicsVoltageSupported & graphicsFrequencySupported;
        }

        protected override decimal AlternativeRatioReadMethod()
        {
            // Fallback chain: the domain's ratio mailbox, then mailbox 212, then a constant of 19
            // on RPLP and 20 elsewhere. A zero read at each step moves on to the next one.
            var resultRatio =  _ocmb.ReadFormattedMailboxValue(GRAPHICS_INFO.RatioMailboxId, true);
            if(resultRatio == 0)
            {
                resultRatio = _ocmb.ReadFormattedMailboxValue(212, true);
                if (resultRatio == 0)
                {
                    if (_platformInfo.ProcessorModel == ProcessorModel.RPLP)
                    {
                        resultRatio = 19;
                    }
                    else
                    {
                        resultRatio = 20;
                    }
                }
            }
            return resultRatio;
        }

        /// <summary>
        /// Reports Success without writing anything.
        /// </summary>
        protected override TuningErrorCode AlternativeRatioWriteMethod(decimal writeValue)
        {
            return TuningErrorCode.Success;
        }

        protected override Dictionary<uint, TuningControlData> CreateAdditionalControls()
        {
            return new Dictionary<uint, TuningControlData>();
        }

        protected override void GetActiveValuesMapForAdditionalControls(Dictionary<uint, decimal> values)
        {

        }

        protected override bool WriteCacheOverride(uint controlId, decimal value)
        {
            return false;
        }

        protected override bool IsSupported()
        {
            return _supported;
        }

        /// <summary>
        /// Being static, this is initialized before the constructor passes it to the base. The
        /// MinRatio and MaxRatio delegates fix the ratio range at 1 to 42.5.
        /// </summary>
        private static VFDomainInfo GRAPHICS_INFO = new VFDomainInfo()
        {
            RatioControlId = 59,
            RatioMailboxId = 4,
            MinRatio = () => 1,
            MaxRatio = () => 42.5M,
            OverrideControlId = 81,
            OverrideMailboxId = 5,
            OverrideMaximumMailboxId = 32006,
            OverrideFloorMailboxId = 189,
            MaximumVoltageOverride = 2.0M,
            MinimumVoltageOverride = 0.5M,
            OffsetControlId = 83,
            OffsetMailboxId = 7,
            OffsetFloorMailboxId = 190,
            MaximumVoltageOffset = 999,
            MinimumVoltageOffset = -1000,

            ModeControlId = 82,
            ModeMailboxId = 6
        };
    }
}
