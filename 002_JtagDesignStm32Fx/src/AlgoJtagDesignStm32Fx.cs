/*
 * Drives a soft processor's command mailbox: parameters go into fixed 32-bit word offsets through
 * `_api`, a command code written to the command word starts the job, and the status word is polled
 * until it reports completion. Single-word commands wait inside the call, while write and verify
 * block DMA only start the job and `WaitBlockDma` collects its result. Every method reads and
 * writes the same offsets through one `_api`, so overlapping calls would overwrite each other's
 * parameters and results. `GetByteCode` supplies the processor image that runs on the other side
 * of this mailbox.
 */
using AlgoBase;
using AlgoPhy;
using System;
using System.Text;
using System.Threading;

namespace JtagDesignStm32Fx {
    public class AlgoJtagDesignStm32Fx : IMicroBlaze {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Byte offsets of 32-bit mailbox words, spaced 4 apart; the device also reuses the
        /// parameter and data words to report results.
        /// </summary>
        public class MbRegister {
            /// <summary>
            /// Polled for completion: 0 means done, 1 means a failed DMA job in the block methods,
            /// and `WaitCommandExecution` treats values above 0xFFFF as still busy.
            /// </summary>
            public const uint MB_STATUS_WORD = 0;
            public const uint MB_COMMAND_WORD = 4;
            public const uint MB_DATA_LENGTH = 8;
            public const uint MB_ADDRESS = 12;
            public const uint MB_DATA = 16;
            public const uint MB_INTERFACE_DATA_MSB_FIRST = 20;
            public const uint MB_PROGRAMMING_DELAY = 24;

            public const uint MB_PARAM_A = 48;
            public const uint MB_PARAM_B = 52;
            public const uint MB_PARAM_C = 56;
            public const uint MB_PARAM_D = 60;
            public const uint MB_PARAM_E = 64;
            public const uint MB_PARAM_F = 68;

            public const uint MB_DATA_ONE = 72;
            public const uint MB_DATA_TWO = 76;
            public const uint MB_DATA_THREE = 80;
            public const uint MB_DATA_FOUR = 84;
            public const uint MB_DATA_FIFE = 88;
            public const uint MB_DATA_SIX = 92;

            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
            public const uint HS_CODE3 = 0xE1000000;
        }
        /// <summary>
        /// Codes written to `MB_COMMAND_WORD`; writing the code must come after the parameters,
        /// because it is what starts the job.
        /// </summary>
        public class MbCommands {
            public const uint INIT = 1;
            public const uint WRITE_MEM = 2;
            public const uint READ_MEM = 3;
            public const uint COMP_MEM = 4;
            public const uint WRITE32 = 5;
            public const uint READ32 = 6;

            public const uint READ_DMA = 16;
            public const uint WRITE_DMA = 17;
            public const uint VERIFY_DMA = 18;

            public const uint IDCODE_RD = 80;
            public const uint ENTER_DEBUG_MODE = 85;
        }

        public class AP_REGS {
            public const uint CSW = 0x00;
            public const uint TAR = 0x01;
            public const uint DRW = 0x03;
        }

