/*
 * Describes one STM32F4 part to the programming driver and builds the objects that program it. The
 * constructor sets fixed device data and defaults. Init then builds a parameter object and passes
 * it, with the FPGA API, to the helper data class, the power sequences, the pre-region operations,
 * the erase, and three memory regions: flash, OTP and option bytes. ConstructOperationQueue turns
 * the job settings into the ordered steps the driver runs. Init must run before DoEmptySocketTest
 * or the queue is built, because PowerUp, the operations and Flash are only created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Xml.Schema;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;

using DataIO.Viper.DriverInterface.Driver;
using JtagDesignStm32Fx;

using System.Collections.ObjectModel;
using AlgoBase;
using AlgoPhy.FpgaDesign;
using DataIO.Logger;
using ViperExceptions;
using Newtonsoft.Json;

namespace Stm32Fx
{
    public partial class AlgoStm32Fx : BaseAlgo, IDriverOperationQueue
    {
        public override bool DoContinuityTest()
        {
            // return false to by-pass continuity test (or if TDI is tied to TMS)
            return false;
        }

        /// <summary>
        /// Powers the target and reads the JTAG ID through the helper data class. A read of all
        /// zeros or all ones counts as an empty socket and returns true. Any other ID means a part
        /// answered, so power is taken down and false is returned.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            // If you still have a problem with the standard empty socket test,
            //   because pin TDI and TMS are connected with a pull-up  
            //   this is not device ID related, so it must be done for the
            //   first time

            bool retVal = false;

            // PowerUp is assigned in Init, not in the constructor, so Init must already have run.
            PowerUp.Run();

            // Stm32FxData is created in the constructor, but it only receives its FPGA API and
            // parameters in Stm32FxData.Init, which Init calls.
            uint mcuId = Stm32FxData.ReadJtagId();
            Logger.Info("JTAG ID from device {0:X8}", mcuId);

            if(mcuId == 0x00 | mcuId == 0xFFFFFFFF)
            {
                // empty socket test successful
                return true;
            }
            else
            {
                PowerDown.Run();
                return retVal;
            
            }

        }

        #region Constructor

        /// <summary>
        /// Sets only the static device description and defaults; no hardware or FPGA API is touched
        /// until Init. Init copies values set here, such as McuId and the option-byte default and
        /// mask, into the parameter object, so changing them after Init does not reach it.
        /// </summary>
        public AlgoStm32Fx()
        {
            Name = "STM32F4xx support";

            DriverFeature = "STM32F4xx support - w DMA";
            Keywords = "STM32F4xx Algo";

            AlgoTypeVersion = 0;
            Version = 0;

            AlgoFlavor = 1;
            DeviceId = 0x8106;   // device Id

            MemorySize = "1024kByte";
            Manufacturer = ManufacturerList.Stm;
            DeviceMenuName = "STM32F427ZGT";
            DevicePackage = "LQFP144";
            AdapterListString = "140109";

            // Init uses this as the Flash slice count: 1024 slices of 1024 bytes give 1,048,576
            // bytes, which equals McuFlashSize, 1 * 1024 * 1024.
            NumUserPages = 1024;

            McuId = 0x419;                 // Communication ID from the device
            McuFlashSize = 1 * 1024 * 1024;

            IoVoltageLevels = VoltageLevels.Vcc3V3V;

            // While this stays Disabled, ConstructOperationQueue never queues program or verify
            // for region index 2, even when that region is enabled.
            OptionByteProgFlag = OptionBytesProgramFlag.Disabled;
            OptionByteDefaultValue = 0x0FFFAAEC;
            OptionByteMask = 0x0FFFFFEF;

            PartNamesString = "STM32F427ZGT";

            // the driver Id must be calculated based upon the 4 values enter above
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // init Values
            InitTimeoutMs = 3000L;
            BusyTimeoutMs = 500; // 500ms

            IoVoltageLevels = AlgoPhy.VoltageLevels.Vcc3V3V;

            PinResourceFilter = new string[]
            {
                "EX5", "EX6",
                "EX9", "EX10", "EX11", "EX12", "EX13",
                "EX17", "EX18"

            };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // Class which contains all additional function
            Stm32FxData = new AlgoStm32FxData(this);

            // This default makes ConstructOperationQueue queue both the erase and the region-0
            // blank check.
            JobBceProcessEnum = JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions;

            FootNotes = "Set 'Enable Option Byte Programming' to 'Enable' if programming option bytes";
        }
        #endregion

        #region Properies
        
        // sets parameter for additional functions
        public AlgoStm32FxData Stm32FxData { get; set; }

        // sets parameter for additional functions
        public AlgoJtagDesignStm32Fx AlgoJtagDesignStm32Fx { get; set; }

        // sets parameter for additional functions
        public AlgoStm32FxParameters Stm32FxParameters { get; set; }

        [MemoryRegion("STM32Fxxx")]
        public MemoryRegionV4 Flash { get; set; }

        [MemoryRegion("STM32Fxxx")]
        public MemoryRegionV4 OtpMemory { get; set; }

        [MemoryRegion("STM32Fxxx")]
        public MemoryRegionV4 OtpLock { get; set; }

        [MemoryRegion("STM32Fxxx")]
        public AlgoStm32FxOptionBytes4Wrp OptionBytes { get; set; }

        /// <summary>
        /// Shown read-only as hex in the configuration; Init copies the value into
        /// Stm32FxParameters.McuId.
        /// </summary>
        [Configurable("MCU ID", ConfigurationAccess.ReadOnly, "from Register 0x40015800 - Mask: 0x00000FFF",presentation: ConfigurationPresentation.Hex)]
        public uint McuId { get; set; }

        [Configurable("Flash Size", ConfigurationAccess.ReadOnly, "from Register 0x1FFFxxxx - Mask: 0x0000FFFF", presentation: ConfigurationPresentation.Hex)]
        public uint McuFlashSize { get; set; }

        /// <summary>
        /// Typed as Enum so the attribute can offer the OptionBytesProgramFlag values;
        /// ConstructOperationQueue compares it with Enabled by converting both to int.
        /// </summary>
        [ProcessAttributes("Option Byte Programming:", "To enable or disable option byte programming", typeof(OptionBytesProgramFlag))]
        public Enum OptionByteProgFlag { get; set; }

        /// <summary>
        /// Init copies these into OptionBytesDefaultValue1 and OptionBytesMask1 of the parameter
        /// object.
        /// </summary>
        public uint OptionByteDefaultValue { get; set; }
        public uint OptionByteMask { get; set; }

        /// <summary>
        /// Set in Init by an as cast from FpgaApi, so it is null if FpgaApi is another type, and
        /// every operation built from it then gets null.
        /// </summary>
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        
        #endregion

        #region Algo Methodes

        /// <summary>
        /// Builds the runtime objects in a fixed order. It parses the adapter and part-name
        /// strings, then builds the parameter object, then calls Stm32FxData.Init. Only after that
        /// does it create the power sequences, pre-region operations, erase and regions, which all
        /// take the same parameter object.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The cast comes first because the parameter block's JTAG design object and every
            // operation created below take FpgaApiMb3V03.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;
            // initializing the Stm32Fx parameter with right fpga Api
            Stm32FxParameters = new AlgoStm32FxParameters()
                                {
                                    AlgoRef = this,
                                    IsDebug = false,

                                    DutId          = DutId,
                                    JobProcess         = 0x00,

                                    ApSelectInitVal = 0x00000000,
                                    ApCswInitValue = 0x20000000 | 0x02000000 | 0x01000000 | 0x00000002,

                                    NvicBaseAddress = 0XE000E000,
                                    DwtBaseAddress  = 0xE0001000,

                                    FlashStartAddress       = 0x08000000,
                                    OtpStartAddress = 0x1FFF7800, 
                                    OptionBytesStartAddress = 0x1FFFC000,
                                    OptionBytesDefaultValue1 = OptionByteDefaultValue,
                                    OptionBytesMask1 = OptionByteMask,

                                    JtagId = 0x4BA00477,
                                    McuIdRegister = 0xE0042000,
                                    McuFlashSizeRegister = 0x1FFF7A22,

                // sets the Config Values for MemoryTypeTableSTM32Fxx
                                    McuId          = McuId,
                                    McuFlashSize   = 0x4000000,

                                    DataMsbFirst = false,

                // sets the JtagDesign Parameters
                                    AlgoJtagDesignStm32Fx = new AlgoJtagDesignStm32Fx(FpgaApiMb3V03),
                                    ProgDelay = 40
                                };

            // Must follow the parameter block and come before the ID check, write and erase
            // operations, which receive Stm32FxData, and before DoEmptySocketTest calls
            // ReadJtagId.
            Stm32FxData.Init(FpgaApiMb3V03, Stm32FxParameters);

            // Registry for the slice sizes  
            IDictionary<string, string> slicedDict = new Dictionary<string, string>
                                                                         {
                                                                             {"MaxSubRangeSize", "262144"}
                                                                         };

            // PowerUp
            PowerUp = new AlgoStm32FxPowerUp(api: FpgaApiMb3V03, parameter: Stm32FxParameters);

            // PowerDown
            PowerDown = new AlgoStm32FxPowerDown(api: FpgaApiMb3V03, parameter: Stm32FxParameters);

            // Operations used before regions are programmed
            PreRegionOperations.Add(new AlgoStm32FxIdCheck(api: FpgaApiMb3V03, param: Stm32FxParameters, stm32FxData: Stm32FxData));
            // Reset: the power-up sequence, which ends in the NRST pulse
            PreRegionOperations.Add(new AlgoStm32FxPowerUp(api: FpgaApiMb3V03, parameter: Stm32FxParameters));
            // The erase is not attached to any region; ConstructOperationQueue enqueues it as a
            // separate Erase step.
            EraseOperation = new AlgoStm32FxErase(FpgaApiMb3V03, Stm32FxParameters, Stm32FxData);

            #region Flash Memory Region
            
            // Flash starts at FlashStartAddress with 1024 slices of 1024 bytes. slicedDict passes
            // MaxSubRangeSize 262144, which is 256 of these slices.
            Flash = new MemoryRegionV4("Flash", NumUserPages, sliceSize:      1024L, repeatLength: 0L, repeatData: 0xFF,optimalTransferSize: 1024L, optional: false, slicedDict: slicedDict, startAddress: Stm32FxParameters.FlashStartAddress);
            // If MemoryRegions starts empty, the indices ConstructOperationQueue uses follow these
            // Add calls: Flash 0, OtpMemory 1, OptionBytes 2.
            MemoryRegions.Add(Flash);
            // Flash is the only region given a blank check. Its 1024-byte page matches the slice
            // size, and the queue's BlankCheckAll step names region 0 only.
            Flash.BlankCheckOperation.Add(new AlgoStm32FxBlankCheck(api: FpgaApiMb3V03, parameters: Stm32FxParameters, pageSize: 1024L));

            // Write, read and verify all use the 1024-byte slice size; only the read also takes
            // the region start address.
            Flash.Operations.Add(new AlgoStm32FxWrite(api: FpgaApiMb3V03, parameters: Stm32FxParameters, stm32FxData: Stm32FxData, writePageSize: 1024L));
            Flash.Operations.Add(new AlgoStm32FxRead(FpgaApiMb3V03,Stm32FxParameters, 1024L, Stm32FxParameters.FlashStartAddress));
            Flash.Operations.Add(new AlgoStm32FxVerify(FpgaApiMb3V03,Stm32FxParameters,1024L));
            #endregion

            #region Customer Memory Region (OTP)
            // OTP is one 512-byte slice at OtpStartAddress. Its write, read and verify use
            // 512-byte pages, and it has no blank check.
            OtpMemory = new MemoryRegionV4("OTP",numSlices: 1L, sliceSize: 512L,repeatLength: 0L, repeatData: 0xFF,optimalTransferSize: 512L, optional: false, slicedDict: slicedDict, startAddress: Stm32FxParameters.OtpStartAddress);
            MemoryRegions.Add(OtpMemory);
            OtpMemory.Operations.Add(new AlgoStm32FxWrite(api: FpgaApiMb3V03, parameters: Stm32FxParameters, stm32FxData: Stm32FxData, writePageSize: 512L));
            OtpMemory.Operations.Add(new AlgoStm32FxRead(FpgaApiMb3V03, Stm32FxParameters, 512L, Stm32FxParameters.OtpStartAddress));
            OtpMemory.Operations.Add(new AlgoStm32FxVerify(FpgaApiMb3V03, Stm32FxParameters, 512L));

            #endregion

            #region Option Byte
            IDictionary<string, string> optionBytesParameters = new Dictionary<string, string> {
                                                                               { "IsDataAlgoBound", "true" },
                                                                           };

            // Unlike the operations above, this region receives FpgaApi itself rather than the
            // cast FpgaApiMb3V03, plus the IsDataAlgoBound flag as regionFeature.
            OptionBytes = new AlgoStm32FxOptionBytes4Wrp(name: "Option Bytes", memoryMapOffset: Stm32FxParameters.OptionBytesStartAddress, api: FpgaApi,parameters: Stm32FxParameters, stm32FxData: Stm32FxData, regionFeature: optionBytesParameters);

            MemoryRegions.Add(OptionBytes);

            #endregion
        }

        /// <summary>
        /// Hands both sets of pre-region and post-region operation lists to the base
        /// ValidateOperations and returns its result.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors,
                                      PreRegionOperations,
                                      PreRegionOperationsSet2,
                                      PostRegionOperations,
                                      PostRegionOperationsSet2);
        }

        /// <summary>
        /// Serializes a map entry keyed 1 whose two attributes are new EmptyAttribute objects, so
        /// no device data is read for this JSON.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            EmptyAttribute idCode             = new EmptyAttribute();
            EmptyAttribute wizardStepResponse = new EmptyAttribute();

            DriverMap< int, EmptyAttribute, EmptyAttribute > container = new DriverMap<int, EmptyAttribute, EmptyAttribute>(
                                                     1,
                                                     idCode,
                                                     wizardStepResponse);
            return JsonConvert.SerializeObject(container);
        }

        #endregion

        /// <summary>
        /// jobProcessVal 0 queues program then verify for each enabled region, and 1 queues verify
        /// only. Any other value adds no region steps. A flow type other than automatic or manual
        /// returns an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> retVal = new Queue<DriverOperation>();

            int jobProcessVal        = Convert.ToInt32(JobProcessEnum);
            int optionByteProgFlagVal = Convert.ToInt32(OptionByteProgFlag);
            
            

            // Example: with the default BCE setting, job process 0, enabledRegions {0, 2} and the
            // flag Disabled, the queue is pre-region 0, Erase, BlankCheckAll on region 0, Program
            // 0, Verify 0. Region 2 is left out.
            if (type == ExecutionFlowType.AutomaticExecution)
            {
                {
                    Console.WriteLine("  Programming/Verify: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                    // Both flows begin with index 0, the first operation Init adds, the ID check,
                    // assuming the list holds only what Init adds.
                    retVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
                }

                 // Values other than the four compared below add no erase, reset or blank check.
                 // Blank-check-only skips the erase and goes straight to the blank check.
                 int jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
                 Console.WriteLine("  B C E - Value: {0} ", jobBceProcess);
                 
                 // Erase process:
                 //      Sequence: Mass Erase
                 if ((jobBceProcess == Convert.ToInt32(JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions))
                     || (jobBceProcess == Convert.ToInt32(JobBceProcessEraseBlankCheck.EraseOnlyAllRegions)))
                 {
                     Console.WriteLine("  Add ERASE Operation to the Queue: {0} ", EraseOperation.Name);
                     retVal.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                 }

                 //      Sequence: Reset
                 else if (jobBceProcess == Convert.ToInt32(JobBceProcessEraseBlankCheck.DoNotPerformBce))
                 {
                     // Without erase, the second pre-region operation, the reset, runs instead.
                     retVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1]));
                 }
                 
                 // Blank Check process:
                 //      Sequence: Mass Erase -> Blank Check
                 if ((jobBceProcess == Convert.ToInt32(JobBceProcessEraseBlankCheck.BlankCheckAfterEraseAllRegions))
                     || (jobBceProcess == Convert.ToInt32(JobBceProcessEraseBlankCheck.BlankCheckEnabledRegions)))
                 {
                         Console.WriteLine("  Add BLANK CHECK Operation to the Queue: {0} ", Flash.BlankCheckOperation[0].Name);
                         // This step does not consult enabledRegions, so region 0 is blank-checked
                         // even when Flash is not enabled.
                         retVal.Enqueue(new DriverOperation(DriverOperationType.BlankCheckAll, enabledRegions: new int[] {0}));
                 }
                 // enabledRegions may be null here: each region test checks for null and then adds
                 // nothing, whereas the manual flow throws.
                 if (enabledRegions != null && enabledRegions.Contains(0))
                 {
                     switch (jobProcessVal)
                     {
                         case 0:
                             Console.WriteLine("  Add Programming & Verify to the Queue");
                             retVal.Enqueue(new DriverOperation(DriverOperationType.ProgramRegions, enabledRegions: new int[] {0}));
                             retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[] {0}));
                             break;
                         case 1:
                             Console.WriteLine("  Add Verify only to the Queue");
                             retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[]{0}));
                             break;
                     }
                 }

                 // Index 1 uses the same program and verify switch as region 0, with no flag
                 // check.
                 if (enabledRegions != null && enabledRegions.Contains(1))
                 {
                     switch (jobProcessVal)
                     {
                         case 0:
                             Console.WriteLine("  Add Programming & Verify OPTION BYTE to the Queue");
                             retVal.Enqueue(new DriverOperation(DriverOperationType.ProgramRegions, enabledRegions: new int[] {1}));
                             retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[] {1}));
                             break;
                         case 1:
                             Console.WriteLine("  Add Verify only OPTION BYTE to the Queue");
                             retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[] {1}));
                             break;
                     }
                 }

                 // Region 2 is skipped entirely, verify included, unless OptionByteProgFlag is
                 // Enabled.
                 if ((enabledRegions != null) && enabledRegions.Contains(2))
                 {
                     if (optionByteProgFlagVal == Convert.ToInt32(OptionBytesProgramFlag.Enabled))
                     {
                         switch (jobProcessVal)
                         {
                             case 0:
                                 Logger.Info("  Add Programming & Verify OPTION BYTE to the Queue");
                                 retVal.Enqueue(new DriverOperation(DriverOperationType.ProgramRegions, enabledRegions: new int[] {2}));
                                 retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[] {2}));
                                 break;
                             case 1:
                                 Logger.Info("  Add Verify only OPTION BYTE to the Queue");
                                 retVal.Enqueue(new DriverOperation(DriverOperationType.VerifyRegions, enabledRegions: new int[] {2}));
                                 break;
                         }
                     }
                 }
            
            }
            else if (type == ExecutionFlowType.ManualExecution)
            {
                    // Manual flow only reads: after the first pre-region operation, all enabled
                    // regions go into one Read step, with no erase, reset or blank check.
                    Console.WriteLine("  READ Operation: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                    retVal.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
                    
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        retVal.Enqueue(new DriverOperation(DriverOperationType.Read, enabledRegions: enabledRegions));

                    }
                    else
                    {
                        // Thrown after the pre-region step was already enqueued, so that partial
                        // queue is never returned.
                        throw new ViperException(ErrorCodes.IllegalParameters, "ConstructOperationQueue has been called without a region enabled.");
                    }
            }

            return retVal;
        }     
    }
}
