// Stand-in for the programming host's part: it loads a driver, hands it the stand-in programmer
// and runs the operation queue of a job over the regions' data. No such host is here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Algorithm;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using DataIO.Viper.DriverInterface.FileParser;
using ViperExceptions;

namespace DataIO.Viper.Host
{
    /// <summary>
    /// One transfer that spans a whole region.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(long numberOfSlices, byte[] data)
        {
            NumberOfSlices = numberOfSlices;
            Data = data;
        }

        public long SliceOffset
        {
            get { return 0; }
        }

        public long NumberOfSlices { get; }

        public long Length
        {
            get { return Data.Length; }
        }

        public byte[] Data { get; }
    }

    public class DriverHost
    {
        public DriverHost(Type driverType, VhdlMB3_V03Api api)
        {
            Driver = (BaseAlgo)Activator.CreateInstance(driverType);
            Api = api;
        }

        public BaseAlgo Driver { get; }
        public VhdlMB3_V03Api Api { get; }
        /// <summary>The user's image per region index.</summary>
        public Dictionary<int, byte[]> Images { get; } = new Dictionary<int, byte[]>();
        /// <summary>The bytes the last read job read, per region index.</summary>
        public Dictionary<int, byte[]> ReadData { get; } = new Dictionary<int, byte[]>();
        public string Message { get; private set; }
        public string DeviceInfo { get; private set; }

        public bool Load(int dutId = 1)
        {
            Driver.DutId = dutId;
            Driver.FpgaApi = Api;
            Driver.Init();
            Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
            return Driver.Validate(ref errors);
        }

        /// <summary>
        /// Runs the driver's queue for the job between PowerUp and PowerDown; an exception ends the
        /// job as failed, with its message in Message.
        /// </summary>
        public bool Run(ExecutionFlowType flow, params int[] enabledRegions)
        {
            Message = null;
            try
            {
                Queue<DriverOperation> queue = ((IDriverOperationQueue)Driver).ConstructOperationQueue(flow, enabledRegions);
                Driver.PowerUp.Run();
                try
                {
                    foreach (DriverOperation step in queue)
                    {
                        Console.WriteLine("  step {0} {1} [{2}]", step.OperationType, step.Operation?.Name, string.Join(",", step.EnabledRegions));
                        RunStep(step);
                        Console.WriteLine("  pass");
                    }
                }
                finally
                {
                    Driver.PowerDown.Run();
                }
                return true;
            }
            catch (Exception e)
            {
                Message = e is ViperException viper ? $"{viper.Code}: {e.Message}" : e.Message;
                Console.WriteLine("  failed: {0}", Message);
                return false;
            }
            finally
            {
                DeviceInfo = Driver.CollectDeviceInfo();
            }
        }

        /// <summary>
        /// The ImageSpecialFeature properties of a region, by name.
        /// </summary>
        public static Dictionary<string, ImageSpecialFeature> Features(MemoryRegionV4 region)
        {
            return region.GetType().GetProperties()
                .Where(property => typeof(ImageSpecialFeature).IsAssignableFrom(property.PropertyType))
                .ToDictionary(property => property.Name, property => (ImageSpecialFeature)property.GetValue(region));
        }

        private void RunStep(DriverOperation step)
        {
            if (step.Operation is IRun run)
            {
                run.Run();
                return;
            }
            foreach (int index in step.EnabledRegions)
            {
                MemoryRegionV4 region = Driver.MemoryRegions[index];
                List<IOperation> operations = step.OperationType == DriverOperationType.BlankCheckAll ? region.BlankCheckOperation : region.Operations;
                foreach (IOperation operation in operations.Where(operation => operation.Enabled && Runs(step.OperationType, operation)))
                {
                    if (operation is IProduceDataV3 producer)
                    {
                        Read(index, region, producer);
                    }
                    else
                    {
                        Write(index, region, (IConsumeDataV3)operation);
                    }
                }
            }
        }

        private static bool Runs(DriverOperationType type, IOperation operation)
        {
            switch (type)
            {
                case DriverOperationType.BlankCheckAll:
                case DriverOperationType.WriteAll:
                    return operation is IConsumeDataV3;
                case DriverOperationType.ProgramRegions:
                    return operation is IConsumeDataV3 && operation.ModifiesDevice;
                case DriverOperationType.VerifyRegions:
                    return operation is IConsumeDataV3 && !operation.ModifiesDevice;
                case DriverOperationType.Read:
                    return operation is IProduceDataV3;
                default:
                    // EraseAll: these regions hold no erase operation
                    return false;
            }
        }

        private void Write(int index, MemoryRegionV4 region, IConsumeDataV3 consumer)
        {
            if (consumer.ModifiesDevice && region is IRegionValidation validation)
            {
                Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
                validation.Validate(ref errors);
                if (errors.Count > 0)
                {
                    throw new InvalidOperationException($"{region.Name} is not valid");
                }
            }
            if (consumer.ModifiesDevice && !consumer.Validate(new Collection<DriverValidationError>()))
            {
                throw new InvalidOperationException($"{consumer.Name} is not valid");
            }
            byte[] data = consumer is IRepeatDataV3 blankCheck ? Repeat(blankCheck.RepeatData, Length(region)) : Image(index, region);
            MultiSlice slice = new MultiSlice(region.NumSlices, data);
            Api.SetTransfer(region.StartAddress, data);
            consumer.BeginRange(region, 0);
            consumer.BeginWrite(slice);
            consumer.EndWrite(slice);
            consumer.EndRange(new int[0]);
        }

        private void Read(int index, MemoryRegionV4 region, IProduceDataV3 producer)
        {
            MultiSlice slice = new MultiSlice(region.NumSlices, new byte[Length(region)]);
            producer.BeginRange(region, 0);
            producer.Read(slice);
            ReadData[index] = slice.Data;
            if (AlgoBound(region))
            {
                foreach (ImageSpecialFeature feature in Features(region).Values)
                {
                    feature.SetValue(slice.Data.Skip((int)(feature.StartByteOffset - region.StartAddress)).Take((int)feature.ByteLength).ToArray());
                }
            }
        }

        /// <summary>
        /// The user's image padded with the fill byte, or for a region bound to its features, their bytes.
        /// </summary>
        private byte[] Image(int index, MemoryRegionV4 region)
        {
            byte[] image = Repeat(new[] { region.RepeatData }, Length(region));
            if (AlgoBound(region))
            {
                foreach (ImageSpecialFeature feature in Features(region).Values)
                {
                    DataBuffer buffer = feature.DataBuffer;
                    buffer.Data.CopyTo(image, buffer.Offset - region.StartAddress);
                }
            }
            else if (Images.TryGetValue(index, out byte[] file))
            {
                Array.Copy(file, image, Math.Min(file.Length, image.Length));
            }
            return image;
        }

        private static bool AlgoBound(MemoryRegionV4 region)
        {
            return region.RegionFeatures.TryGetValue("IsDataAlgoBound", out string value) && value == "true";
        }

        private static long Length(MemoryRegionV4 region)
        {
            return region.NumSlices * region.SliceSizeBytes;
        }

        private static byte[] Repeat(byte[] pattern, long length)
        {
            byte[] data = new byte[length];
            for (long i = 0; i < length; i++)
            {
                data[i] = pattern[i % pattern.Length];
            }
            return data;
        }
    }
}
