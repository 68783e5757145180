/*
 * Describes a 16-byte option-byte memory region and gives it three operations: a reader, a writer
 * and a verifier. The reader fills a slice from two 32-bit device words. The writer packs four
 * slice bytes into one register value and hands it to the shared data object. The verifier checks
 * that value against FLASH_OPTCR. In the slice, bytes 0–3 hold the word at OptionBytesStartAddress
 * and bytes 8–11 hold the word 8 bytes later; every other byte stays 0xff. Writer and verifier
 * both pack bytes 0, 1, 8 and 9 in the same order, so that layout must stay in step with the
 * reader.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.FileParser;
using ViperExceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Stm32Fx
{
    /// <summary>
    /// Region whose base is built with the fixed arguments 16, 1, 0x00, 0xff, 16 and false; it also
    /// answers IRegionValidation.
    /// </summary>
    public class AlgoStm32FxOptionBytes4Wrp : MemoryRegionV4, IRegionValidation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so every instance and all three nested operations share one value; it is their
        /// SliceSize and the number of bytes the reader pre-fills.
        /// </summary>
        protected static long OptionByteLength;

        /// <summary>
        /// Built from the upper 16 bits of OptionBytesDefaultValue1 and placed at memoryMapOffset +
        /// 8, the same position as slice bytes 8–9 that the writer packs into bits 16–31.
        /// </summary>
        [ConfigurableAttribute("Option bytes (word, address 0x1FFFC008)", ConfigurationAccess.ReadWrite, "nWRPi Bits[x:0]", "STM", ConfigurationPresentation.Hex)]
        public ImageSpecialFeatureInv NWrPiOptionByte
        { get; set; }

        /// <summary>
        /// Built from the lower 16 bits of OptionBytesDefaultValue1 at memoryMapOffset; its second
        /// byte is slice byte 1, which the writer and verifier compare with RdpLevel2.
        /// </summary>
        public ImageSpecialFeatureInv RdpUserOptionByte
        { get; set; }

        /// <summary>
        /// Byte values compared against slice byte 1; RdpLevel2 is the one that switches the writer
        /// flag and the verifier path.
        /// </summary>
        protected static byte RdpLevel0 = 0xaa;
        protected static byte RdpLevel1 = 0x00;
        protected static byte RdpLevel2 = 0xcc;
        /// <summary>
        /// Static and shared by every writer instance; holds the masked value last passed to
        /// SetOptionBytesViaOptCr.
        /// </summary>
        protected static UInt32 OptcrValue;

        public AlgoStm32FxOptionBytes4Wrp(string name, long memoryMapOffset, IAlgoFpgaApi api, AlgoStm32FxParameters parameters,
            AlgoStm32FxData stm32FxData, IDictionary<string, string> regionFeature)
            : base(name, 16, 1, 0x00, 0xff, 16, false, memoryMapOffset, regionFeature)
        {
            // Assigned on each construction but static, so the most recently built region sets the
            // size for all nested operations.
            OptionByteLength = 16;
            // Example: OptionBytesDefaultValue1 = 0x0FFFAAED gives this feature 0xAAED and
            // NWrPiOptionByte 0x0FFF.
            RdpUserOptionByte = new ImageSpecialFeatureInv((UInt16)(parameters.OptionBytesDefaultValue1 & 0xffff), memoryMapOffset, 4);
            NWrPiOptionByte = new ImageSpecialFeatureInv((UInt16)((parameters.OptionBytesDefaultValue1 >> 16) & 0xffff), memoryMapOffset + 8, 4);

            // All three operations share the same api and parameters objects, and the writer and
            // verifier also share stm32FxData.
            Operations.Add(new AlgoStm32FxWriteOpt(api, parameters, stm32FxData));
            Operations.Add(new AlgoStm32FxReadOpt(api, parameters));
            Operations.Add(new AlgoStm32FxVerifyOpt(api, parameters, stm32FxData));
        }
        /// <summary>
        /// Logs both feature values and adds nothing to errors.
        /// </summary>
        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            Logger.Info(" Validate 4WRP - BeginWrite: ReadProtection: 0x{0:X2} ", RdpUserOptionByte);
            Logger.Info(" Validate 4WRP - BeginWrite: WriteProtection: 0x{0:X2} ", NWrPiOptionByte);
            return false;
        }

        public bool Test(ref Collection<DriverValidationError> errors)
        {
            throw new NotImplementedException();
        }

        [Serializable]
        public class AlgoStm32FxWriteOpt : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private IAlgoFpgaApi _api;
            private AlgoStm32FxParameters _params;
            private AlgoStm32FxData _stm32FxData;

            private bool _enabled = true;

            public AlgoStm32FxWriteOpt(IAlgoFpgaApi api, AlgoStm32FxParameters parameters, AlgoStm32FxData stm32FxData)
            {
                _api = api;
                _params = parameters;
                _stm32FxData = stm32FxData;
            }

            public long SliceSize
            {
                get
                {
                    return OptionByteLength;
                }
            }

            public void BeginWrite(IMultiSlice slice)
            {
            }

            public void EndWrite(IMultiSlice slice)
            {
                // Option bytes are unlocked before the packed value is handed to
                // SetOptionBytesViaOptCr.
                _stm32FxData.UnlockOptionBytes();

                // Little-endian packing of bytes 0, 1, 8, 9: for example 0xED, 0xAA, 0xFF, 0x0F
                // give 0x0FFFAAED.
                OptcrValue = slice.Data[0];
                OptcrValue |= (UInt32)slice.Data[1] << 8;
                OptcrValue |= (UInt32)slice.Data[8] << 16;
                OptcrValue |= (UInt32)slice.Data[9] << 24;
                // Bits that are clear in OptionBytesMask1 are dropped before the value leaves this
                // method.
                OptcrValue = OptcrValue & _params.OptionBytesMask1;

                // The flag is false only when byte 1 equals RdpLevel2 (0xcc), and true for every
                // other byte value.
                _stm32FxData.SetOptionBytesViaOptCr(OptcrValue, slice.Data[1] != RdpLevel2);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                throw new NotImplementedException();
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return true;
            }

            public bool Optional
            {
                get
                {
                    return true;
                }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public string Name
            {
                get
                {
                    return "Program OptionByte";
                }
            }

            /// <summary>
            /// Reports true, unlike the read and verify operations.
            /// </summary>
            public bool ModifiesDevice
            {
                get
                {
                    return true;
                }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }

        [Serializable]
        public class AlgoStm32FxVerifyOpt : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32FxParameters _params;
            private IAlgoFpgaApi _api;
            private AlgoStm32FxData _stm32FxData;

            private bool _enabled = true;

            public AlgoStm32FxVerifyOpt(IAlgoFpgaApi api, AlgoStm32FxParameters parameters, AlgoStm32FxData stm32FxData)
            {
                _params = parameters;
                _api = api;
                _stm32FxData = stm32FxData;
            }

            public long SliceSize
            {
                get
                {
                    return OptionByteLength;
                }
            }

            public void BeginWrite(IMultiSlice slice)
            { }

            public void EndWrite(IMultiSlice slice)
            {
                UInt32 Optcr = 0;
                MbApiResponseData apiResult;

                Logger.Info(" *** STM32F4x - Verify Option Byte");

                // Packs the same four bytes in the same order as the writer's EndWrite, so both
                // work with one value.
                if (slice.Data[1] != RdpLevel2)
                {
                    Optcr = slice.Data[0];
                    Optcr |= (UInt32)slice.Data[1] << 8;
                    Optcr |= (UInt32)slice.Data[8] << 16;
                    Optcr |= (UInt32)slice.Data[9] << 24;

                    // Compares FLASH_OPTCR with Optcr under OptionBytesMask1, the same mask the
                    // writer applied; the last argument is passed as 1.
                    apiResult = _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_OPTCR, Optcr, _params.OptionBytesMask1, 1);
                    if (apiResult.Fail)
                    {
                        // The actual value comes from the response and the expected value from the
                        // slice; the exception carries the response string.
                        Logger.Info(" verify FLASH_OPTCR failed, actual 0x{0:X8}, expected 0x{1:X8} ", apiResult.ResponseValue, Optcr);
                        throw new ViperException(ErrorCodes.VerifyFailed, apiResult.ResponseString);
                    }
                }
                else
                {
                    // With byte 1 equal to RdpLevel2 no register is compared; the result of
                    // ResetChipEnterDebugMode(false) alone decides pass or fail.
                    if (_stm32FxData.ResetChipEnterDebugMode(false) == false)
                    {
                        throw new ViperException(ErrorCodes.VerifyFailed, "Failed to set RPT Level 2");
                    }
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
                throw new NotImplementedException();
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get
                {
                    return true;
                }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public string Name
            {
                get
                {
                    return "Verify OptionByte";
                }
            }

            public bool ModifiesDevice
            {
                get
                {
                    return false;
                }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }

        [Serializable]
        public class AlgoStm32FxReadOpt : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32FxParameters _params;
            private IAlgoFpgaApi _api;

            public void EndRange()
            {
                throw new NotImplementedException();
            }
            public long SliceSize
            {
                get
                {
                    return OptionByteLength;
                }
            }

            private bool _enabled = true;

            public AlgoStm32FxReadOpt(IAlgoFpgaApi api, AlgoStm32FxParameters parameters)
            {
                _api = api;
                _params = parameters;
            }

            public void Read(IMultiSlice dataSlice)
            {
                MbApiResponseData apiResult;

                Logger.Info("   DUT{0} - Read Option Bytes Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ", 
                            _params.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);

                Logger.Info("   DUT{0}  ****   JTAG Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", 
                            _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

                // Pre-fills all 16 bytes with 0xff, so bytes 4–7 and 12–15, which no read touches,
                // hold 0xff.
                for (int i = 0; i < OptionByteLength; i++)
                {
                    dataSlice.Data[i] = 0xff;
                }

                // The first word goes into bytes 0–3 in the order of the response bytes.
                apiResult = _params.AlgoJtagDesignStm32Fx.ReadMem(_params.OptionBytesStartAddress, 0);
                if (apiResult.Fail == false)
                {
                    dataSlice.Data[0] = apiResult.ResponseData[0];
                    dataSlice.Data[1] = apiResult.ResponseData[1];
                    dataSlice.Data[2] = apiResult.ResponseData[2];
                    dataSlice.Data[3] = apiResult.ResponseData[3];
                }
                else
                {
                    // A failed first read throws before the second read is tried, with bytes 0–3
                    // and 8–11 still 0xff.
                    throw new ViperException(ErrorCodes.JtagReadError, apiResult.ResponseString);
                }

                // The second word, 8 bytes higher, fills bytes 8–11; the writer later uses bytes 8
                // and 9 as bits 16–31.
                apiResult = _params.AlgoJtagDesignStm32Fx.ReadMem(_params.OptionBytesStartAddress + 8, 0);
                if (apiResult.Fail == false)
                {
                    dataSlice.Data[8] = apiResult.ResponseData[0];
                    dataSlice.Data[9] = apiResult.ResponseData[1];
                    dataSlice.Data[10] = apiResult.ResponseData[2];
                    dataSlice.Data[11] = apiResult.ResponseData[3];
                }
                else
                {
                    throw new ViperException(ErrorCodes.JtagReadError, apiResult.ResponseString);
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public bool Optional
            {
                get
                {
                    return true;
                }
            }

            public bool Enabled
            {
                get
                {
                    return _enabled;
                }
                set
                {
                    _enabled = value;
                }
            }

            public string Name
            {
                get
                {
                    return "Read OptionByte";
                }
            }

            public bool ModifiesDevice
            {
                get
                {
                    return false;
                }
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }
    }
}
