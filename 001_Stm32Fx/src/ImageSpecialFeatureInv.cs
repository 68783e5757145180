/*
 * Image feature that writes a 16-bit value followed by its bitwise complement as four bytes, each
 * half low byte first, and reads back only the first two bytes.
 */
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using System;

namespace Stm32Fx
{
    public class ImageSpecialFeatureInv : ImageSpecialFeature
    {
        public ImageSpecialFeatureInv() : base((ushort)0, Stm32FRegisters.OPT_BASE, 4)
        {
        }

        public ImageSpecialFeatureInv(object defaultValue, long startByteOffset, long byteLength) : base(defaultValue, startByteOffset, byteLength)
        {
        }

        protected override DataBuffer GetData(object newValue)
        {
            ushort value = (ushort)newValue;
            ushort valueInv = (ushort)~value;
            // For example, 0x1234 gives the bytes 0x34, 0x12, 0xCB, 0xED.
            return new DataBuffer(StartByteOffset, new byte[] { (byte)(value), (byte)(value >> 8), (byte)(valueInv), (byte)(valueInv >> 8) });
        }

        public override void SetValue(byte[] newValue)
        {
            if (newValue.Length != this.ByteLength)
                throw new ArgumentException("new value must be same as byte length");
            else
                this.Value = (newValue[1] << 8 | newValue[0]);
        }

    }
}
