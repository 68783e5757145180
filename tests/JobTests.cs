/*
 * Runs the jobs that touch no option bytes against both drivers, each loaded into a socket that
 * holds a named chip or none. Every test loads a host, then either inspects the driver's
 * description or runs a flow over a set of region indexes and checks the host's result, message,
 * read-back data or device info. Each run of the host reports success as a boolean, with the
 * reason in Message on failure.
 */
using System;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;
using Xunit;

namespace Stm32Fx.Tests
{
    /// <summary>
    /// The jobs that touch no option bytes, on both drivers.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void DescribeNamesDeviceRegionsAndSettings()
        {
            // Each driver is loaded with a chip it accepts, so the description is that of a loaded
            // driver.
            DriverHost f405 = Socket.Load(typeof(AlgoStm32F405), "STM32F417");
            DriverHost f427 = Socket.Load(typeof(AlgoStm32Fx), "STM32F427");

            Assert.Equal("STM32F417ZGT", f405.Driver.DeviceMenuName);
            Assert.Equal("STM32F427ZGT", f427.Driver.DeviceMenuName);
            Assert.NotEqual(f405.Driver.DriverId, f427.Driver.DriverId);
            Assert.Contains("Bits 11:0 nWRP", f405.Driver.FootNotes);
            // Only the F405 driver lists an OTP Lock region, so Option Bytes moves from index 2 to
            // index 3 between the two drivers.
            Assert.Equal(new[] { "Flash", "OTP", "OTP Lock", "Option Bytes" }, f405.Driver.MemoryRegions.Select(r => r.Name));
            Assert.Equal(new[] { "Flash", "OTP", "Option Bytes" }, f427.Driver.MemoryRegions.Select(r => r.Name));
        }

        [Theory]
        [InlineData("empty", true)]
        [InlineData("STM32F417", false)]
        public void EmptySocketTestFindsNoChipAnswering(string chip, bool empty)
        {
            DriverHost host = Socket.Load(typeof(AlgoStm32F405), chip);

            // Continuity fails whether or not a chip sits in the socket, while the empty-socket
            // test is true only for the "empty" case.
            Assert.False(host.Driver.DoContinuityTest());
            Assert.Equal(empty, host.Driver.DoEmptySocketTest());
        }

        [Theory]
        [InlineData(typeof(AlgoStm32F405), "STM32F417", new[] { 2, 1, 0 })]
        [InlineData(typeof(AlgoStm32Fx), "STM32F427", new[] { 1, 0 })]
        public void ProgramThenReadGivesTheImagesBack(Type driver, string chip, int[] regions)
        {
            DriverHost host = Socket.Load(driver, chip);
            // A fixed seed makes the images, and any failure, repeat from run to run.
            Random random = new Random(1);
            foreach (int region in regions)
            {
                // Region 0 is Flash and gets 5000 bytes; the OTP regions get 16 each.
                host.Images[region] = new byte[region == 0 ? 5000 : 16];
                random.NextBytes(host.Images[region]);
            }

            // The automatic flow programs the images, and the manual flow then reads the same
            // regions back into ReadData.
            Assert.True(host.Run(ExecutionFlowType.AutomaticExecution, regions), host.Message);
            Assert.True(host.Run(ExecutionFlowType.ManualExecution, regions), host.Message);

            foreach (int region in regions)
            {
                byte[] image = host.Images[region];
                // Read-back may be longer than the image, so only the leading bytes are compared;
                // the rest must still read 0xFF.
                Assert.Equal(image, host.ReadData[region].Take(image.Length));
                Assert.True(host.ReadData[region].Skip(image.Length).All(b => b == 0xFF));
            }
        }

        [Theory]
        [InlineData(typeof(AlgoStm32F405), "GeneralAlgoCriticalError")]
        [InlineData(typeof(AlgoStm32Fx), "IllegalParameters")]
        public void ReadWithNoRegionEnabledIsAnError(Type driver, string code)
        {
            DriverHost host = Socket.Load(driver, "STM32F417");

            // Run is given no region indexes, and the two drivers report the same text under
            // different codes.
            Assert.False(host.Run(ExecutionFlowType.ManualExecution));
            Assert.Equal(code + ": ConstructOperationQueue has been called without a region enabled.", host.Message);
        }

        [Theory]
        [InlineData(typeof(AlgoStm32F405), "STM32F417", "{\"Key\":1,\"First\":{\"Value\":\" 11 22 33 44 55 66 77 88 99 AA BB CC\"},\"Second\":{}}")]
        [InlineData(typeof(AlgoStm32Fx), "STM32F427", "{\"Key\":1,\"First\":{},\"Second\":{}}")]
        public void DeviceInfoHoldsTheUniqueIdThatTheIdCheckRead(Type driver, string chip, string deviceInfo)
        {
            DriverHost host = Socket.Load(driver, chip);

            // Region 1 is OTP on both drivers; reading it runs the ID check that fills DeviceInfo.
            Assert.True(host.Run(ExecutionFlowType.ManualExecution, 1), host.Message);
            // Only the F405 driver puts the unique ID into First.Value, formatted as in the
            // unique-ID test, while the other driver leaves First empty.
            Assert.Equal(deviceInfo, host.DeviceInfo);
        }

        [Theory]
        [InlineData(typeof(AlgoStm32F405), "STM32F427", "expected: 0x00000413, from Chip: 0x00000419")]
        [InlineData(typeof(AlgoStm32Fx), "STM32F417", "expected: 0x00000419, from Chip: 0x00000413")]
        public void WrongChipFailsTheIdCheck(Type driver, string chip, string error)
        {
            DriverHost host = Socket.Load(driver, chip);

            // Each driver is given the other driver's chip, so the ID compare fails, and the
            // message shows both the expected and the read register values.
            Assert.False(host.Run(ExecutionFlowType.AutomaticExecution, 0));
            Assert.Equal("InvalidOperation: Failed to compare MCU ID Register: ..CompareMem() Verify Error, " + error, host.Message);
        }
    }
}
