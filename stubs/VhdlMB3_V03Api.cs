// Stand-in for the programmer: its FPGA API (design MB3 V03), the MicroBlaze byte code's command
// set, and an STM32F4 in the socket with its memory map and flash interface. No such hardware is
// here; the chip in the socket and its unique ID are this stand-in's own data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlgoPhy
{
    public interface IAlgoFpgaApi
    {
        uint MBReadMemory(uint address, bool reserved = false);
    }

    public enum VoltageLevels
    {
        Vcc3V3V,
        VoltageLevel_1_8_3_3
    }

    public enum MBControlE
    {
        Stop
    }

    public class Seq_FrameData
    {
        public uint DataIn { get; set; }
        public uint CtrlIn { get; set; }
        public int ShiftLength { get; set; }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public class MbApiResponseData : MbApiResponse
    {
        public uint ResponseValue { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class VhdlMB3_V03Api : IAlgoFpgaApi
    {
        private const uint FlashBase = 0x08000000, SystemBase = 0x1FFF7800, OptionBase = 0x1FFFC000;
        private const uint FlashKeyr = 0x40023C04, FlashOptkeyr = 0x40023C08, FlashSr = 0x40023C0C,
            FlashCr = 0x40023C10, FlashOptcr = 0x40023C14, DbgmcuIdcode = 0xE0042000;
        private const uint CrPg = 1, CrMer = 1 << 2, CrStart = 1 << 16, CrLock = 1u << 31;
        private const uint SrWrperr = 1 << 4, OptLock = 1, OptStrt = 2;
        private const uint JtagIdCode = 0x4BA00477, NoAnswer = 0xFFFFFFFF;
        // the part of system memory that the flash interface programs: OTP and OTP lock
        private const int OtpLength = 0x210;

        private static readonly Dictionary<string, uint> DevIds = new Dictionary<string, uint>
        {
            { "STM32F417", 0x413 }, { "STM32F427", 0x419 }, { "empty", 0 }
        };

        private readonly bool _chipPresent;
        private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, 0x100000).ToArray();
        // OTP, OTP lock, unique ID at 0x210 and flash size at 0x222
        private readonly byte[] _system = new byte[0x230];
        private readonly byte[] _optionBytes = Enumerable.Repeat((byte)0xFF, 16).ToArray();
        private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
        private readonly List<Seq_FrameData[]> _sequences = new List<Seq_FrameData[]>();
        private readonly uint[] _sharedMemory = new uint[32];
        private uint[] _dataOut;
        // the byte code: -1 stopped, 0 loaded, 1 first handshake done, 2 running commands
        private int _core = -1;
        private bool _vio, _vcc;
        private uint _cr, _sr, _optcr, _lastKey, _lastOptKey;
        private uint _transferStart;
        private byte[] _transferData, _readData;

        /// <param name="chip">STM32F417, STM32F427 or empty</param>
        public VhdlMB3_V03Api(string chip, byte[] uniqueId = null, ushort flashSizeKb = 1024)
        {
            DevId = DevIds[chip];
            _chipPresent = chip != "empty";
            Array.Fill(_system, (byte)0xFF, 0, OtpLength);
            (uniqueId ?? new byte[12]).CopyTo(_system, 0x210);
            BitConverter.GetBytes(flashSizeKb).CopyTo(_system, 0x222);
            StoreOptionBytes(0x0FFFAAEC);
        }

        /// <summary>DEV_ID in DBGMCU_IDCODE.</summary>
        public uint DevId { get; set; }

        private bool Answers
        {
            get { return _chipPresent && _vio && _vcc; }
        }

        public void SetPin(string pin, bool level)
        {
            _pins[pin] = level;
        }

        public bool ReadPin(string pin)
        {
            return _pins.TryGetValue(pin, out bool level) && level;
        }

        public void VioPowerUp(float volts)
        {
            _vio = true;
        }

        public void VioPowerDown()
        {
            _vio = false;
        }

        public void VccPowerUp(float volts)
        {
            if (!_vcc)
            {
                // power-on reset: the flash interface is locked and the option bytes are loaded
                _cr = CrLock;
                _sr = 0;
                _optcr = OptcrFromOptionBytes() | OptLock;
                _lastKey = _lastOptKey = 0;
            }
            _vcc = true;
        }

        public void VccPowerDown()
        {
            _vcc = false;
        }

        public void Seq_Initialize(int frequency, int mode, bool inverted, params string[] pins)
        {
        }

        public void Seq_ClearSequences()
        {
            _sequences.Clear();
        }

        public int Seq_AddSequence(Seq_FrameData[] frames)
        {
            _sequences.Add(frames);
            return _sequences.Count - 1;
        }

        /// <summary>
        /// The chip shifts its JTAG ID out in the 32-bit frame; with no chip answering TDO stays high.
        /// </summary>
        public void Seq_RunSequence(int index, bool wait)
        {
            _dataOut = _sequences[index].Select(frame => Answers && frame.ShiftLength == 32 ? JtagIdCode : NoAnswer).ToArray();
        }

        public uint Seq_GetDataOut(int index, int frame)
        {
            return _dataOut[frame];
        }

        public void MBControl(MBControlE control, bool wait)
        {
            _core = -1;
        }

        public void LoadByteCode(byte[] byteCode)
        {
            if (byteCode == null)
            {
                throw new ArgumentNullException(nameof(byteCode));
            }
            Array.Clear(_sharedMemory);
            _sharedMemory[0] = 0x120055AA;
            _core = 0;
        }

        public uint MBReadMemory(uint address, bool reserved = false)
        {
            return _sharedMemory[address / 4];
        }

        /// <summary>
        /// Word 4 is the command word: it steps the start-up handshake, then runs each command at
        /// once, clears itself and leaves the status (0 pass, 1 fail) in word 0.
        /// </summary>
        public void MBWriteMemory(uint value, uint address, bool reserved = false)
        {
            _sharedMemory[address / 4] = value;
            if (address != 4)
            {
                return;
            }
            if (_core == 0 && value == 15)
            {
                _sharedMemory[0] = 0x6700AA55;
                _core = 1;
            }
            else if (_core == 1 && value == 0)
            {
                _sharedMemory[0] = 0xE1000000;
                _core = 2;
            }
            else if (_core == 2 && value != 0)
            {
                _sharedMemory[0] = Execute(value) ? 0u : 1u;
                _sharedMemory[1] = 0;
            }
        }

        /// <summary>
        /// The host hands over the start address of the region it transfers and the data that
        /// WRITE_DMA and VERIFY_DMA take, at offsets into that region.
        /// </summary>
        public void SetTransfer(long regionStart, byte[] data)
        {
            _transferStart = (uint)regionStart;
            _transferData = data;
        }

        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_readData != null)
            {
                Array.Copy(_readData, data, length);
            }
        }

        private bool Execute(uint command)
        {
            uint[] words = _sharedMemory;
            if (!Answers)
            {
                return false;
            }
            switch (command)
            {
                case 1: // INIT
                    return true;
                case 2: // WRITE_MEM: address, data
                    return WriteWord(words[12], words[13]);
                case 3: // READ_MEM: address; value to word 72
                    return ReadWord(words[12], out words[18]);
                case 4: // COMP_MEM: address, expected, mask; actual value to word 72
                    return ReadWord(words[12], out words[18]) && ((words[18] ^ words[13]) & words[14]) == 0;
                case 85: // ENTER_DEBUG_MODE
                    return _optionBytes[1] != 0xCC;
                case 16: // READ_DMA: absolute address, length
                    return ReadBytes(words[3], words[2]);
                case 17: // WRITE_DMA: offset into the region, length
                    return Program(words[3], words[2]);
                case 18: // VERIFY_DMA: offset into the region, length
                    return Verify(words[3], words[2]);
                default:
                    return false;
            }
        }

        private byte[] Locate(uint address, out int index)
        {
            // the flash is also aliased at 0, where the chip boots from
            foreach ((uint start, byte[] memory) in new[] { (FlashBase, _flash), (0u, _flash), (SystemBase, _system), (OptionBase, _optionBytes) })
            {
                if (address >= start && address - start < memory.Length)
                {
                    index = (int)(address - start);
                    return memory;
                }
            }
            index = 0;
            return null;
        }

        private bool ReadWord(uint address, out uint value)
        {
            switch (address)
            {
                case FlashCr: value = _cr; return true;
                case FlashSr: value = _sr; return true;
                case FlashOptcr: value = _optcr; return true;
                case DbgmcuIdcode: value = DevId; return true;
            }
            byte[] memory = Locate(address & ~3u, out int index);
            value = memory == null ? 0 : BitConverter.ToUInt32(memory, index);
            return memory != null;
        }

        private bool WriteWord(uint address, uint value)
        {
            switch (address)
            {
                case FlashKeyr:
                    if (_lastKey == 0x45670123 && value == 0xCDEF89AB)
                    {
                        _cr &= ~CrLock;
                    }
                    _lastKey = value;
                    return true;
                case FlashOptkeyr:
                    if (_lastOptKey == 0x08192A3B && value == 0x4C5D6E7F)
                    {
                        _optcr &= ~OptLock;
                    }
                    _lastOptKey = value;
                    return true;
                case FlashSr:
                    _sr &= ~value;
                    return true;
                case FlashCr:
                    if ((_cr & CrLock) == 0)
                    {
                        _cr = value & ~CrStart;
                        if ((value & (CrMer | CrStart)) == (CrMer | CrStart))
                        {
                            MassErase();
                        }
                    }
                    return true;
                case FlashOptcr:
                    if ((_optcr & OptLock) == 0)
                    {
                        _optcr = value & ~OptStrt;
                        if ((value & OptStrt) != 0)
                        {
                            StoreOptionBytes(value);
                        }
                    }
                    return true;
                default:
                    return false;
            }
        }

        private void MassErase()
        {
            if (((_optionBytes[8] | _optionBytes[9] << 8) & 0xFFF) != 0xFFF)
            {
                _sr |= SrWrperr;
            }
            else
            {
                Array.Fill(_flash, (byte)0xFF);
            }
        }

        /// <summary>
        /// Stores USER, RDP and nWRP of an FLASH_OPTCR value with their complements; going back to
        /// read protection level 0 erases the flash.
        /// </summary>
        private void StoreOptionBytes(uint optcr)
        {
            if (_optionBytes[1] != 0xAA && (byte)(optcr >> 8) == 0xAA)
            {
                Array.Fill(_flash, (byte)0xFF);
            }
            uint userRdp = optcr & 0xFFFC, nWrp = optcr >> 16;
            BitConverter.GetBytes(userRdp | (~userRdp << 16)).CopyTo(_optionBytes, 0);
            BitConverter.GetBytes(nWrp | (~nWrp << 16)).CopyTo(_optionBytes, 8);
        }

        private uint OptcrFromOptionBytes()
        {
            return (uint)(_optionBytes[8] | _optionBytes[9] << 8) << 16 | (uint)_optionBytes[1] << 8 | _optionBytes[0];
        }

        private bool ReadBytes(uint address, uint length)
        {
            byte[] memory = Locate(address, out int index);
            _readData = memory != null && index + length <= memory.Length ? memory.Skip(index).Take((int)length).ToArray() : null;
            return _readData != null;
        }

        /// <summary>
        /// Programming needs PG in an unlocked FLASH_CR and can only clear bits.
        /// </summary>
        private bool Program(uint offset, uint length)
        {
            byte[] memory = Locate(_transferStart + offset, out int index);
            int end = memory == _flash ? _flash.Length : memory == _system ? OtpLength : 0;
            if ((_cr & (CrPg | CrLock)) != CrPg || index + length > end)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                memory[index + i] &= _transferData[offset + i];
            }
            return true;
        }

        /// <summary>
        /// A mismatch leaves actual, expected, address and mask in words 56, 60, 64 and 68.
        /// </summary>
        private bool Verify(uint offset, uint length)
        {
            for (uint i = offset; i < offset + length; i += 4)
            {
                uint expected = BitConverter.ToUInt32(_transferData, (int)i);
                if (!ReadWord(_transferStart + i, out uint actual))
                {
                    return false;
                }
                if (actual != expected)
                {
                    _sharedMemory[14] = actual;
                    _sharedMemory[15] = expected;
                    _sharedMemory[16] = _transferStart + i;
                    _sharedMemory[17] = 0xFFFFFFFF;
                    return false;
                }
            }
            return true;
        }
    }
}
