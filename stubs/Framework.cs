// Stand-in for the programming host's framework: the driver base class, the settings and
// attribute types, the logger and the exception that a driver uses. No such host is here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoPhy.FpgaDesign;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    /// <summary>
    /// A driver: the settings its constructor assigns, the FPGA API and DUT id the host hands in,
    /// and the operations and regions its Init builds.
    /// </summary>
    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public int NumUserPages { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public string FootNotes { get; set; }

        [ProcessAttributes("Job Process:", "0 programs, 1 runs the driver's second variant", typeof(JobProcessType))]
        public Enum JobProcessEnum { get; set; } = JobProcessType.Program;

        [ProcessAttributes("Erase / Blank Check:", "Erase and blank check before programming", typeof(JobBceProcessEraseBlankCheck))]
        public Enum JobBceProcessEnum { get; set; } = JobBceProcessEraseBlankCheck.DoNotPerformBce;

        public IAlgoFpgaApi FpgaApi { get; set; }
        public int DutId { get; set; }
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IOperation> PreRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PreRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);
        public abstract string CollectDeviceInfo();
        public abstract bool DoContinuityTest();
        public abstract bool DoEmptySocketTest();

        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 16) | (uint)((version & 0xFF) << 8 | (algoTypeVersion & 0xF) << 4 | (algoFlavor & 0xF));
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        private static List<string> SplitList(string list)
        {
            return list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Asks each operation of the lists to validate itself; valid when none reported an error.
        /// </summary>
        protected static bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IOperation>[] lists)
        {
            foreach (IOperation operation in lists.SelectMany(list => list))
            {
                operation.Validate(errors);
            }
            return errors.Count == 0;
        }
    }

    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze design, VhdlMB3_V03Api api)
        {
            api.LoadByteCode(design.GetByteCode());
        }
    }
}

namespace AlgoPhy.FpgaDesign
{
    public class AlgoVersioning
    {
        public AlgoVersioning(string design)
        {
        }
    }
}

namespace AlgoFoundation
{
    public enum ManufacturerList
    {
        Stm
    }

    public enum JobProcessType
    {
        Program = 0,
        SecondVariant = 1
    }

    public enum JobBceProcessEraseBlankCheck
    {
        DoNotPerformBce = 0,
        EraseOnlyAllRegions = 1,
        BlankCheckEnabledRegions = 2,
        BlankCheckAfterEraseAllRegions = 3
    }

    public enum ConfigurationAccess
    {
        ReadOnly,
        ReadWrite
    }

    public enum ConfigurationPresentation
    {
        Decimal,
        Hex
    }

    /// <summary>
    /// The data of one transfer: the slices from SliceOffset on, Length bytes in Data.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string family)
        {
        }
    }

    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string category = null,
            ConfigurationPresentation presentation = ConfigurationPresentation.Decimal)
        {
        }
    }

    /// <summary>
    /// Marks a user setting of the job; its value is one of EnumType's.
    /// </summary>
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string name, string description, Type enumType)
        {
            Name = name;
            EnumType = enumType;
        }

        public string Name { get; }
        public Type EnumType { get; }
    }
}

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        IllegalParameters,
        GeneralAlgoCriticalError,
        ResourceNotAvailable,
        InvalidOperation,
        OperationFailed,
        AlgorithmFailure,
        VerifyFailed,
        JtagReadError,
        ProgramFailed
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorCodes Code { get; }
    }
}

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
