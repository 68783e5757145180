// Stand-in for the programming host's driver interface: operations, regions, the operation queue,
// image special features and the device-info containers. No such host is here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
    }

    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// Takes the region's data from the host: BeginRange, BeginWrite and EndWrite per multi-slice,
    /// then EndRange.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
    }

    /// <summary>
    /// Hands the region's data to the host: BeginRange, then Read per multi-slice.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
    }

    public enum ExecutionFlowType
    {
        AutomaticExecution,
        ManualExecution
    }

    public enum DriverOperationType
    {
        RunOperation,
        Erase,
        BlankCheckAll,
        EraseAll,
        WriteAll,
        ProgramRegions,
        VerifyRegions,
        Read
    }

    /// <summary>
    /// One step of a job: an operation to run, or a kind of transfer over the enabled regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType operationType, IOperation operation = null, params int[] enabledRegions)
        {
            OperationType = operationType;
            Operation = operation;
            EnabledRegions = enabledRegions;
        }

        public DriverOperationType OperationType { get; }
        public IOperation Operation { get; }
        public int[] EnabledRegions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class EmptyAttribute
    {
    }

    public class DriverMap<TKey, TFirst, TSecond>
    {
        public DriverMap(TKey key, TFirst first, TSecond second)
        {
            Key = key;
            First = first;
            Second = second;
        }

        public TKey Key { get; }
        public TFirst First { get; }
        public TSecond Second { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    public class DataBuffer
    {
        public DataBuffer(long offset, byte[] data)
        {
            Offset = offset;
            Data = data;
        }

        public long Offset { get; }
        public byte[] Data { get; }
    }

    /// <summary>
    /// A value the driver builds region bytes from, at StartByteOffset of the memory map.
    /// </summary>
    public abstract class ImageSpecialFeature
    {
        private readonly object _defaultValue;

        protected ImageSpecialFeature(object defaultValue, long startByteOffset, long byteLength)
        {
            _defaultValue = defaultValue;
            Value = defaultValue;
            StartByteOffset = startByteOffset;
            ByteLength = byteLength;
        }

        public object Value { get; set; }
        public long StartByteOffset { get; }
        public long ByteLength { get; }

        /// <summary>
        /// The bytes of the current value; GetData gets the value in the type of the default value.
        /// </summary>
        public DataBuffer DataBuffer
        {
            get { return GetData(Convert.ChangeType(Value, _defaultValue.GetType())); }
        }

        protected abstract DataBuffer GetData(object newValue);

        public abstract void SetValue(byte[] newValue);
    }
}

namespace DataIO.Viper.DriverInterface.FileParser
{
    public interface IRegionValidation
    {
        bool Validate(ref Collection<DriverValidationError> errors);
    }
}

namespace DataIO.Viper.DriverBase
{
    public class Attribute<T>
    {
        public Attribute(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace DataIO.Viper.DriverBase.Algorithm
{
    /// <summary>
    /// A consumer that is handed RepeatData repeated over the region, such as a blank check.
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSize, long repeatLength, byte repeatData, long optimalTransferSize,
            bool optional, long startAddress, IDictionary<string, string> slicedDict)
        {
            Name = name;
            NumSlices = numSlices;
            SliceSizeBytes = sliceSize;
            RepeatData = repeatData;
            StartAddress = startAddress;
            RegionFeatures = slicedDict;
        }

        public string Name { get; }
        public long NumSlices { get; }
        public long SliceSizeBytes { get; }
        /// <summary>The fill byte of the region's image.</summary>
        public byte RepeatData { get; }
        public long StartAddress { get; }
        public IDictionary<string, string> RegionFeatures { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
        public List<IOperation> BlankCheckOperation { get; } = new List<IOperation>();
    }
}
