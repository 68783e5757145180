namespace Stm32Fx
{
    /// <summary>
    /// Region indexes of AlgoStm32F405, in the order its Init adds the regions.
    /// </summary>
    public enum MemoryRegionKeys
    {
        Flash = 0,
        Otp = 1,
        OtpLock = 2,
        OptionBytes = 3
    }
}
