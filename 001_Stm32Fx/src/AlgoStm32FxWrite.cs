/*
 * Holds flash-controller register addresses and bit values, and the program operation that uses
 * them. In BeginRange, AlgoStm32FxWrite unlocks flash when FLASH_CR shows the lock bit, then sets
 * PG and PSIZE. Each slice is then programmed by a started DMA write in BeginWrite, followed by a
 * wait at the same offset in EndWrite. EndRange(int[]) clears FLASH_CR. The offset is kept in a
 * field between BeginWrite and EndWrite, so the calls for one slice must pair up in order.
 */
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;

namespace Stm32Fx
{
    /// <summary>
    /// Fixed addresses as read-only static properties; FLASH_OPTCR is the register the option-byte
    /// verifier compares.
    /// </summary>
    public class Stm32FRegisters
    {
        public static UInt32 FLASH_KEYR
        {
            get { return 0x40023c04; }
        }
        public static UInt32 FLASH_OPTKEYR
        {
            get { return 0x40023C08; }
        }
        public static UInt32 FLASH_SR
        {
            get { return 0x40023C0C; }
        }
        public static UInt32 FLASH_CR
        {
            get { return 0x40023C10; }
        }
        public static UInt32 FLASH_OPTCR
        {
            get { return 0x40023C14; }
        }
        public static UInt32 FLASH_OPTCR1
        {
            get { return 0x40023C18; }
        }
        /// <summary>0x4000_3000U</summary>
        public static UInt32 IWDG_KR
        {
            get { return 0x40003000; }
        }
        public static UInt32 OPT_BASE
        {
            get { return 0x1fffc000; }
        }
        public static UInt32 ID_DBGMCU_REG
        {
            get { return 0xe0042000; }
        }
    }

    /// <summary>
    /// Single-bit masks, multi-bit masks and key words; the code combines them with | when it
    /// writes registers.
    /// </summary>
    public class Stm32FRegisterValues
    {
        //FLASH_OPTCR register
        public static UInt32 FLASH_OPTCR_OPTLOCK_MASK
        {
            get { return (0x00000001); }
        }
        //FLASH_OPTCR register
        public static UInt32 FLASH_OPTCR_OPTSTRT
        {
            get { return (0x00000002); }
        }

        public static UInt32 FLASH_SR_MSK
        {
            get { return 0x000101F2; }
        }
        /// <summary>
        /// Bit 9 (0x200); together with FLASH_CR_PG (bit 0) it forms the 0x201 written to FLASH_CR
        /// in BeginRange.
        /// </summary>
        public static UInt32 FLASH_CR_PSIZE
        {
            get { return 1U << 9; }
        }
        public static UInt32 FLASH_KEY1
        {
            get { return 0x45670123; }
        }
        public static UInt32 FLASH_KEY2
        {
            get { return 0xCDEF89AB; }
        }
        public static UInt32 FLASH_OPTKEY1
        {
            get { return 0x08192A3B; }
        }
        public static UInt32 FLASH_OPTKEY2
        {
            get { return 0x4c5d6e7f; }
        }

        public static UInt32 FLASH_CR_PG
        {
            get { return 1U << 0; }
        }
        /// <summary>mass erase.</summary>
        public static UInt32 FLASH_CR_MER
        {
            get { return 1U << 2; }
        }
        public static UInt32 FLASH_CR_START
        {
            get { return 1U << 16; }
        }
        /// <summary>
        /// FLASH_CR:
        /// </summary>
        public static UInt32 FLASH_CR_LOCK
        {
            // Bit 31; BeginRange tests this bit of FLASH_CR to decide whether to unlock.
            get { return 1U << 31; }
        }
        public static UInt32 FLASH_SR_BSY
        {
            get { return 1U << 16; }
        }

        /// <summary>
        /// Keeps the lower 12 bits.
        /// </summary>
        public static UInt32 MCU_ID_MSK
        {
            get { return 0x000fff; }
        }

        /// <summary>
        /// Keeps the upper 16 bits.
        /// </summary>
        public static UInt32 FLASH_SIZE_MSK
        {
            get { return 0xffff0000; }
        }
    }

    [Serializable]
    public class AlgoStm32FxWrite : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly Stopwatch _timer;
        private AlgoStm32FxParameters _params;
        private AlgoStm32FxData _stm32FxData;

        /// <summary>
        /// Also the multiplier from slice offset to byte offset in BeginWrite.
        /// </summary>
        public long SliceSize
        {
            get;
            set;
        }
        private IAlgoFpgaApi _api;

        /// <summary>
        /// Byte offset of the current slice, saved by BeginWrite for EndWrite.
        /// </summary>
        private uint _startOffset; 

        private bool _enabled = true;

        public AlgoStm32FxWrite(IAlgoFpgaApi api, AlgoStm32FxParameters parameters, AlgoStm32FxData stm32FxData, long writePageSize)
        {
            _api = api;
            _params = parameters;
            _stm32FxData = stm32FxData;
            _timer = new Stopwatch();
            SliceSize = writePageSize;
        }

        public bool Optional
        {
            get { return true; }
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
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;

            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            MbApiResponse apiResult;

            // No base address is added; for example, SliceOffset 5 with SliceSize 256 gives 1280
            // (0x500).
            _startOffset = (uint)(slice.SliceOffset * SliceSize);

            // ProgDelay is passed through to the DMA write; success of the whole transfer is
            // checked in EndWrite.
            apiResult = _params.AlgoJtagDesignStm32Fx.StartWriteBlockDma(_startOffset, (UInt32)(slice.Length), _params.ProgDelay);
            if (apiResult.Fail)
            {
                throw new ViperException(ErrorCodes.ProgramFailed, apiResult.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            MbApiResponse apiResult;

            // Uses the offset stored by BeginWrite; a failure is reported as ProgramFailed.
            apiResult = _params.AlgoJtagDesignStm32Fx.WaitBlockDma(_startOffset, (UInt32)slice.Length);
            if (apiResult.Fail)
            {
                throw new ViperException(ErrorCodes.ProgramFailed, apiResult.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            UInt32 mStatus = _params.AlgoJtagDesignStm32Fx.ReadMem(Stm32FRegisters.FLASH_CR, 0).ResponseValue;
            // Unlock runs only when the lock bit is set, so a controller that is already unlocked
            // is left as it is.
            if ((mStatus & Stm32FRegisterValues.FLASH_CR_LOCK) == Stm32FRegisterValues.FLASH_CR_LOCK)
            {
                _stm32FxData.UnlockFlash();
            }

            // Writes PG and PSIZE together and clears every other bit of FLASH_CR; this must come
            // after the unlock step.
            _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR, (Stm32FRegisterValues.FLASH_CR_PG | Stm32FRegisterValues.FLASH_CR_PSIZE));
            // 1 ms pause after programming mode is set, before the first slice write.
            Thread.Sleep(1);

        }

        public void EndRange(int[] rangeCrcs)
        {
            // Writing 0 clears PG and PSIZE, which ends programming mode after the range.
            _params.AlgoJtagDesignStm32Fx.WriteMem(Stm32FRegisters.FLASH_CR, 0);
        }
        public void EndRange()
        {
            throw new NotImplementedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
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