        /// <summary>
        /// The single transport for mailbox reads and writes and for the host side of read DMA.
        /// </summary>
        readonly VhdlMB3_V03Api _api;
        public AlgoJtagDesignStm32Fx(VhdlMB3_V03Api api) {
            _api = api;
        }
        /// <summary>
        /// Comes from `ResourceManager.GetObject`, so it is null if the resource cannot be found.
        /// </summary>
        public byte[] GetByteCode() {
            return Properties.Resources.VJtagStm32Fx;
        }
        /// <summary>
        /// Works in two phases and returns 0 only on success. A nonzero command word after about
        /// 100 ms is returned at once as the failure value. `timeout` counts polls, not
        /// milliseconds.
        /// </summary>
        public uint WaitCommandExecution(int timeout = 10000) {
            uint dwValue = 1;
            //wait execution
            for (int i = 0; i < 100; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (dwValue == 0) break;
                Thread.Sleep(1);
            }
            if (dwValue != 0) {
                return dwValue;
            }
            // The first 101 polls spin without sleeping, so short jobs end fast. If the status
            // stays at 0x10000 for all 10000 polls, 0x10000 is returned and callers report
            // failure.
            for (int i = 0; i < timeout; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (dwValue <= 0xFFFF) break;
                if (i > 100) Thread.Sleep(1);
            }

            return dwValue;
        }
        /// <summary>
        /// True means the wait ended with a nonzero status, which marks failure everywhere else in
        /// this class.
        /// </summary>
        public bool SetupInterface(bool dataMsbFirst) {
            //setup interface
            uint dwValue = dataMsbFirst ? 1u : 0u;
            _api.MBWriteMemory(dwValue, MbRegister.MB_INTERFACE_DATA_MSB_FIRST);
            _api.MBWriteMemory(MbCommands.INIT, MbRegister.MB_COMMAND_WORD);
            dwValue = WaitCommandExecution();
            return dwValue != 0;
        }
        /// <summary>
        /// Same return convention as `SetupInterface`: true marks a nonzero status.
        /// </summary>
        public bool EnterDebugMode() {
            _api.MBReadMemory(MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(MbCommands.ENTER_DEBUG_MODE, MbRegister.MB_COMMAND_WORD);
            uint dwValue = WaitCommandExecution();
            return dwValue != 0;
        }
        /// <summary>
        /// `fillReads` goes to the device unchanged in `PARAM_B`.
        /// </summary>
        public MbApiResponseData ReadMem(uint address, uint fillReads = 0) {
            MbApiResponseData response = new MbApiResponseData {
                Fail = false
            };
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(fillReads, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.READ_MEM, MbRegister.MB_COMMAND_WORD);

            uint dwStatus = WaitCommandExecution();
            // Read even when the command failed, so `ResponseValue` then holds whatever was left
            // in `DATA_ONE`.
            response.ResponseValue = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
            // `BitConverter` uses host byte order; on a little-endian host, 0x12345678 becomes 78
            // 56 34 12.
            response.ResponseData = BitConverter.GetBytes(response.ResponseValue);
            if (dwStatus != 0) {
                response.Fail = true;
            }
            return response;
        }
        /// <summary>
        /// Has the device compare the masked word at `address` with `expected`, allowing
        /// `dwMaxRetries` attempts, and reads the chip's value back from `DATA_ONE`.
        /// </summary>
        public MbApiResponseData CompareMem(uint address, uint expected, uint mask, uint dwMaxRetries) {
            MbApiResponseData response = new MbApiResponseData {
                Fail = false
            };
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(dwMaxRetries, MbRegister.MB_PARAM_D);
            _api.MBWriteMemory(MbCommands.COMP_MEM, MbRegister.MB_COMMAND_WORD);

            uint dwStatus = WaitCommandExecution();
            response.ResponseValue = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
            response.ResponseData = BitConverter.GetBytes(response.ResponseValue);
            if (dwStatus != 0) {
                response.Fail = true;
                // Status 1, or a small retry budget, is reported as a mismatch and any other
                // status as a time-out. With expected 0xAB, mask 0xFF and chip value 0x1CD, the
                // message shows 0x000000AB against 0x000000CD.
                if (dwStatus == 1 || dwMaxRetries <= 5) {
                    response.ResponseString = $"..CompareMem() Verify Error, expected: 0x{expected & mask:X8}, from Chip: 0x{response.ResponseValue & mask:X8}";
                } else {
                    response.ResponseString = $"..CompareMem() Time-out Error, from Chip status: 0x{dwStatus:X8}";
                }
            }
            return response;
        }
        /// <summary>
        /// Does not use `WaitCommandExecution`. It polls only the status word, up to 100 times, and
        /// returns true if it never reads 0.
        /// </summary>
        public bool WriteMem(uint address, uint data) {
            uint dwValue = 1;

            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.WRITE_MEM, MbRegister.MB_COMMAND_WORD);

            for (int i = 0; i < 100; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (dwValue == 0) break;
                Thread.Sleep(1);
            }
            return dwValue != 0;
        }
        /// <summary>
        /// Same protocol as `WriteMem` with a separate command code. It allows up to 1000 polls,
        /// about ten times longer.
        /// </summary>
        public bool Write32(uint address, uint data) {
            uint dwValue = 1;

            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.WRITE32, MbRegister.MB_COMMAND_WORD);

