/*
 * Option-byte program switch, where Enabled stores 0xFF and Disabled stores 0x00.
 */
using System.ComponentModel;

namespace Stm32Fx
{
    public enum OptionBytesProgramFlag
    {
        [Description("Enabled")] Enabled = 0xFF,
        [Description("Disabled")] Disabled = 0x00
    }
}
