/*
 * Checks processor identification from signatures and brand strings. It also checks the tables
 * that place a field in an MSR or a mailbox word, working through the mailbox, MSR and data-format
 * interfaces on the simulated machine. The field tests write raw words into the machine and read
 * them back through the service, and the service's writes are checked in the same way.
 */
namespace BravaRex.Tests
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.Common.DataFormats;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.Platform;
    using Xunit;

    /// <summary>
    /// Processor identification and the tables that place a field in an MSR or a mailbox word.
    /// </summary>
    public class ResolverTests
    {
        private const uint GraphicsVoltageTarget = 5;
        private const uint GraphicsVoltageOffset = 7;
        /// <summary>
        /// This is the V/F override word (command 0x10) of graphics, with param 1.
        /// </summary>
        private static readonly (byte, byte, byte) GraphicsVfWord = (0x10, 1, 0);

        [Fact]
        public void ArrowLakeSignaturesAreNovaAndOthersUnknown()
        {
            // Two signatures map to Nova, and any other signature is Unknown.
            Assert.Equal(ProcessorFamily.Nova, ProcessorFamilyResolver.DetermineFamily(0xC0662));
            Assert.Equal(ProcessorFamily.Nova, ProcessorFamilyResolver.DetermineFamily(0xA06C1));
            Assert.Equal(ProcessorFamily.Unknown, ProcessorFamilyResolver.DetermineFamily(0x906EA));
        }

        [Fact]
        public void HxBrandIsTheMobileDesktopModel()
        {
            Service.StartWith(new Dictionary<string, object> { { "Platform.SOC.Info.BrandString", "Intel(R) Core(TM) Ultra 9 275HX" } });

            Assert.Equal(ProcessorModel.BoDesktop, Service.Resolve<IPlatformInformation>().ProcessorModel);
        }

        [Fact]
        public void MailboxFieldIsItsBitsOfTheWord()
        {
            SimulatedPlatform platform = Service.Start();
            // The offset is the top 11 bits: 0xFFA00028 >> 21 is 0x7FD. Neither bit 20 nor the low
            // bits get in.
            platform.MailboxWords[GraphicsVfWord][0] = 0xFFA00028u | (1u << 20);

            Assert.Equal(0x7FDu, Service.Resolve<IOcMailboxAccess>().ReadMailboxValue(GraphicsVoltageOffset));
        }

        [Fact]
        public void MailboxWriteChangesOnlyTheFieldAndKeepsTheSign()
        {
            SimulatedPlatform platform = Service.Start();
            IOcMailboxAccess mailbox = Service.Resolve<IOcMailboxAccess>();

            mailbox.WriteFormattedMailboxValue(GraphicsVoltageOffset, -48.828125m);

            // −48.828125 is −50 steps of 0.9765625 mV, which is 0x7CE in 11 bits. The 0x28 already
            // in the low bits survives the write.
            Assert.Equal((0x7CEu << 21) | 0x28u, platform.MailboxWords[GraphicsVfWord][0]);
            Assert.Equal(-48.828125m, mailbox.ReadFormattedMailboxValue(GraphicsVoltageOffset));
        }

        [Fact]
        public void DataFormatsRoundToAStepAndClampToTheField()
        {
            Service.Start();
            IOcMailboxAccess mailbox = Service.Resolve<IOcMailboxAccess>();
            DataFormat offset = mailbox.GetFieldInfo(GraphicsVoltageOffset).DataFormat;
            DataFormat target = mailbox.GetFieldInfo(GraphicsVoltageTarget).DataFormat;

            // −48.5 rounds to the nearest step, −50 (0x7CE). −5000 clamps to 0x400, the most
            // negative 11-bit value, which reads back as −1024 steps, or −1000. 5000 clamps to
            // 0x3FF.
            Assert.Equal(0x7CEu, offset.ValueToBytes(-48.5m));
            Assert.Equal(0x400u, offset.ValueToBytes(-5000m));
            Assert.Equal(-1000m, offset.BytesToValue(0x400));
            Assert.Equal(0x3FFu, offset.ValueToBytes(5000m));
            // The target is volts times 1024, so 1.25 becomes 1280, and 5 (5120) clamps to the
            // 12-bit maximum 0xFFF.
            Assert.Equal(1280u, target.ValueToBytes(1.25m));
            Assert.Equal(0xFFFu, target.ValueToBytes(5m));
        }

        [Fact]
        public void MsrFieldIsReadAndWrittenInItsBits()
        {
            SimulatedPlatform platform = Service.Start();
            IMsrAccess msr = Service.Resolve<IMsrAccess>();
            ulong before = platform.ReadMsr(0x610);

            Assert.Equal(2000ul, msr.ReadMsr(MsrFieldId.PkgRunningAvgPowerLimitMsrFieldId));
            msr.WriteMsr(MsrFieldId.PkgRunningAvgPowerLimitMsrFieldId, 800);

            // The write changes only the 15 bits starting at bit 32, and leaves the rest of MSR
            // 0x610 as it was before.
            Assert.Equal((before & ~(0x7FFFul << 32)) | (800ul << 32), platform.ReadMsr(0x610));
        }

        [Fact]
        public void MsrFieldThatIsNotRunTimeIsNotWritten()
        {
            SimulatedPlatform platform = Service.Start();

            // A field that cannot be written at run time gives uint.MaxValue, and MSR 0x638 stays
            // 0.
            Assert.Equal(uint.MaxValue, Service.Resolve<IMsrAccess>().WriteMsr(MsrFieldId.CoreIaTdpLock, 1));
            Assert.Equal(0ul, platform.ReadMsr(0x638));
        }
    }
}
