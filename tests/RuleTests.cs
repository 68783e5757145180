/*
 * Checks the rules the jobs are built from: which steps each driver queues for a given set of
 * settings, how a verify mismatch is reported, when the ID check passes, how an option-byte
 * feature stores a value with its inverse, and how the unique ID is printed. Queue tests call
 * ConstructOperationQueue directly on a driver loaded with an empty socket, so no chip is touched.
 * The other tests run the host or call the data types directly.
 */
using System;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using DataIO.Viper.Host;
using Xunit;

namespace Stm32Fx.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the operation queues, verify, the ID check, the option-byte
    /// feature and the unique ID's format.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Automatic execution is the flow that programs, so it is named Program for the InlineData
        /// rows.
        /// </summary>
        private const ExecutionFlowType Program = ExecutionFlowType.AutomaticExecution;
        private const OptionBytesProgramFlag On = OptionBytesProgramFlag.Enabled;
        private const OptionBytesProgramFlag Off = OptionBytesProgramFlag.Disabled;

        /// <summary>
        /// The F405 driver writes region by region with an EraseAll before each WriteAll. The Fx
        /// driver pairs ProgramRegions with VerifyRegions. With option-byte programming off, the
        /// option region (3 or 2) is dropped from the queue. Region lists given in descending order
        /// come out ascending, except in Read, which keeps the order given.
        /// </summary>
        [Theory]
        [InlineData(typeof(AlgoStm32F405), Program, JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions, 0, On, new[] { 3, 2, 1, 0 },
            "RunOperation(ID Check) Erase(Chip Erase) BlankCheckAll[0] EraseAll[0] WriteAll[0] EraseAll[1] WriteAll[1] EraseAll[2] WriteAll[2] EraseAll[3] WriteAll[3]")]
        [InlineData(typeof(AlgoStm32F405), Program, JobBceProcessEraseBlankCheck.DoNotPerformBce, 1, Off, new[] { 3, 0 }, "RunOperation(ID Check) WriteAll[0]")]
        [InlineData(typeof(AlgoStm32F405), Program, JobBceProcessEraseBlankCheck.EraseOnlyAllRegions, 0, Off, new int[0], "RunOperation(ID Check) Erase(Chip Erase)")]
        [InlineData(typeof(AlgoStm32F405), Program, JobBceProcessEraseBlankCheck.BlankCheckEnabledRegions, 0, Off, new int[0], "RunOperation(ID Check) BlankCheckAll[0]")]
        [InlineData(typeof(AlgoStm32F405), ExecutionFlowType.ManualExecution, JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions, 0, On, new[] { 3, 0 },
            "RunOperation(ID Check) Read[3,0]")]
        [InlineData(typeof(AlgoStm32Fx), Program, JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions, 0, On, new[] { 2, 1, 0 },
            "RunOperation(ID Check) Erase(Chip Erase) BlankCheckAll[0] ProgramRegions[0] VerifyRegions[0] ProgramRegions[1] VerifyRegions[1] ProgramRegions[2] VerifyRegions[2]")]
        [InlineData(typeof(AlgoStm32Fx), Program, JobBceProcessEraseBlankCheck.DoNotPerformBce, 1, Off, new[] { 2, 1, 0 },
            "RunOperation(ID Check) RunOperation(Power Up) VerifyRegions[0] VerifyRegions[1]")]
        [InlineData(typeof(AlgoStm32Fx), Program, JobBceProcessEraseBlankCheck.EraseOnlyAllRegions, 0, Off, new int[0], "RunOperation(ID Check) Erase(Chip Erase)")]
        [InlineData(typeof(AlgoStm32Fx), Program, JobBceProcessEraseBlankCheck.BlankCheckEnabledRegions, 0, Off, new int[0], "RunOperation(ID Check) BlankCheckAll[0]")]
        [InlineData(typeof(AlgoStm32Fx), ExecutionFlowType.ManualExecution, JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions, 0, On, new[] { 2, 0 },
            "RunOperation(ID Check) Read[2,0]")]
        public void OperationQueueFollowsTheSettings(Type driver, ExecutionFlowType flow, JobBceProcessEraseBlankCheck bce, int jobProcess,
            OptionBytesProgramFlag optionBytes, int[] regions, string steps)
        {
            AlgoStm32Fx algo = (AlgoStm32Fx)Socket.Load(driver, "empty").Driver;
            algo.JobBceProcessEnum = bce;
            // Job process 1 is the value that, on AlgoStm32Fx, queues a power-up step and then
            // only verify steps.
            algo.JobProcessEnum = (JobProcessType)jobProcess;
            algo.OptionByteProgFlag = optionBytes;

            var queue = ((IDriverOperationQueue)algo).ConstructOperationQueue(flow, regions);

            // Each step prints as its type, then the operation name in parentheses if it has one,
            // then its regions in brackets if any, for example "RunOperation(ID Check)" or
            // "WriteAll[0]".
            Assert.Equal(steps, string.Join(" ", queue.Select(step => step.OperationType
                + (step.Operation == null ? "" : $"({step.Operation.Name})")
                + (step.EnabledRegions.Length == 0 ? "" : $"[{string.Join(",", step.EnabledRegions)}]"))));
        }

        [Fact]
        public void VerifyMismatchIsReportedWithItsAddress()
        {
            DriverHost host = Socket.Load(typeof(AlgoStm32Fx), "STM32F427");
            // SecondVariant only powers up and verifies, so nothing is programmed and the erased
            // flash reads 0xFFFFFFFF.
            host.Driver.JobProcessEnum = JobProcessType.SecondVariant;
            // The first word is 0xFF bytes and matches the erased chip. The second word, bytes 12
            // 34 56 78, is taken little-endian as 0x78563412 and fails at the flash base
            // 0x08000000 plus 4.
            host.Images[0] = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x12, 0x34, 0x56, 0x78 };

            Assert.False(host.Run(ExecutionFlowType.AutomaticExecution, 0));
            Assert.Equal("VerifyFailed: Operation Fail - Expected:0x78563412, Actual:0xFFFFFFFF, Address:0x08000004, Mask:0xFFFFFFFF", host.Message);
        }

        [Theory]
        [InlineData("empty", 0x413, 1024, "InvalidOperation: Failed to read JTAG ID, from chip: FFFFFFFF")]
        [InlineData("STM32F417", 0x413, 512, "InvalidOperation: Failed to compare Flash Size Register: ..CompareMem() Verify Error, expected: 0x04000000, from Chip: 0x02000000")]
        [InlineData("STM32F417", 0, 0, null)]
        public void IdCheckPassesOnlyTheExpectedIdsOrRegistersThatReadZero(string chip, uint devId, ushort flashSizeKb, string error)
        {
            // The chip model is built with an explicit ID and flash size, so the ID check can be
            // given values that differ from what the driver expects.
            DriverHost host = Socket.Load(typeof(AlgoStm32F405), chip, new VhdlMB3_V03Api(chip, Socket.UniqueId, flashSizeKb) { DevId = devId });

            // A passing check must leave Message null, so the expected error doubles as the
            // pass/fail flag.
            Assert.Equal(error == null, host.Run(ExecutionFlowType.ManualExecution, 1));
            Assert.Equal(error, host.Message);
            // a flash size register that reads zero skips the unique ID
            Assert.DoesNotContain(" 11 22 33 44", host.DeviceInfo);
        }

        [Fact]
        public void OptionByteFeatureHoldsValueAndInverse()
        {
            // The feature sits at 0x1FFFC008 with a length of 4: two value bytes little-endian,
            // then the bitwise inverse of each. 0x12A5 gives A5 12, and then ~A5 = 5A and ~12 =
            // ED.
            ImageSpecialFeatureInv feature = new ImageSpecialFeatureInv((ushort)0, 0x1FFFC008, 4) { Value = 0x12A5 };

            DataBuffer buffer = feature.DataBuffer;
            Assert.Equal(0x1FFFC008, buffer.Offset);
            Assert.Equal(new byte[] { 0xA5, 0x12, 0x5A, 0xED }, buffer.Data);

            // SetValue takes the value from the first two bytes (34 12 gives 0x1234) and keeps all
            // four bytes as given.
            feature.SetValue(new byte[] { 0x34, 0x12, 0xCB, 0xED });
            Assert.Equal(0x1234, (int)feature.Value);
            Assert.Equal(new byte[] { 0x34, 0x12, 0xCB, 0xED }, feature.DataBuffer.Data);
            // A buffer shorter than the four-byte feature is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => feature.SetValue(new byte[] { 0x34, 0x12 }));
        }

        [Fact]
        public void UniqueIdIsFormattedLeastSignificantByteFirst()
        {
            // Each 32-bit word is printed least significant byte first, each byte after a space:
            // 0x44332211 gives " 11 22 33 44", followed by the second and third words in order.
            Assert.Equal(" 11 22 33 44 55 66 77 88 99 AA BB CC", new AlgoStm32FxData().FormatUniqueId(0x44332211, 0x88776655, 0xCCBBAA99));
        }
    }
}
