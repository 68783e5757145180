/*
 * Drives a microcontroller over JTAG through an MB co-processor. AlgoStm32FxData holds the shared
 * low-level steps, and AlgoStm32FxIdCheck and AlgoStm32FxErase are IRun/IOperation steps built on
 * it. The ID check reads the JTAG ID with raw shift sequences, loads and handshakes the MB code,
 * enters debug mode, and checks the MCU ID, flash size and unique ID registers. The erase step
 * reads FLASH_OPTCR once. If read or write protection is found, it restores the default option
 * bytes; when no read protection is found, it mass-erases the main array. Init must be called on
 * the data helper before any hardware method, and unique ID words read from the chip are stored
 * back into the parameters object.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using static JtagDesignStm32Fx.AlgoJtagDesignStm32Fx;

namespace Stm32Fx
{
    /// <summary>
    /// Shared helper for both operations. Neither constructor sets _api or _params, so Init must
    /// run before any method that touches the hardware or the parameters.
    /// </summary>
    public class AlgoStm32FxData
    {
        /// <summary>
        /// Back-reference set by the one-argument constructor.
        /// </summary>
        public AlgoStm32Fx Ref;

        /// <summary>
        /// Supplies the design object, register addresses and expected values used by the flash,
        /// debug and ID methods.
        /// </summary>
        private AlgoStm32FxParameters _params;
        /// <summary>
        /// Sequencer and MB memory access, used by the startup handshake and the raw JTAG ID read.
        /// </summary>
        private VhdlMB3_V03Api _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoStm32FxData()
        {
        }

        public AlgoStm32FxData(AlgoStm32Fx classRef)
        {
            Ref = classRef;
        }


        /// <summary>
        /// Both references are stored without checks, so a null passed here only shows up later as
        /// a NullReferenceException in the method that uses it.
        /// </summary>
        public void Init(VhdlMB3_V03Api api,  AlgoStm32FxParameters parameter)
        {
            _api = api;
            _params = parameter;
        }

        /// <summary>
        /// Three-stage startup handshake through the MB status and command words. It waits for
        /// HS_CODE1, writes 15 to the command word and waits for HS_CODE2, then writes 0 and waits
        /// for HS_CODE3. Each wait is at most 10 back-to-back status reads with no delay, and a
        /// stage that never sees its code throws ResourceNotAvailable, so a later stage only runs
        /// after the earlier answer arrived.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            // see if MB program has started up
            uint mbGpReg0 = _api.MBReadMemory(MbRegister.MB_DATA, false);

            // wait 10 attempts until microblaze reports the correct value
            for (int i = 0; i < 10; i++)
            {
                mbGpReg0 = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (mbGpReg0 == MbRegister.HS_CODE1)
                {
                    break;
                }
            }

            // The loop ends either on a match or after the tenth read, so the last value read
            // decides this check.
            if (mbGpReg0 != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.ResourceNotAvailable, " MB - ByteCode did not start up. ");
            }

            // set-up and enable MB Interrupt
            _api.MBWriteMemory(15, MbRegister.MB_COMMAND_WORD, false);

            for (int i = 0; i < 10; i++)
            {
                mbGpReg0 = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (mbGpReg0 == MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (mbGpReg0 != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.ResourceNotAvailable,
                    " MB - ByteCode did not react to first initial handshake. ");
            }

            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD, false);

            for (int i = 0; i < 10; i++)
            {
                mbGpReg0 = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (mbGpReg0 == MbRegister.HS_CODE3)
                {
                    break;
                }
            }

            if (mbGpReg0 != MbRegister.HS_CODE3)
            {
                throw new ViperException(ErrorCodes.ResourceNotAvailable,
                    " MB - ByteCode did not react to second handshake. ");
            }
        }

        /// <summary>
        /// Order matters here: the byte code is loaded first, the handshake confirms the MB program
        /// answers, and only then is the interface configured with the parameter's bit order. The
        /// return value is SetupInterface's result, and the ID check treats true as a failure.
        /// </summary>
        public bool SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.AlgoJtagDesignStm32Fx, _api);

            HandshakeWithMbCodeAtStartup();

            return _params.AlgoJtagDesignStm32Fx.SetupInterface(_params.DataMsbFirst);
        }

        /// <summary>
        /// Reads the 32-bit JTAG ID by running a fixed four-frame shift sequence and taking the
        /// data captured by frame index 2, the 32-bit frame.
        /// </summary>
        public uint ReadJtagId()
        {
            _api.Seq_Initialize(1000000, 0, false,
                "EX6", "EX5", "EX9", "EX17");

            // Earlier sequences are cleared before this one is added; the index returned by
            // Seq_AddSequence is what the run and the readback below refer to.
            _api.Seq_ClearSequences();
            var jtagIdSeq = new Seq_FrameData[]
            {
                new Seq_FrameData()
                {
                    DataIn = 0,
                    CtrlIn = 0xFFF, ShiftLength = 16
                },
                new Seq_FrameData()
                {
                    DataIn = 0, CtrlIn = 1, ShiftLength = 3
                },
                new Seq_FrameData()
                {
                    DataIn = 0, CtrlIn = 0x80000000, ShiftLength = 32
                },
                new Seq_FrameData() {DataIn = 0, CtrlIn = 6, ShiftLength = 6}
            };

            int index = _api.Seq_AddSequence(jtagIdSeq);

            uint jtagId;
            var timer = new Stopwatch();
            timer.Start();

            // The sequence is rerun while the captured word is 0 or 0xFFFFFFFF, for up to about
            // 500 ms counted from before the first run. If no other value appears in that time,
            // the last captured word is returned as is, and the caller compares it with the
            // expected ID.
            do
            {
                _api.Seq_RunSequence(index, true);
                jtagId = _api.Seq_GetDataOut(index, 2);
                if (jtagId != 0 &&
                    jtagId != 0xFFFFFFFF) break;
            } while (timer.ElapsedMilliseconds <= 500);

            return jtagId;
        }

        /// <summary>
        /// Hex dump with a space before each byte, e.g. {0x0A, 0xFF} gives " 0A FF". An empty array
        /// gives an empty string, and a null array throws in the foreach.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder strBuf = new StringBuilder();

            foreach (byte b in buffer)
            {
                strBuf.Append($" {b:X2}");
            }


            return strBuf.ToString();
        }

        /// <summary>
        /// Unlike ConvertByteToString, each byte is followed by a space and the bytes come right
        /// after startText. For example, "ID: " with {1, 2} logs "ID: 01 02 ". A null buffer logs
        /// startText alone.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            StringBuilder strBuf = new StringBuilder();
            strBuf.Append(startText);
            if (buffer != null)
            {
                foreach (byte b in buffer)
                {
                    strBuf.Append($"{b:X2} ");
                }
            }

            Logger.Info(strBuf.ToString());
        }

        /// <summary>
        /// Same layout with four hex digits per word; for example, {0x1234} logs startText followed
        /// by "1234 ".
        /// </summary>
        public void  WriteBufferToLogFile(string startText, ushort[] buffer)
        {
            StringBuilder strBuf = new StringBuilder();
            strBuf.Append(startText);
            if (buffer != null)
            {
                foreach (ushort b in buffer)
                {
                    strBuf.Append($"{b:X4} ");
                }
            }

            Logger.Info(strBuf.ToString());
        }

        /// <summary>
        /// Packs the three ID words into 12 bytes, least significant byte of each word first, and
        /// formats them with ConvertByteToString. For one = 0x12345678 the first four bytes are 78
        /// 56 34 12, so the string starts " 78 56 34 12", followed by the four bytes of two and
        /// then of three.
        /// </summary>
        public string FormatUniqueId(uint one, uint two, uint three)
        {
            byte[] uniqueId = new byte[12];

            for (int i = 0; i < 4; i++)
            {
                uniqueId[i] = (byte) ((one >> (i * 8)) & 0xFF);
                uniqueId[i + 4] = (byte) ((two >> (i * 8)) & 0xFF);
                uniqueId[i + 8] = (byte) ((three >> (i * 8)) & 0xFF);
            }

            return ConvertByteToString(uniqueId);
        }


        /// <summary>
        /// Unlocks only when needed: comparing FLASH_CR against 0 under the lock mask fails while
        /// the lock bit is set. The keys go to FLASH_KEYR in the order KEY1 then KEY2. After a 10
        /// ms pause the lock bit is checked again, and if it is still set the method throws
        /// InvalidOperation with the design's response text.
        /// </summary>
        public void UnlockFlash()
        {
            MbApiResponseData mbResponse =
                _params.AlgoJtagDesignStm32Fx.CompareMem(
                    Stm32FRegisters.FLASH_CR,
                    0, Stm32FRegisterValues.FLASH_CR_LOCK,
                    10);
            // compare with lock value
            if (mbResponse.Fail)
            {
                // unlock
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_KEYR,
                    Stm32FRegisterValues.FLASH_KEY1);
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_KEYR,
                    Stm32FRegisterValues.FLASH_KEY2);
                Thread.Sleep(10);
                mbResponse =
                    _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_CR,
                        0, Stm32FRegisterValues.FLASH_CR_LOCK,
                        10);
                if (mbResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.InvalidOperation,
                        $" Failed to unlock the flash... {mbResponse.ResponseString} ");
                }
            }
        }

        /// <summary>
        /// Same pattern as UnlockFlash for the option-byte area: OPTKEY1 then OPTKEY2 into
        /// FLASH_OPTKEYR, a 10 ms pause, and a recheck of the OPTLOCK bit in FLASH_OPTCR, throwing
        /// if it stays set.
        /// </summary>
        public void UnlockOptionBytes()
        {
            MbApiResponseData mbResponse =
                _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_OPTCR,
                    0,
                    Stm32FRegisterValues.FLASH_OPTCR_OPTLOCK_MASK, 10);

            // if the lock bit is set, the option bits are locked
            if (mbResponse.Fail)
            {
                // unlock option byte area
                Logger.Info("    ... unlocking Option Byte Flash");
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_OPTKEYR,
                    Stm32FRegisterValues.FLASH_OPTKEY1);
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_OPTKEYR,
                    Stm32FRegisterValues.FLASH_OPTKEY2);
                Thread.Sleep(10);
                mbResponse =
                    _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_OPTCR,
                        0,
                        Stm32FRegisterValues.FLASH_OPTCR_OPTLOCK_MASK, 10);
                if (mbResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.InvalidOperation,
                        $"Failed to unlock the Options Byte Register... {mbResponse.ResponseString} ");
                }
            }
        }

        /// <summary>
        /// Programs FLASH_OPTCR with value. FLASH_CR is first set to the PSIZE bits only and value
        /// is written. After 10 ms, value is written again with OPTSTRT added, followed by a fixed
        /// 1 s wait. The erase step calls UnlockOptionBytes before calling this.
        /// </summary>
        public void SetOptionBytesViaOptCr(uint value, bool doVerify = true)
        {
            Console.WriteLine($"program option bytes: 0x{value:X8} ");

            // Gives the variable a definite value; when verifying, the first pass of the loop
            // overwrites it.
            MbApiResponseData mbResponse = new MbApiResponseData();
            
            _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_PSIZE);
            _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_OPTCR, value);
            Thread.Sleep(10);
            _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_OPTCR,
                value | Stm32FRegisterValues.FLASH_OPTCR_OPTSTRT);
            Thread.Sleep(1000);

            // With verification, FLASH_SR is polled up to 10000 times until the BSY bit reads 0,
            // and OperationFailed is thrown if it is still set after the last poll. Without
            // verification the method only waits another second.
            if (doVerify)
            {
                // check if BSY bit is 0 to indicate that the flash is not operation
                for (int i = 0; i < 10000; i++)
                {
                    mbResponse =
                        _params.AlgoJtagDesignStm32Fx.CompareMem(
                            Stm32FRegisters.FLASH_SR,
                            0, Stm32FRegisterValues.FLASH_SR_BSY,
                            1000);

                    if (!mbResponse.Fail)
                    {
                        // exit loop test if MCU is ready
                        break;
                    }
                }

                if (mbResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.OperationFailed, " Erase option byte error ... ");
                }
            }
            else
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A true result from the design's EnterDebugMode is handled as the failure case. With
        /// throwException set (the default) the method throws InvalidOperation; otherwise it
        /// returns true. A false result returns false, so the return value is true exactly when the
        /// design's call returned true.
        /// </summary>
        public bool EnterDebugMode(bool throwException = true)
        {
            if (_params.AlgoJtagDesignStm32Fx.EnterDebugMode())
            {
                if (throwException)
                {
                    throw new ViperException(ErrorCodes.InvalidOperation,
                        "Failed to enter debug mode...");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Power-cycles the target through the algorithm's PowerDown and PowerUp steps with 100 ms
        /// off time, then re-enters debug mode, passing throwException through. The erase step
        /// calls it after detecting read protection and again after writing the option bytes.
        /// </summary>
        public bool ResetChipEnterDebugMode(bool throwException = true)
        {
            _params.AlgoRef.PowerDown.Run();
            Thread.Sleep(100);
            _params.AlgoRef.PowerUp.Run();

            return EnterDebugMode(throwException);
        }

        /// <summary>
        /// Reads the three unique ID words from the addresses in the parameters and stores each
        /// into McuUniqueDeviceID0..2 as it goes. A failed read throws at once, so earlier words
        /// may already be updated while later ones keep their previous values.
        /// </summary>
        public void ReadUniqueId()
        {
            MbApiResponseData mbResponse =
                _params.AlgoJtagDesignStm32Fx.ReadMem(_params.McuUniqueDeviceIDReg0, 0);
            if (mbResponse.Fail) throw  new ViperException(ErrorCodes.InvalidOperation,"Failed to read the Unique Device ID 0");
            _params.McuUniqueDeviceID0 = mbResponse.ResponseValue;
            mbResponse =
                _params.AlgoJtagDesignStm32Fx.ReadMem(_params.McuUniqueDeviceIDReg1, 0);
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.InvalidOperation, "Failed to read the Unique Device ID 1");
            _params.McuUniqueDeviceID1 = mbResponse.ResponseValue;
            mbResponse = _params.AlgoJtagDesignStm32Fx.ReadMem(_params.McuUniqueDeviceIDReg2, 0);
            if (mbResponse.Fail) throw new ViperException(ErrorCodes.InvalidOperation, "Failed to read the Unique Device ID 2");
            _params.McuUniqueDeviceID2 = mbResponse.ResponseValue;
        }
        

    }

    /// <summary>
    /// Chip-erase operation. If the option bytes show read or write protection, it restores the
    /// default option bytes; the main-array mass erase runs only when no read protection was found.
    /// </summary>
    [Serializable]
    public class AlgoStm32FxErase : IRun, IOperation
    {
        /// <summary>
        /// Used only on the erase-timeout path, to read an MB data word for the log.
        /// </summary>
        private readonly IAlgoFpgaApi _api;
        private AlgoStm32FxParameters _params;
        private AlgoStm32FxData _stm32FxData;
        /// <summary>
        /// Starts true and is changed only through the Enabled property.
        /// </summary>
        private bool _enabled = true;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoStm32FxErase(IAlgoFpgaApi api, AlgoStm32FxParameters parameter, AlgoStm32FxData stm32FxData)
        {
            _api = api;
            _params = parameter;
            _stm32FxData = stm32FxData;
        }

        /// <summary>
        /// Reads FLASH_OPTCR once and derives both protection flags from that single value before
        /// changing anything on the chip.
        /// </summary>
        public void Run()
        {
            MbApiResponseData resp;
            bool rdpReset = false;
            bool wrpReset = false;

            // Find out the protection for erase: Read or Write
            resp = _params.AlgoJtagDesignStm32Fx.ReadMem(Stm32FRegisters.FLASH_OPTCR,0);
            if (resp.Fail) throw new ViperException(ErrorCodes.OperationFailed, " Read Option Byte Failed ... ");
    
            // Write Protection: default is 0xFFFF, if not, it triggers a "Write Protection" condition
            uint wpmask = 0xFFFF0000 & _params.OptionBytesMask1;
            // Worked example: with OptionBytesMask1 = 0x0FFF0000, wpmask is 0x0FFF0000. A read of
            // 0x0FFFAAED has all those bits set, so no write protection, and its bits 8 to 15 are
            // 0xAA, so no read protection either. A read of 0x0FFF55ED would flag read protection
            // only.
            if ((resp.ResponseValue & wpmask) != wpmask)
            {
                Logger.Info(" *** Erase: Write Protection detected");
                wrpReset = true;
            }

            // Read Protection: default is 0xAA, if not, it triggers a "Read Protection" condition
            if ((resp.ResponseValue & 0x0000FF00) != 0x0000AA00) 
            {
                Logger.Info(" *** Erase: Read Protection detected");
                rdpReset = true;
                // With read protection set, the chip is power-cycled into debug mode before the
                // option bytes are touched.
                _stm32FxData.ResetChipEnterDebugMode();
            }

            // rdpReset: due to the erase need to the Option Bytes, restore the chip back to normal
            if (rdpReset || wrpReset)
            {
                // Either protection is cleared by writing OptionBytesDefaultValue1 to FLASH_OPTCR.
                // The chip is then power-cycled into debug mode again, and the unique ID words are
                // re-read into the parameters.
                _stm32FxData.UnlockOptionBytes();
                _stm32FxData.SetOptionBytesViaOptCr(_params.OptionBytesDefaultValue1);
                _stm32FxData.ResetChipEnterDebugMode();
                _stm32FxData.ReadUniqueId();
            }
            
            // After a read-protection restore this whole block is skipped, so the method goes
            // straight to the final status read without a mass erase.
            if (!rdpReset)
            {
                _stm32FxData.UnlockFlash();

                // make sure not to be in erase mode, otherwise a PGSERR occurs and the flash
                // keep being locked
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR,
                    Stm32FRegisterValues.FLASH_CR_MER | Stm32FRegisterValues.FLASH_CR_PSIZE);
                
                Thread.Sleep(10);

                // START is set in a second write, 10 ms after MER and PSIZE, with MER and PSIZE
                // kept in the same word.
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR,
                    Stm32FRegisterValues.FLASH_CR_MER | Stm32FRegisterValues.FLASH_CR_PSIZE |
                    Stm32FRegisterValues.FLASH_CR_START);

                Thread.Sleep(10);

                // Up to 30 polls of the BSY bit; the first poll that finds it clear ends the loop.
                for (int i = 0; i < 30; i++)
                {
                    resp = _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_SR, 
                        0, Stm32FRegisterValues.FLASH_SR_BSY, 5000);
                    if (!resp.Fail)
                    {
                        break;
                    }
                }

                if (resp.Fail)
                {
                    // On timeout, MB_DATA_ONE is logged together with the last response value
                    // before the timeout exception is thrown.
                    uint srAddrMirror = _api.MBReadMemory(MbRegister.MB_DATA_ONE, false);
                    
                    Logger.Info(" rd erase SR Value = 0x{0:X4}, 0x{1:X4}  ", srAddrMirror, resp.ResponseValue);
                    throw new ViperException(ErrorCodes.OperationFailed, " Exceeded Erase Main Array timeout ... ");
                }

       
                // check if error occurred for all flash erase
                resp = _params.AlgoJtagDesignStm32Fx.CompareMem(Stm32FRegisters.FLASH_SR, 
                    0, Stm32FRegisterValues.FLASH_SR_MSK,
                    1000);
                
                // FLASH_SR must read 0 under FLASH_SR_MSK after the erase; any flagged bit there
                // fails the step.
                if (resp.Fail) throw new ViperException(ErrorCodes.OperationFailed, " mass erase failed...");
                // Leaves only PSIZE in FLASH_CR, clearing MER and START after a successful erase.
                _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR, Stm32FRegisterValues.FLASH_CR_PSIZE);
            }
            resp = _params.AlgoJtagDesignStm32Fx.ReadMem(Stm32FRegisters.FLASH_SR,0);
        }
        
        /// <summary>
        /// Fixed IOperation answers. Validation always passes, Optional is false, the name is "Chip
        /// Erase", ModifiesDevice is true and RunSerial is false. Test returns false, and the data
        /// and command members return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Chip Erase"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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

    /// <summary>
    /// ID check operation: confirms the JTAG ID, brings up the MB link, enters debug mode, checks
    /// the MCU ID and flash size registers, and reads the unique ID when the flash size register is
    /// non-zero.
    /// </summary>
    [Serializable]
    public class AlgoStm32FxIdCheck : IRun, IOperation
    {
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        private AlgoStm32FxParameters _params;
        private AlgoStm32FxData _stm32FxData;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoStm32FxIdCheck(VhdlMB3_V03Api api, AlgoStm32FxParameters param, AlgoStm32FxData stm32FxData)
        {
            _enabled = true;
            _api = api;
            _params = param;
            _stm32FxData = stm32FxData;
        }

        /// <summary>
        /// The JTAG ID is read with raw sequences before the MB is stopped and reloaded. Every
        /// later register access goes through the design object that SetUpMicroBlaze configures.
        /// </summary>
        public void Run()
        {
            // Step 1: Check expected JTAG ID of STM32F Mcu
            uint jtagid = _stm32FxData.ReadJtagId();

            // ReadJtagId can return 0 or 0xFFFFFFFF after its timeout; either value fails here
            // unless it equals the expected JtagId.
            if (jtagid != _params.JtagId)
            {
                // not what we expect ==> fail row
                throw new ViperException(ErrorCodes.InvalidOperation,
                    $"Failed to read JTAG ID, from chip: {jtagid:X8}");
            }

            // Setup the Microblaze communication
            _api.MBControl(MBControlE.Stop, true);

            // SetUpMicroBlaze returns SetupInterface's result, and true is treated as failure
            // here.
            if (_stm32FxData.SetUpMicroBlaze())
            {
                throw new ViperException(ErrorCodes.InvalidOperation, "Failed to SetUp Micro Blaze");
            }

            // Step 2: goto debugg mode and compare if unique ID and flash size
            _stm32FxData.EnterDebugMode();

            // do mcu id checking
            _params.AlgoJtagDesignStm32Fx.ReadMem(_params.McuIdRegister, 0);
            // The MCU ID passes if its masked value matches McuId or if the whole register reads
            // 0; the step fails only when both comparisons fail. Example: a register reading 0
            // fails the masked compare but passes the zero compare, so the check continues.
            var resCompareMcu =
                _params.AlgoJtagDesignStm32Fx.CompareMem(_params.McuIdRegister, _params.McuId,
                    Stm32FRegisterValues.MCU_ID_MSK, 5);
            var resCompareMcuZero =
                _params.AlgoJtagDesignStm32Fx.CompareMem(_params.McuIdRegister, 0, 0xFFFFFFFF, 5);
            if (resCompareMcu.Fail && resCompareMcuZero.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidOperation,
                    $"Failed to compare MCU ID Register: {resCompareMcu.ResponseString}");
            }
            
            _params.AlgoJtagDesignStm32Fx.ReadMem(_params.McuFlashSizeRegister, 0);
            // Flash size follows the same rule, using FLASH_SIZE_MSK and McuFlashSize.
            var resCompareFlashSize = _params.AlgoJtagDesignStm32Fx.CompareMem(_params.McuFlashSizeRegister,
                _params.McuFlashSize, Stm32FRegisterValues.FLASH_SIZE_MSK , 5);
            var resCompareFlashSizeZero = _params.AlgoJtagDesignStm32Fx.CompareMem(_params.McuFlashSizeRegister,
                0, 0xFFFFFFFF, 5);
            if (resCompareFlashSize.Fail && resCompareFlashSizeZero.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidOperation,
                    $"Failed to compare Flash Size Register: {resCompareFlashSize.ResponseString}");
            }
            
            // read the Unique ID if the flash size register is not zero
            if (resCompareFlashSizeZero.Fail)
            {
                // A failed zero compare means the flash size register is non-zero, so the unique
                // ID is read only in that case. A zero register leaves the stored ID words
                // unchanged.
                _stm32FxData.ReadUniqueId();
            }
        }

        /// <summary>
        /// Same fixed IOperation answers as the erase step, except that the name is "ID Check" and
        /// ModifiesDevice is false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "ID Check"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
