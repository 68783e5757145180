/*
 * Power-up step: sets the starting level of eight pins, then raises Vio and Vcc to VioVoltage and
 * VccVoltage. Both voltages are 3.3 V unless they are changed after construction. It then pulses
 * EX18 high, low and high again and finally reads EX5.
 */
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Stm32Fx
{
    [Serializable]
    public class AlgoStm32FxPowerUp : IRun
    {
        /// <summary>
        /// Both default to 3.3 in the constructor; set them before Run to use another level.
        /// </summary>
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }
        private bool _enabled = true;
        private readonly VhdlMB3_V03Api _api;
        private AlgoStm32FxParameters _parameters;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoStm32FxPowerUp(VhdlMB3_V03Api api, AlgoStm32FxParameters parameter)
        {
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;

            _api = api;
            _parameters = parameter;
        }

        public void Run()
        {
            // Every pin level is set before either supply comes up.
            _api.SetPin("EX17", false); // TP2
            _api.SetPin("EX9", false);  // TP1
            _api.SetPin("EX5", false);  // TP4

            _api.SetPin("EX13", true);  // TP29
            _api.SetPin("EX10", false); // TP12
            _api.SetPin("EX18", false); // TP3

            _api.SetPin("EX11", true);  // TP32
            _api.SetPin("EX12", true);  // TP33

            // Vio is raised before Vcc, and each is followed by a 50 ms wait.
            _api.VioPowerUp(VioVoltage);
            Thread.Sleep(50);
            _api.VccPowerUp(VccVoltage);
            Thread.Sleep(50);

            //NRST pulse
            _api.SetPin("EX18", true);
            // EX18 goes low right after going high, stays low for 10 ms, then goes high again for
            // 10 ms before EX5 is read.
            _api.SetPin("EX18", false);
            Thread.Sleep(10);
            _api.SetPin("EX18", true);
            Thread.Sleep(10);
            _api.ReadPin("EX5");//TP4, NRST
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
            get { return "Power Up"; }
        }

        /// <summary>
        /// Reports true, unlike AlgoStm32FxPowerDown.
        /// </summary>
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
