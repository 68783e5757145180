// Plays the programming host: loads a driver, puts a stand-in chip in the socket and runs jobs on it.
// Usage: Example <AlgoStm32F405|AlgoStm32Fx> <STM32F417|STM32F427|empty> [argument ...]
// Each argument, in order, is a setting (JobBceProcessEnum=EraseOnlyAllRegions, OptionByteProgFlag=Enabled),
// a region to enable with its image file (Flash=flash.bin, "Option Bytes="), an option-byte feature
// (RdpUserOptionByte=0xBBEC) or a job: describe, empty, program, read, info.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;
using Stm32Fx;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Twelve random bytes serve as the chip's unique ID. The API's constructor copies them
            // into the chip's system memory, and the line below prints them so a read-back can be
            // compared by eye.
            byte[] uniqueId = RandomNumberGenerator.GetBytes(12);
            // Passing true makes an unknown driver name throw instead of giving null. The name is
            // looked up as "Stm32Fx." plus the argument in the assembly that holds AlgoStm32Fx.
            Type driverType = typeof(AlgoStm32Fx).Assembly.GetType("Stm32Fx." + args[0], true);
            // The chip name indexes the API's DevIds dictionary, so a name other than STM32F417,
            // STM32F427 or empty throws KeyNotFoundException.
            DriverHost host = new DriverHost(driverType, new VhdlMB3_V03Api(args[1], uniqueId));
            BaseAlgo driver = host.Driver;
            Console.WriteLine("Socket: {0}, unique ID{1}", args[1], string.Concat(uniqueId.Select(b => $" {b:X2}")));
            // Load sets DutId and FpgaApi before Init, then returns the driver's Validate result,
            // so false means Validate reported errors.
            if (!host.Load())
            {
                Console.WriteLine("The driver is not valid.");
                return 1;
            }
            List<int> enabledRegions = new List<int>();
            bool passed = true;
            // Splitting at most once keeps any later '=' in the value, so "Flash=a=b.bin" gives
            // Flash and "a=b.bin". An argument without '=' gives one element and is taken as a
            // job.
            foreach (string[] pair in args.Skip(2).Select(argument => argument.Split('=', 2)))
            {
                // Both lookups run for every argument: setting is null when no property has that
                // name, and region is -1 when no region does. The checks then go job, setting,
                // region, feature, in that order.
                PropertyInfo setting = driver.GetType().GetProperty(pair[0]);
                int region = driver.MemoryRegions.FindIndex(r => r.Name == pair[0]);
                if (pair.Length == 1)
                {
                    bool pass = RunJob(host, pair[0], enabledRegions.ToArray());
                    Console.WriteLine("{0}: {1}", pair[0], pass ? "pass" : "FAILED");
                    passed &= pass;
                }
                else if (setting?.GetCustomAttribute<ProcessAttributesAttribute>() is ProcessAttributesAttribute process)
                {
                    // Enum.Parse accepts a member name or a number, so "EraseOnlyAllRegions" and
                    // "1" both work. An unknown name throws.
                    setting.SetValue(driver, Enum.Parse(process.EnumType, pair[1]));
                }
                else if (region >= 0)
                {
                    // Naming a region twice adds its index twice to the list later jobs get. An
                    // empty value enables the region without touching Images, so an image loaded
                    // earlier for it stays.
                    enabledRegions.Add(region);
                    if (pair[1] != "")
                    {
                        host.Images[region] = File.ReadAllBytes(pair[1]);
                    }
                }
                else
                {
                    // All regions' features are searched together. Single throws when the key is
                    // unknown or appears in two regions. A hex value may carry a 0x prefix:
                    // "0xBBEC" becomes 48108.
                    driver.MemoryRegions.SelectMany(DriverHost.Features).Single(f => f.Key == pair[0]).Value.Value = Convert.ToInt32(pair[1], 16);
                }
            }
            return passed ? 0 : 1;
        }

        private static bool RunJob(DriverHost host, string job, int[] enabledRegions)
        {
            BaseAlgo driver = host.Driver;
            Console.WriteLine("{0}:", job);
            switch (job)
            {
                case "describe":
                    Console.WriteLine("{0} - {1}, {2}, DriverId 0x{3:X}\n{4}", driver.Name, driver.DeviceMenuName, driver.DevicePackage, driver.DriverId, driver.FootNotes);
                    foreach (PropertyInfo property in driver.GetType().GetProperties())
                    {
                        if (property.GetCustomAttribute<ProcessAttributesAttribute>() is ProcessAttributesAttribute process)
                        {
                            Console.WriteLine("{0} {1}={2} ({3})", process.Name, property.Name, property.GetValue(driver), string.Join(", ", Enum.GetNames(process.EnumType)));
                        }
                    }
                    PrintRegions(driver);
                    return true;
                case "empty":
                    // The continuity result is only printed; only the empty-socket result decides
                    // the pass.
                    Console.WriteLine("continuity test: {0}", driver.DoContinuityTest() ? "run" : "bypassed");
                    bool empty = driver.DoEmptySocketTest();
                    Console.WriteLine("empty socket test: {0}", empty ? "socket empty" : "a chip answered");
                    return empty;
                case "program":
                    return host.Run(ExecutionFlowType.AutomaticExecution, enabledRegions);
                case "read":
                    // ReadData is indexed directly for each enabled region, so a run that left no
                    // data for one of them throws KeyNotFoundException.
                    if (!host.Run(ExecutionFlowType.ManualExecution, enabledRegions))
                    {
                        return false;
                    }
                    foreach (int region in enabledRegions)
                    {
                        File.WriteAllBytes(driver.MemoryRegions[region].Name + ".read.bin", host.ReadData[region]);
                    }
                    // Printing the regions again shows the feature values after the read.
                    PrintRegions(driver);
                    return true;
                case "info":
                    // DeviceInfo is filled by the last Run, so before any program or read job it
                    // is null and an empty line prints.
                    Console.WriteLine(host.DeviceInfo);
                    return true;
                default:
                    Console.WriteLine("unknown job");
                    return false;
            }
        }

        private static void PrintRegions(BaseAlgo driver)
        {
            foreach (var region in driver.MemoryRegions)
            {
                string features = string.Concat(DriverHost.Features(region).Select(f => $" {f.Key}=0x{f.Value.Value:X4}"));
                // The printed index is the one the Flash=... arguments and Images use.
                Console.WriteLine("region {0}: {1}{2}", driver.MemoryRegions.IndexOf(region), region.Name, features);
            }
        }
    }
}
