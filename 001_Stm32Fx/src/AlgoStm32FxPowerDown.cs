/*
 * Power-down step: drives pins EX18 and EX10 low, then switches off Vcc and then Vio with a 50 ms
 * pause after each change. This is the reverse of the supply order in AlgoStm32FxPowerUp.
 */
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Stm32Fx
{
    [Serializable]
    public class AlgoStm32FxPowerDown : IRun
    {
        private bool _enabled;
        private readonly VhdlMB3_V03Api _api;

        private AlgoStm32FxParameters _parameters;
        public bool DeviceProgrammingSuccessful { get; set; }

        public AlgoStm32FxPowerDown(VhdlMB3_V03Api api, AlgoStm32FxParameters parameter)
        {
            _api = api;
            _enabled = true;
            _parameters = parameter;
        }

        public void Run()
        {
            // Both pins go low before any supply is removed.
            _api.SetPin("EX18", false);   // TP3
            _api.SetPin("EX10", false);  // TP12

            Thread.Sleep(50);

            // Vcc is switched off before Vio, the opposite of power-up, which raises Vio first.
            _api.VccPowerDown();
            Thread.Sleep(50);
            _api.VioPowerDown();
            Thread.Sleep(50);
        }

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
            get { return "Power Down"; }
        }

        /// <summary>
        /// Reports false, while AlgoStm32FxPowerUp reports true.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return false;

            }
        }

        public bool RunSerial
        {
            get
            {
                return false;
            }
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
