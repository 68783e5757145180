using System;
using AlgoPhy;
using DataIO.Viper.Host;
using Xunit;

namespace Stm32Fx.Tests
{
    /// <summary>
    /// A driver loaded by the host's part, with a stand-in chip in the socket.
    /// </summary>
    internal static class Socket
    {
        public static readonly byte[] UniqueId = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC };

        public static DriverHost Load(Type driver, string chip, VhdlMB3_V03Api api = null)
        {
            DriverHost host = new DriverHost(driver, api ?? new VhdlMB3_V03Api(chip, UniqueId));
            Assert.True(host.Load());
            return host;
        }

        public static int OptionBytes(DriverHost host)
        {
            return host.Driver.MemoryRegions.IndexOf(((AlgoStm32Fx)host.Driver).OptionBytes);
        }
    }
}
