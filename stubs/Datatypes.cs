// Stand-in for the agent host's SDK: datatype metadata and the datatypes the plug-in names, each with a stable id made from its name.
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Metadata;

namespace Torritix.GalveVex.Metadata
{
    public interface IMetadataProvider<out T>
    {
        T Metadata { get; }
    }

    public sealed record CollectionDatatypeMetadata(DatatypeId DatatypeId, string Name);

    public static class CollectionMetadataHelper
    {
        public static CollectionDatatypeMetadata CreateMetadata(Type datatype) =>
            new(new DatatypeId { Value = NameGuid.Of(datatype.FullName!) }, datatype.Name);
    }
}

namespace Torritix.GalveVex.Datatypes
{
    public abstract class CollectionDatatype : IMetadataProvider<CollectionDatatypeMetadata>
    {
        public CollectionDatatypeMetadata Metadata => CollectionMetadataHelper.CreateMetadata(GetType());
    }

    public sealed class BuiltInDisplayInfo : CollectionDatatype;
    public sealed class BluetoothDynamicInfo : CollectionDatatype;
    public sealed class CpuDynamicData : CollectionDatatype;
    public sealed class LANDynamicData : CollectionDatatype;
    public sealed class MemoryDynamicInfo : CollectionDatatype;
    public sealed class OSSystemPerf : CollectionDatatype;
    public sealed class SmartDynamicInfo : CollectionDatatype;
    public sealed class WLANDynamicData : CollectionDatatype;
    public sealed class OperatingSystemInfo : CollectionDatatype;
    public sealed class SystemInformation : CollectionDatatype;
    public sealed class MonitorInfo : CollectionDatatype;
    public sealed class MemoryStaticInfo : CollectionDatatype;
    public sealed class LogicalDriveDynamicInfo : CollectionDatatype;
    public sealed class LogicalDriveStaticInfo : CollectionDatatype;
    public sealed class DimmInfo : CollectionDatatype;
    public sealed class SecurityProductInfo : CollectionDatatype;
    public sealed class DriverInfo : CollectionDatatype;
    public sealed class PhysicalDiskStaticInfo : CollectionDatatype;
    public sealed class PhysicalDiskDynamicInfo : CollectionDatatype;
    public sealed class CableInfo : CollectionDatatype;
    public sealed class DiagnosticPerformanceEvent : CollectionDatatype;
    public sealed class BsodEvent : CollectionDatatype;
    public sealed class SmartNvmeInfo : CollectionDatatype;
    public sealed class ApplicationCrashEvent : CollectionDatatype;
    public sealed class WWANData : CollectionDatatype;
    public sealed class WWANStaticData : CollectionDatatype;
    public sealed class WWANDynamicData : CollectionDatatype;
    public sealed class FanData : CollectionDatatype;
    public sealed class ThermalInfo : CollectionDatatype;
    public sealed class PowerPlan : CollectionDatatype;
    public sealed class BatteryDynamicData : CollectionDatatype;
    public sealed class ChargerDynamicInfo : CollectionDatatype;
    public sealed class EpsaLog : CollectionDatatype;
    public sealed class VideoAdapterInfo : CollectionDatatype;
    public sealed class CpuStaticInfo : CollectionDatatype;
    public sealed class OsRestartShutdownInfo : CollectionDatatype;
    public sealed class OsBootInfo : CollectionDatatype;
    public sealed class SystemboardInfo : CollectionDatatype;
    public sealed class SmartStaticInfo : CollectionDatatype;
    public sealed class BatteryStaticData : CollectionDatatype;
    public sealed class BatteryAnalyticsData : CollectionDatatype;
    public sealed class BluetoothStaticInfo : CollectionDatatype;
    public sealed class LANStaticData : CollectionDatatype;
    public sealed class WLANStaticData : CollectionDatatype;
    public sealed class PowerBiosLog : CollectionDatatype;
    public sealed class ProgressBiosLog : CollectionDatatype;
    public sealed class ThermalBiosLog : CollectionDatatype;
    public sealed class BiosLedBiosLog : CollectionDatatype;
    public sealed class NvidiaGraphicDynamicInfo : CollectionDatatype;
    public sealed class NvidiaGraphicStaticInfo : CollectionDatatype;
    public sealed class AmdGraphicDynamicInfo : CollectionDatatype;
    public sealed class AmdGraphicStaticInfo : CollectionDatatype;
    public sealed class LidState : CollectionDatatype;
    public sealed class LidStateChangeEvent : CollectionDatatype;
    public sealed class PowerSource : CollectionDatatype;
    public sealed class PowerSourceChangeEvent : CollectionDatatype;
    public sealed class SuspendResumeEvent : CollectionDatatype;
    public sealed class ModernStandbyData : CollectionDatatype;
    public sealed class ServiceStatus : CollectionDatatype;
    public sealed class FreefallSensorReading : CollectionDatatype;
    public sealed class WERBsodEvent : CollectionDatatype;
    public sealed class BiosEventData : CollectionDatatype;
}