            for (int i = 0; i < 1000; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (dwValue == 0) break;
                Thread.Sleep(1);
            }
            return dwValue != 0;
        }
        /// <summary>
        /// Address and length are written and the command issued before the host transfer starts,
        /// so the device already knows what to send. `length` is cast to uint, so a negative value
        /// becomes a very large length.
        /// </summary>
        public MbApiResponse ReadBlockDma(uint startAddress, int length, byte[] data) {
            uint dwValue = 0;
            MbApiResponse response = new MbApiResponse {
                Fail = false,
                ResponseString = "Read operation in progress"
            };
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.READ_DMA, MbRegister.MB_COMMAND_WORD);

            _api.StartReadDmaTransfer(data, length);

            // 0 ends with pass and 1 with failure. After about 200 ms, any other value is left for
            // the time-out check below.
            for (int i = 0; i < 200; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (dwValue == 0) {
                    response.ResponseString = "pass";
                    response.Fail = false;
                    break;
                } else if (dwValue == 1) {
                    response.ResponseString = "Read Fail";
                    response.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            // Only a status above 1 can remain here, because 0 and 1 break out of the loop with
            // their result already set.
            if (dwValue > 1) {
                response.ResponseString = string.Format("Read TimeOut Fail - Value:0x{0:X}", dwValue);
                response.Fail = true;
            }
            return response;
        }
        /// <summary>
        /// Returns at once with `Fail` false while the device is still writing; the real outcome
        /// comes from `WaitBlockDma`.
        /// </summary>
        public MbApiResponse StartWriteBlockDma(uint startAddress, uint length, uint progDelay) {
            MbApiResponse response = new MbApiResponse {
                Fail = false,
                ResponseString = "Program operation in progress"
            };
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(progDelay, MbRegister.MB_PROGRAMMING_DELAY);
            _api.MBWriteMemory(MbCommands.WRITE_DMA, MbRegister.MB_COMMAND_WORD);
            return response;
        }
        /// <summary>
        /// Like the write start, this only launches the job; `WaitBlockDma` must follow.
        /// </summary>
        public MbApiResponse StartVerifyBlockDma(uint startAddress, uint length) {
            MbApiResponse response = new MbApiResponse {
                Fail = false,
                ResponseString = "Verify operation in progress"
            };
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.VERIFY_DMA, MbRegister.MB_COMMAND_WORD);
            return response;
        }
        /// <summary>
        /// Allows up to 10000 polls, at least about 10 s, for the job started by either start
        /// method.
        /// </summary>
        public MbApiResponse WaitBlockDma(uint startAddress, uint length) {
            uint dwValue = 0;
            MbApiResponse response = new MbApiResponse {
                Fail = true,
                ResponseString = "DMA Operation in Progress"
            };
            for (int i = 0; i < 10000; i++) {
                dwValue = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (dwValue == 0) {
                    response.ResponseString = "pass";
                    response.Fail = false;
                    break;
                } else if (dwValue == 1) {
                    // On failure the device leaves its report in `PARAM_C` to `PARAM_F` (actual,
                    // expected, address, mask), overwriting parameters the caller set for earlier
                    // commands.
                    uint actual = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    uint expected = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);

                    response.ResponseString = string.Format("Operation Fail - Expected:0x{0:X8}, Actual:0x{1:X8}, Address:0x{2:X8}, Mask:0x{3:X8}", expected, actual, address, mask);
                    response.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            // On time-out the same four words are read so the message shows how far the job got.
            if (dwValue > 1) {
                uint actual = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                uint expected = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                uint address = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                uint mask = _api.MBReadMemory(MbRegister.MB_PARAM_F);

                response.ResponseString = string.Format("TimeOut Fail - Expected:0x{0:X8}, Actual:0x{1:X8}, Address:0x{2:X8}, Mask:0x{3:X}", expected, actual, address, mask);
                response.Fail = true;
            }
            return response;
        }
    }
}
