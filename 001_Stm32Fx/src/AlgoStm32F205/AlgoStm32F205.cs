/*
 * Empty class for the F205 algorithm; its constructor does nothing.
 */
namespace Stm32Fx.AlgoStm32F205
{
    class AlgoStm32F205
    {
        public AlgoStm32F205()
        {

        }
    }
}
