/*
 * Holds the lowercase attribute keys of device and app records as string constants. Most constants
 * are the key itself, while the GPU keys are built from a prefix plus an index digit.
 */
namespace Fenrerix.Common.Targets.Intelligence;

/// <summary>
/// Attribute keys of device and app records. The formatter lowercases keys before it compares them,
/// so these values stay lowercase.
/// </summary>
public static class AttributeNames
{
    public const string BatteryStatusChargeRate = "battery_status_charge_rate";
    public const string BatteryStatusDischargeRate = "battery_status_discharge_rate";
    public const string BatteryStatusRemainingCapacity = "battery_status_remaining_capacity";
    public const string ConnectDuration = "connect_duration";
    public const string DNSDuration = "dns_duration";
    public const string DOMContentLoadDuration = "dom_content_load_duration";
    public const string DOMProcessingDuration = "dom_processing_duration";
    public const string DiskIOBytesSec = "disk_io_bytes_sec";
    /// <summary>
    /// The key ends in mbytes, not in the MBs of the constant's name.
    /// </summary>
    public const string DiskTotalFreeSpaceMBs = "disk_total_free_space_mbytes";
    public const string DiskTotalReadFrequency = "disk_total_read_frequency";
    public const string DiskTotalWriteFrequency = "disk_total_write_frequency";
    /// <summary>
    /// The prefix is the base of the numbered keys, so GpuNamePrefix + "1" gives gpu_name1. Only
    /// indexes 0 to 2 have constants.
    /// </summary>
    public const string GpuNamePrefix = "gpu_name";
    public const string GpuName0 = GpuNamePrefix + "0";
    public const string GpuName1 = GpuNamePrefix + "1";
    public const string GpuName2 = GpuNamePrefix + "2";
    /// <summary>
    /// Uses the same scheme as the name keys, so index 2 gives gpu_usage_percentage2.
    /// </summary>
    public const string GpuUsagePrefix = "gpu_usage_percentage";
    public const string GpuUsagePercentage0 = GpuUsagePrefix + "0";
    public const string GpuUsagePercentage1 = GpuUsagePrefix + "1";
    public const string GpuUsagePercentage2 = GpuUsagePrefix + "2";
    public const string HasProblem = "has_problem";
    public const string IsPresent = "is_present";
    public const string LoadDuration = "load_duration";
    /// <summary>
    /// The key is memory_committed_bytes_in_use, with the spelling of the value rather than the
    /// constant's name.
    /// </summary>
    public const string MemoryCommitedBytesInUse = "memory_committed_bytes_in_use";
    public const string MemoryPagingFileUsage = "memory_paging_file_usage";
    /// <summary>
    /// MemoryUsagePercent and MemoryUsagePercentage are two distinct keys, and a record key matches
    /// only one of them.
    /// </summary>
    public const string MemoryUsagePercent = "memory_usage_percent";
    public const string MemoryUsagePercentage = "memory_usage_percentage";
    public const string NetworkInterfaceBytesSec = "network_interface_bytes_sec";
    public const string NetworkInterfacePacketsInboundErrors = "network_interface_packets_inbound_errors";
    public const string NetworkInterfacePacketsOutboundErrors = "network_interface_packets_outbound_errors";
    public const string PackageName = "package_name";
    public const string ProblemCode = "problem_code";
    public const string ProcessCount = "process_count";
    public const string ProcessName = "process_name";
    /// <summary>
    /// The four processor total-time values drop the second "total" in their names, so idle gives
    /// processor_total_idle_time.
    /// </summary>
    public const string ProcessorTotalIdleTotalTime = "processor_total_idle_time";
    public const string ProcessorTotalPrivilegedTotalTime = "processor_total_privileged_time";
    public const string ProcessorTotalProcessorTotalTime = "processor_total_processor_time";
    public const string ProcessorTotalUserTotalTime = "processor_total_user_time";
    public const string ProcessorUsagePercentage = "processor_usage_percentage";
    public const string RedirectDuration = "redirect_duration";
    public const string RequestDuration = "request_duration";
    public const string ResponseDuration = "response_duration";
    public const string ThermalZoneInformationZoneTemperature = "thermal_zone_information_zone_temperature";
    public const string TlsDuration = "tls_duration";
    public const string TotalLoadDuration = "total_load_duration";
    public const string TransferBytes = "transfer_bytes";
    public const string UnloadDuration = "unload_duration";
    public const string User = "user";
}
