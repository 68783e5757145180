/*
 * Checks option-byte jobs on both drivers: programming read protection and reading it back, and
 * erasing a chip after its protection bytes were set. Each test finds the Option Bytes region
 * index through the socket helper, enables option-byte programming on the driver, sets feature
 * values on its OptionBytes and then runs automatic and manual flows over that region. The order
 * of runs matters, since each run acts on the chip state that the run before it left behind.
 */
using System;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;
using Xunit;

namespace Stm32Fx.Tests
{
    /// <summary>
    /// Option-byte jobs and the erase of a protected chip, on both drivers.
    /// </summary>
    public class OptionByteTests
    {
        [Theory]
        [InlineData(typeof(AlgoStm32F405), "STM32F417")]
        [InlineData(typeof(AlgoStm32Fx), "STM32F427")]
        public void ReadProtectionLevel1IsReadBackAndLevel2LocksOutTheDebugger(Type driver, string chip)
        {
            DriverHost host = Socket.Load(driver, chip);
            // The cast works for both driver types, so AlgoStm32F405 must be usable as an
            // AlgoStm32Fx.
            AlgoStm32Fx algo = (AlgoStm32Fx)host.Driver;
            int options = Socket.OptionBytes(host);
            algo.OptionByteProgFlag = OptionBytesProgramFlag.Enabled;
            algo.OptionBytes.RdpUserOptionByte.Value = 0xBBEC;

            Assert.True(host.Run(ExecutionFlowType.AutomaticExecution, options), host.Message);
            // Clearing the value before the read proves that the 0xBBEC checked afterwards came
            // from the chip.
            algo.OptionBytes.RdpUserOptionByte.Value = 0;
            Assert.True(host.Run(ExecutionFlowType.ManualExecution, options), host.Message);
            Assert.Equal(0xBBEC, (int)algo.OptionBytes.RdpUserOptionByte.Value);

            algo.OptionBytes.RdpUserOptionByte.Value = 0xCCEC;
            Assert.True(host.Run(ExecutionFlowType.AutomaticExecution, options), host.Message);
            // After 0xCCEC is programmed, the manual read can no longer get the chip into debug
            // mode, so it fails.
            Assert.False(host.Run(ExecutionFlowType.ManualExecution, options));
            Assert.Equal("InvalidOperation: Failed to enter debug mode...", host.Message);
        }

        [Theory]
        [InlineData(typeof(AlgoStm32F405), "STM32F417", "RdpUserOptionByte", 0xBBEC)]
        [InlineData(typeof(AlgoStm32F405), "STM32F417", "NWrPiOptionByte", 0x0FFE)]
        [InlineData(typeof(AlgoStm32Fx), "STM32F427", "NWrPiOptionByte", 0x0FFE)]
        public void EraseOfAProtectedChipResetsTheOptionBytesAndErasesTheFlash(Type driver, string chip, string feature, int value)
        {
            DriverHost host = Socket.Load(driver, chip);
            AlgoStm32Fx algo = (AlgoStm32Fx)host.Driver;
            int options = Socket.OptionBytes(host);
            host.Images[0] = new byte[] { 0x12, 0x34, 0x56, 0x78 };
            algo.OptionByteProgFlag = OptionBytesProgramFlag.Enabled;
            // Features looks up the option-byte feature by its property name, so one test body can
            // set either RdpUserOptionByte or NWrPiOptionByte.
            DriverHost.Features(algo.OptionBytes)[feature].Value = value;
            // Flash (region 0) and the option bytes are programmed together, so the chip holds
            // data under the protection being tested.
            Assert.True(host.Run(ExecutionFlowType.AutomaticExecution, 0, options), host.Message);

            algo.OptionByteProgFlag = OptionBytesProgramFlag.Disabled;
            // With option-byte programming disabled, this automatic run over the option region
            // alone is the step expected to erase the protected chip.
            Assert.True(host.Run(ExecutionFlowType.AutomaticExecution, options), host.Message);
            Assert.True(host.Run(ExecutionFlowType.ManualExecution, 0, options), host.Message);

            // Both the flash contents and the two option values come back in their unprotected
            // state: flash all 0xFF, 0xAAEC and 0x0FFF.
            Assert.True(host.ReadData[0].All(b => b == 0xFF));
            Assert.Equal(0xAAEC, (int)algo.OptionBytes.RdpUserOptionByte.Value);
            Assert.Equal(0x0FFF, (int)algo.OptionBytes.NWrPiOptionByte.Value);
        }
    }
}
