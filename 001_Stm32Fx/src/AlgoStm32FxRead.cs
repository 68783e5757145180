/*
 * Read operation that fills each slice with one DMA block read through AlgoJtagDesignStm32Fx. The
 * address comes from the base address and page size given at construction plus the slice offset.
 */
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;

namespace Stm32Fx
{
    [Serializable]
    public class AlgoStm32FxRead : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _api;
        private AlgoStm32FxParameters _params;

        /// <summary>
        /// Serves as SliceSize and also as the multiplier from slice offset to byte offset, so
        /// setting SliceSize changes the addresses read.
        /// </summary>
        private long _pageSize;
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }
        private bool _enabled = true;
        /// <summary>
        /// Base address added to every slice's byte offset.
        /// </summary>
        private uint _memStartAddr;

        public AlgoStm32FxRead(IAlgoFpgaApi api, AlgoStm32FxParameters parameters, long pageSize, UInt32 startAddress)
        {
            _api = api;
            _params = parameters;
            _pageSize = pageSize;
            _memStartAddr = startAddress;
        }

        public void Read(IMultiSlice dataSlice)
        {
            MbApiResponse apiResponse;
            UInt32 startAddress;
            // Example: base 0x08000000, page size 0x4000 and SliceOffset 3 give 0x0800C000; the
            // cast to UInt32 keeps only the low 32 bits of the sum.
            startAddress = (UInt32)(_memStartAddr + dataSlice.SliceOffset * _pageSize);

            // Reads dataSlice.Length bytes straight into dataSlice.Data; a failed response throws
            // JtagReadError instead of returning.
            apiResponse = _params.AlgoJtagDesignStm32Fx.ReadBlockDma(startAddress, (int)(dataSlice.Length), dataSlice.Data);
            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.JtagReadError, apiResponse.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
            throw new NotImplementedException();
        }
        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }


        public bool Optional
        {
            get { return true; }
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
            get { return "Read"; }
        }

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
