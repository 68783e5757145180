/*
 * Runs the flash blank check as a repeat-data operation, offering a 1024-byte buffer of 0xFF as
 * its repeat data and checking through the JTAG design's DMA calls. BeginRange stores the byte
 * offset of the range's first slice. BeginWrite starts the DMA for a slice and EndWrite waits for
 * it, both with that stored offset. A failed response from either call is thrown as an algorithm
 * failure carrying the response text.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

using AlgoFoundation;
using DataIO.Viper.DriverBase.Algorithm;
using DataIO.Logger;
using ViperExceptions;

namespace Stm32Fx
{
    [Serializable]
    public class AlgoStm32FxBlankCheck : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// pageSize only sets SliceSize; the buffer is always 1024 bytes, matching RepeatLength,
        /// whatever pageSize is.
        /// </summary>
        public AlgoStm32FxBlankCheck(AlgoPhy.IAlgoFpgaApi api, AlgoStm32FxParameters parameters, long pageSize)
        {
            _params= parameters;
            _api = api;
            enabled = true;

            _pageSize = pageSize;
            buffer = new byte[1024];
            int i = 0;
            // The foreach only counts iterations, while i indexes the array to set every byte to
            // 0xFF.
            foreach (var b in buffer)
            {
                buffer[i] = 0xFF;
                i++;
            }

        }
        AlgoStm32FxParameters _params;
        long _pageSize;
        /// <summary>
        /// Changed only in BeginRange; both DMA calls pass this same value for every slice of a
        /// range.
        /// </summary>
        uint _startOffset;
        IAlgoFpgaApi _api;
        private byte[] buffer;

        public bool Optional
        {
            get { return true; }
        }



        #region IoperationV3 Members
        bool enabled = true;
        public bool Enabled
        {
            set { enabled = value; }
            get { return enabled; }
        }
        public string Name
        {
            get { return "BlankCheck"; }
        }
        public bool ModifiesDevice
        {
            get { return false; }
        }
        #endregion

        #region ISliceOperationV3 Members
        public long SliceSize
        {
            get { return _pageSize; }
        }
        #endregion

        #region IRepeatDataV3 Members
        public long RepeatLength
        {
            get
            {
                // Fixed at 1024 to match the buffer length; the setters of both repeat properties
                // ignore any assigned value.
                return 1024L; 
            }

            set
            {
                // do please nothing
            }
        }
        public byte[] RepeatData
        {
            get
            {
                return this.buffer;
            }


            set
            {
                // do please nothing
            }
        }
        #endregion

        #region IcodeDataFile Members
        /// <summary>
        /// Synchronous Method.
        /// </summary>
        /// <param name="slice"></param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Starts the DMA check that EndWrite waits on, so the two calls go in pairs with the
            // same slice length.
            MbApiResponse response = _params.AlgoJtagDesignStm32Fx.StartVerifyBlockDma(_startOffset, (uint) slice.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.AlgorithmFailure, response.ResponseString);
            }
        }
        /// <summary>
        /// /// Synchronous Method
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            MbApiResponse response = _params.AlgoJtagDesignStm32Fx.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.AlgorithmFailure, response.ResponseString);
            }
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Converts a slice index into a byte offset within the region: index 3 with 1024-byte
            // slices gives 3072.
            _startOffset = (uint) (startSliceIndex * region.SliceSizeBytes);
        }
        public void EndRange(int[] rangeCrc)
        {
        }

        public void EndRange()
        {
        }

        #endregion


        #region IOperation Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion


        #region ITestableApi Members

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }







}
