/*
 * Serializable holder for the settings of the Stm32Fx programming algorithm: debug and job
 * identifiers, a back-reference to the AlgoStm32Fx instance, the JTAG design object, and device
 * addresses and identification values. The constructor sets only a few defaults, and every other
 * property starts at zero or false until the caller fills it in.
 */
using JtagDesignStm32Fx;
using System;

namespace Stm32Fx
{
    [Serializable]
    public class AlgoStm32FxParameters
    {
        /// <summary>
        /// Only these seven members get explicit values here, so OptionBytesDefaultValue1,
        /// OptionBytesMask1 and all address and ID properties remain zero.
        /// </summary>
        public AlgoStm32FxParameters()
        {
            AlgoRef = null;
            IsDebug = false;
            DutId = 0;
            JobProcess = 0;
            AlgoJtagDesignStm32Fx = null;
            ProgDelay = 20;
            // This is the same OPT_BASE address that ImageSpecialFeatureInv uses as its default
            // start offset.
            OptionBytesStartAddress = Stm32FRegisters.OPT_BASE;
        }

        public JtagDesignStm32Fx.AlgoJtagDesignStm32Fx AlgoJtagDesignStm32Fx;
        public uint ProgDelay;
        public uint OptionBytesStartAddress { get; set; }
        public uint OptionBytesDefaultValue1 { get; set; }
        public uint OptionBytesMask1 { get; set; }
        public AlgoStm32Fx AlgoRef { get; set; }
        public bool IsDebug { get; set; }
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        public bool DataMsbFirst { get; set; }
        public uint ApSelectInitVal { get; set; }
        public uint ApCswInitValue { get; set; }
        public uint NvicBaseAddress { get; set; }
        public uint DwtBaseAddress { get; set; }
        public uint FlashStartAddress { get; set; }
        public uint OtpStartAddress { get; set; }
        public uint OtpLockStartAddress { get; set; }
        public uint JtagId { get; set; }
        public uint McuIdRegister { get; set; }
        public uint McuId { get; set; }
        public uint McuFlashSizeRegister { get; set; }
        public uint McuFlashSize { get; set; }
        public uint McuUniqueDeviceIDReg0 { get; set; }
        public uint McuUniqueDeviceIDReg1 { get; set; }
        public uint McuUniqueDeviceIDReg2 { get; set; }
        public uint McuUniqueDeviceID0 { get; set; }
        public uint McuUniqueDeviceID1 { get; set; }
        public uint McuUniqueDeviceID2 { get; set; }
    }
}
