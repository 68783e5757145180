/*
 * Empty class for the F42x algorithm; its constructor does nothing.
 */
namespace Stm32Fx.AlgoStm32F42x
{
    class AlgoStm32F42x
    {
        public AlgoStm32F42x()
        {

        }
    }
}
