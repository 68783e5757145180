/*
 * Configures a microcontroller programming driver and turns a requested job into an ordered list
 * of steps. The constructor sets fixed device metadata and builds the user-facing FootNotes text.
 * Init builds one Stm32FxParameters object and passes it to Stm32FxData, power up and down, the ID
 * check, erase, and the Flash, OTP, OTP Lock and option-byte regions along with their operations.
 * ConstructOperationQueue turns a flow type and the enabled region keys into a queue of
 * DriverOperation entries that refer to objects Init created, so Init must run first.
 * CollectDeviceInfo reads the three unique-ID words from the parameters, clears them and returns
 * them as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using JtagDesignStm32Fx;
using Newtonsoft.Json;
using ViperExceptions;

namespace Stm32Fx
{
    /// <summary>
    /// Meets IDriverOperationQueue through ConstructOperationQueue; the remaining members used here
    /// (FootNotes, MemoryRegions, PreRegionOperations, the job enums and flags) come from
    /// AlgoStm32Fx or its bases.
    /// </summary>
    public class AlgoStm32F405 : AlgoStm32Fx, IDriverOperationQueue
    {
        /// <summary>
        /// Assigns only descriptive and fixed values. Hardware-facing objects and memory regions
        /// are built later in Init, except Stm32FxData, which is created here but not initialised
        /// until then.
        /// </summary>
        public AlgoStm32F405()
        {
            DriverFeature = "Flash, OTP and Options Bytes";
            Keywords = "STM32F40x/41x Algo";
            Manufacturer = ManufacturerList.Stm;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            OptionByteDefaultValue = 0x0FFFAAEC;
            OptionByteMask = 0x0FFFFFEF;
            McuId = 0x413;
            Name = "STM32F417xx support";
            DeviceId = 0x79ED;
            MemorySize = "1MByte";
            DeviceMenuName = "STM32F417ZGT";
            PartNamesString = "STM32F417ZGT";
            DevicePackage = "LQFP144";
            AdapterListString = "140109";
            NumUserPages = 1024;
            McuFlashSize = 0x4000000; //in bytes
            // Computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must stay
            // after those four assignments; changing any of them changes the resulting id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            IoVoltageLevels = VoltageLevels.VoltageLevel_1_8_3_3;
            PinResourceFilter = new[] { "EX5", "EX6", "EX9", "EX10", "EX11", "EX12", "EX13", "EX17", "EX18" };
            // Receives a back-reference to this algo, but is only usable after Init calls
            // Stm32FxData.Init with the FPGA API and parameters.
            Stm32FxData = new AlgoStm32FxData(this);
            // FootNotes is assembled by this assignment and then extended with +=, so the order of
            // the statements below is the order of the text the user sees.
            FootNotes =
            "OTP memory is organized in 16 x 32 Byte Blocks = 512Bytes.\n" +
            "\n" +
            "The OTP Lock block contains 16 Bytes. The OTP lock bytes must only " +
            "contain 0xFF or 0x00.\n" +
            "\n" +
            "";

            FootNotes += "Set 'Option Byte Programming' to 'Enable' if programming option bytes:\n";

            FootNotes +=
            "0x1FFF C0000:\n" +
            "    -Bits 15:8 RDP Read protection byte\n" +
            "        0xAA = Level 0(ST production configuration)\n" +
            "        0xXX = (except 0xAA and 0xCC): Level 1\n" +
            "        0xCC = Level 2\n" +
            "\n" +
            "    -Bits 7:0 USER: User option byte\n" +
            "     Bit7: nRST_STDBY\n" +
            "            0: Reset generate when entering Standby mode.\n" +
            "            1: No Reset generated\n" +
            "     Bit6: nRST_STOP\n" +
            "            0: Reset generated when entering Stop mode\n" +
            "            1: No Reset generated\n" +
            "     Bit5: WDG_SW\n" +
            "            0: Hardware watchdog\n" +
            "            1: Software watchdog\n" +
            "     Bit4: Not used\n" +
            "     Bit3:2: BOR_LEV\n" +
            "            00: BOR Level 3 ( VBOR3 ). Reset threshold level from 2.7V - 3.6V\n" +
            "            01: BOR Level 2 ( VBOR2 ). Reset threshold level from 2.4V - 2.7V\n" +
            "            10: BOR Level 1 ( VBOR1 ). Reset threshold level from 2.1V - 2.4V\n" +
            "            11: BOR off (VBOR0). Reset threshold level from 1.8V - 2.1V\n" +
            "     Bit 1:0: Not used\n" +
            "";

            // Appends the 12-sector nWRP table (bits 11:0) when McuFlashSize equals 0x4000000, and
            // the 8-sector table (bits 7:0) for any other size.
            if (McuFlashSize == 0x4000000)
            {
                FootNotes +=
                "\n" +
                "\n" +
                "0x1FFF C008:\n" +
                "    -Bits 11:0 nWRP - Not write protect\n" +
                "     * 0 = Write protection active\n" +
                "     * 1 = Write protection not active\n" +
                "        Bit0 : Sector 0  - 0x0800 0000 - 0x0800 3FFF\n" +
                "        Bit1 : Sector 1  - 0x0800 4000 - 0x0800 7FFF\n" +
                "        Bit2 : Sector 2  - 0x0800 8000 - 0x0800 BFFF\n" +
                "        Bit3 : Sector 3  - 0x0800 C000 - 0x0800 FFFF\n" +
                "        Bit4 : Sector 4  - 0x0801 0000 - 0x0801 FFFF\n" +
                "        Bit5 : Sector 5  - 0x0802 0000 - 0x0803 FFFF\n" +
                "        Bit6 : Sector 6  - 0x0804 0000 - 0x0805 FFFF\n" +
                "        Bit7 : Sector 7  - 0x0806 0000 - 0x0807 FFFF\n" +
                "        Bit8 : Sector 8  - 0x0808 0000 - 0x0809 FFFF\n" +
                "        Bit9 : Sector 9  - 0x080A 0000 - 0x080B FFFF\n" +
                "        Bit10: Sector 10 - 0x080C 0000 - 0x080D FFFF\n" +
                "        Bit11: Sector 11 - 0x080E 0000 - 0x080F FFFF";
            }
            else
            {
                FootNotes +=
                "\n" +
                "\n" +
                "0x1FFF C008:\n" +
                "    -Bits 7:0 nWRP - Not write protect\n" +
                "     * 0 = Write protection active\n" +
                "     * 1 = Write protection not active\n" +
                "        Bit0 : Sector 0  - 0x0800 0000 - 0x0800 3FFF\n" +
                "        Bit1 : Sector 1  - 0x0800 4000 - 0x0800 7FFF\n" +
                "        Bit2 : Sector 2  - 0x0800 8000 - 0x0800 BFFF\n" +
                "        Bit3 : Sector 3  - 0x0800 C000 - 0x0800 FFFF\n" +
                "        Bit4 : Sector 4  - 0x0801 0000 - 0x0801 FFFF\n" +
                "        Bit5 : Sector 5  - 0x0802 0000 - 0x0803 FFFF\n" +
                "        Bit6 : Sector 6  - 0x0804 0000 - 0x0805 FFFF\n" +
                "        Bit7 : Sector 7  - 0x0806 0000 - 0x0807 FFFF";
            }
        }

        public override void Init()
        {
            // Both lists are parsed from strings set in the constructor, so changing
            // AdapterListString or PartNamesString there changes what Init produces here.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast yields null when FpgaApi is not a VhdlMB3_V03Api, and that same
            // reference is handed to every object built below without a check here.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;
            // The same Stm32FxParameters instance is passed to Stm32FxData and to every operation
            // built below; CollectDeviceInfo later reads the unique-ID fields from it.
            Stm32FxParameters = new AlgoStm32FxParameters
            {
                AlgoRef = this,
                IsDebug = false,
                DutId = DutId,
                JobProcess = 0,
                ApSelectInitVal = 0x00000000,
                ApCswInitValue = 0x2300_0002,
                NvicBaseAddress = 0xE000E000, //0xE000E000
                DwtBaseAddress = 0xE0001000, //0xE0001000
                //MCU properties
                FlashStartAddress = 0x08000000,
                OtpStartAddress = 0x1fff7800,
                OtpLockStartAddress = 0x1fff7A00, // The first word shows the status of the first OTP block, the second word shows the status of the second OTP block and so on.
                OptionBytesStartAddress = 0x1fffc000,
                OptionBytesDefaultValue1 = OptionByteDefaultValue,
                OptionBytesMask1 = OptionByteMask,
                JtagId = 0x4BA00477,
                McuIdRegister = 0xE0042000,
                McuId = McuId,
                McuFlashSizeRegister = 0x1fff7a22,
                McuFlashSize = McuFlashSize,
                DataMsbFirst = false,
                AlgoJtagDesignStm32Fx = new AlgoJtagDesignStm32Fx(FpgaApiMb3V03),
                ProgDelay = 20, //ms
                McuUniqueDeviceIDReg0 = 0x1fff7a10, //U_ID, 12 Bytes unique device ID, 0x1fff7A10 - 0x1fff7A1B
                McuUniqueDeviceIDReg1 = 0x1fff7a14,
                McuUniqueDeviceIDReg2 = 0x1fff7a18
            };
            // Must follow the parameter assignment above, because Stm32FxData receives
            // Stm32FxParameters here and the write operations and option-byte region below are
            // given Stm32FxData.
            Stm32FxData.Init(FpgaApiMb3V03, Stm32FxParameters);

            // Add common operations

            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                {"MaxDmaTransferSize", "524288"}
            };

            // Power up and power down are built from the same FPGA API and parameters as the
            // region operations.
            PowerUp = new AlgoStm32FxPowerUp(FpgaApiMb3V03, Stm32FxParameters);
            PowerDown = new AlgoStm32FxPowerDown(FpgaApiMb3V03, Stm32FxParameters);

            // ConstructOperationQueue enqueues PreRegionOperations[0] at the head of both flows,
            // so whatever sits first in this list runs before any erase, blank check, write or
            // read.
            PreRegionOperations.Add(new AlgoStm32FxIdCheck(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData));
            // Used by the single Erase entry that ConstructOperationQueue adds when the
            // blank-check/erase job setting asks for an erase.
            EraseOperation = new AlgoStm32FxErase(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData);

            //FLASH

            Flash = new MemoryRegionV4("Flash", NumUserPages, 1024, 0, 0xff, 1024, false, Stm32FxParameters.FlashStartAddress, parameters);
            // Flash is the only region given a blank-check operation; the queue's BlankCheckAll
            // entry also names only the Flash key.
            MemoryRegions.Add(Flash);
            Flash.BlankCheckOperation.Add(new AlgoStm32FxBlankCheck(FpgaApiMb3V03, Stm32FxParameters, 1024));
            Flash.Operations.Add(new AlgoStm32FxWrite(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData, 1024));
            // The read operation gets the flash start address separately, the same value used as
            // the region's base address above.
            Flash.Operations.Add(new AlgoStm32FxRead(FpgaApiMb3V03, Stm32FxParameters, 1024, Stm32FxParameters.FlashStartAddress));
            Flash.Operations.Add(new AlgoStm32FxVerify(FpgaApiMb3V03, Stm32FxParameters, 1024));

            //OTP

            OtpMemory = new MemoryRegionV4("OTP", 16, 32, 0, 0xff, 32, false, Stm32FxParameters.OtpStartAddress, parameters);
            // The 16 and 32 given to this region match the footnote's layout of 16 blocks of 32
            // bytes, and its write, read and verify operations all use 32. No blank check is
            // attached.
            MemoryRegions.Add(OtpMemory);
            OtpMemory.Operations.Add(new AlgoStm32FxWrite(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData, 32));
            OtpMemory.Operations.Add(new AlgoStm32FxRead(FpgaApiMb3V03, Stm32FxParameters, 32, Stm32FxParameters.OtpStartAddress));
            OtpMemory.Operations.Add(new AlgoStm32FxVerify(FpgaApiMb3V03, Stm32FxParameters, 32));

            //OTP-Lock

            OtpLock = new MemoryRegionV4("OTP Lock", 1, 16, 0, 0xff, 16, false, Stm32FxParameters.OtpLockStartAddress, parameters);
            // One entry of 16 matches the footnote's 16 OTP lock bytes; the region is based at
            // OtpLockStartAddress and its operations use 16.
            MemoryRegions.Add(OtpLock);
            OtpLock.Operations.Add(new AlgoStm32FxWrite(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData, 16));
            OtpLock.Operations.Add(new AlgoStm32FxRead(FpgaApiMb3V03, Stm32FxParameters, 16, Stm32FxParameters.OtpLockStartAddress));
            OtpLock.Operations.Add(new AlgoStm32FxVerify(FpgaApiMb3V03, Stm32FxParameters, 16));

            //OPTION BYTES

            IDictionary<string, string> optionBytesParameters = new Dictionary<string,string>
            {
                {"IsDataAlgoBound", "true"}
            };
            // Built differently from the other regions: a dedicated class that receives
            // base.FpgaApi rather than the cast API, and optionBytesParameters (IsDataAlgoBound)
            // instead of the shared MaxDmaTransferSize dictionary.
            OptionBytes = new AlgoStm32FxOptionBytes4Wrp("Option Bytes", Stm32FxParameters.OptionBytesStartAddress, base.FpgaApi, Stm32FxParameters, Stm32FxData, optionBytesParameters);
            MemoryRegions.Add(OptionBytes);
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Delegates validation of the four pre- and post-region operation lists to the base
            // helper, which reports problems through the errors collection passed by ref.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <returns>Device Information</returns>
        public override string CollectDeviceInfo()
        {
            // The three 32-bit unique-ID words held in the parameters are combined into one string
            // by Stm32FxData.FormatUniqueId before they are cleared below.
            string uniqueId = Stm32FxData.FormatUniqueId(Stm32FxParameters.McuUniqueDeviceID0, Stm32FxParameters.McuUniqueDeviceID1, Stm32FxParameters.McuUniqueDeviceID2);
            Console.WriteLine("Dut{0} - CollectDeviceInfo: {1}", DutId, uniqueId);
            //Reset values, so GATS will not back propagate them.
            Stm32FxParameters.McuUniqueDeviceID0 = 0;
            Stm32FxParameters.McuUniqueDeviceID1 = 0;
            Stm32FxParameters.McuUniqueDeviceID2 = 0;

            var attribute1 = new Attribute<string>(uniqueId);
            var attribute2 = new EmptyAttribute();
            // Wraps the unique ID under key 1 with an empty second attribute; Json.NET serialises
            // the container to the JSON string returned to the caller.
            var container = new DriverMap<int, Attribute<string>, EmptyAttribute>(1, attribute1, attribute2);
            return JsonConvert.SerializeObject(container);
        }

        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Entries run in queue order, so the order of the Enqueue calls below is the execution
            // order.
            var queue = new Queue<DriverOperation>();

            // Convert.ToInt32 yields the enum's underlying number, which the switches below
            // compare with 0 and 1 and the option-byte check compares with
            // OptionBytesProgramFlag.Enabled.
            int jobProcess = Convert.ToInt32(JobProcessEnum);
            int optionBytesProgFlag = Convert.ToInt32(OptionByteProgFlag);
            //If processing flow is AutomaticExecution.
            if (type == ExecutionFlowType.AutomaticExecution)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
                // Example: BlankCheckAfterEraseAllRegions queues Erase and then BlankCheckAll for
                // Flash; EraseOnlyAllRegions queues only Erase; BlankCheckEnabledRegions queues
                // only the blank check; any other value queues neither.
                var jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
                //Add erase operations
                if (jobBceProcess == (int)JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions || jobBceProcess == (int)JobBceProcessEraseBlankCheck.EraseOnlyAllRegions)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));

                //Add blank check operation.
                if (jobBceProcess == (int)JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions || jobBceProcess == (int)JobBceProcessEraseBlankCheck.BlankCheckEnabledRegions)
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckAll, null, (int)MemoryRegionKeys.Flash));

                //Add Programming operations to queue if region is enabled
                if (enabledRegions != null && enabledRegions.Contains((int)MemoryRegionKeys.Flash))
                {
                    // jobProcess 0 queues EraseAll then WriteAll for the region, 1 queues WriteAll
                    // alone, and any other value adds nothing. The three blocks below repeat this
                    // pattern.
                    switch (jobProcess)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EraseAll, null, (int)MemoryRegionKeys.Flash));
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.Flash));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.Flash));
                            break;
                    }
                }
                // Regions are always queued in the order Flash, OTP, OTP Lock, Option Bytes,
                // whatever their order in enabledRegions; Contains makes repeated keys harmless. A
                // null array skips every region, but the pre-region, erase and blank-check entries
                // above are still queued.
                if (enabledRegions != null && enabledRegions.Contains((int)MemoryRegionKeys.Otp))
                {
                    switch (jobProcess)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EraseAll, null, (int)MemoryRegionKeys.Otp));
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.Otp));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.Otp));
                            break;
                    }
                }
                if (enabledRegions != null && enabledRegions.Contains((int)MemoryRegionKeys.OtpLock))
                {
                    switch (jobProcess)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EraseAll, null, (int)MemoryRegionKeys.OtpLock));
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.OtpLock));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.OtpLock));
                            break;
                    }
                }
                // Option bytes also need OptionByteProgFlag set to Enabled. Example: enabled
                // {Flash, OptionBytes}, jobProcess 1 and the flag disabled yields only WriteAll
                // for Flash after the entries above.
                if (enabledRegions != null && enabledRegions.Contains((int)MemoryRegionKeys.OptionBytes) && optionBytesProgFlag == (int)OptionBytesProgramFlag.Enabled)
                {
                    switch (jobProcess)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.EraseAll, null, (int)MemoryRegionKeys.OptionBytes));
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.OptionBytes));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.WriteAll, null, (int)MemoryRegionKeys.OptionBytes));
                            break;
                    }
                }
            }

            //If processing flow is ManualExecution.
            if (type == ExecutionFlowType.ManualExecution)
            {
                //Add PreRegionOperation
                queue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

                //Add operation AlgoBasicRead
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // A single Read entry carries the whole enabledRegions array instead of one
                    // entry per region.
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                    throw new ViperException(ErrorCodes.GeneralAlgoCriticalError,
                        $"ConstructOperationQueue has been called without a region enabled.");
            }

            // A flow type that is neither AutomaticExecution nor ManualExecution returns an empty
            // queue.
            return queue;
        }
    }
}
