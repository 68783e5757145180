/*
 * Verify operation that checks each slice in two steps sharing one offset. BeginWrite starts a DMA
 * verify of the slice and EndWrite waits for it. A failure in either step throws VerifyFailed.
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
    public class AlgoStm32FxVerify : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoStm32FxParameters _params;
        private long _pageSize;
        /// <summary>
        /// Set in BeginWrite and read in EndWrite, so the two calls for a slice must come in that
        /// order with no other slice's BeginWrite in between.
        /// </summary>
        private uint _startOffset; 

        private IAlgoFpgaApi _api;
        private bool _enabled = true;

        public AlgoStm32FxVerify(IAlgoFpgaApi api, AlgoStm32FxParameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;
            SliceSize = writePageSize;
        }

        public string Name { get { return "Verify"; } }

        public bool ModifiesDevice { get { return false; } }

        public long SliceSize { get { return _pageSize; } set { _pageSize = value; } }

        public void BeginWrite(IMultiSlice slice)
        {
            // No base address is added here, unlike in AlgoStm32FxRead; for example, SliceOffset 2
            // with SliceSize 0x4000 gives 0x8000.
            _startOffset = (uint)(slice.SliceOffset * SliceSize);

            // Only starts the compare; its outcome is checked in EndWrite.
            MbApiResponse apiResult = _params.AlgoJtagDesignStm32Fx.StartVerifyBlockDma(_startOffset, (uint)slice.Length);
            if (apiResult.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFailed, apiResult.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits using the same offset and length that BeginWrite used.
            MbApiResponse apiResult = _params.AlgoJtagDesignStm32Fx.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (apiResult.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFailed, apiResult.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        { }

        public void EndRange(int[] rangeCrcs)
        { }

        public void EndRange()
        {
            throw new NotImplementedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return true; } }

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
