/*
 * Turns a batch of flat string dictionaries into one serialized protobuf Events message. Format
 * creates one Event per dictionary. ProcessEvent sets the event's timestamp from trigger_time.
 * ProcessEventAttributes runs the decorator and routes each non-empty field to the event type, the
 * entity operation or a typed attribute. FieldWithNameValue chooses the attribute's value type
 * from the lower-cased key name. The Add*Value helpers parse the string into that type.
 * PrintEventsInfo logs every built event before the message is serialized.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using aw.dpa.protocol.v2;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Fenrerix.Common.Targets.Intelligence.NetworkAttributeName;
using Formatting = Newtonsoft.Json.Formatting;

namespace Fenrerix.Common.Targets.Intelligence;

public class IntelligenceFormatter : ITargetFormatter
{
    /// <summary>
    /// Keys are lower-cased before they are compared, so all of these tags are matched in lower
    /// case. The whole-key tags must equal the key. The underscore fragments are matched as a
    /// suffix or substring in FieldWithNameValue.
    /// </summary>
    private const string EventType = "event_type";
    private const string EventOperation = "entity_operation";
    private const string TimeStamp = "_timestamp";
    private const string OsMajor = "os_major";
    private const string OsMinor = "os_minor";
    private const string ReturnCode = "return_code";
    private const string GuidTag = "guid";
    private const string TimeTag = "_time";
    private const string Millis = "_millis";
    private const string Value = "_value";
    private const string Bytes = "_bytes";
    private const string Percentage = "_percentage";
    /// <summary>
    /// On Windows these divide raw _millis and _time values; on other platforms _millis is kept as
    /// is and _time is read as milliseconds.
    /// </summary>
    private const Int32 WindowsDurationMillisMultiplicationFactor = 1000000;
    private const Int32 WindowsTriggerTimeMultiplicationFactor = 1000000000;

    public IntelligenceFormatter(
        IEventDecorator eventDecorator,
        ILogger<IntelligenceFormatter> logger)
    {
        this.eventDecorator = eventDecorator;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the serialized bytes of one Events message holding an Event for each input
    /// dictionary, in input order. The dictionaries are changed in place: trigger_time is removed
    /// and the decorator may edit them.
    /// </summary>
    public byte[] Format(IEnumerable<Dictionary<string, string>> data)
    {
        // Enumerates the input only once, reusing it when it is already an array.
        var events = data as Dictionary<string, string>[] ?? data.ToArray();
        if (!events.Any())
        {
            // An empty batch gives an empty byte array with no log output.
            return Array.Empty<byte>();
        }

        var collection = new Events();

        foreach (var deviceEvent in events)
        {
            ProcessEvent(collection, deviceEvent);
        }

        // Logging runs on the finished collection, before serialization.
        PrintEventsInfo(collection);

        return collection.ToByteArray();
    }

    /// <summary>
    /// Packs the 16 bytes from Guid.ToByteArray into two 64-bit halves. The bytes are read as four
    /// 32-bit words in machine byte order: words 0 and 1 form Hi (word 0 high), and words 2 and 3
    /// form Lo (word 2 high).
    /// </summary>
    private static UUIDWrapper ToProtobufGuid(Guid guid)
    {
        byte[] bytes = guid.ToByteArray();

        return new UUIDWrapper
        {
            Lo = ((UInt64)BitConverter.ToUInt32(bytes, 8)) << 32 | BitConverter.ToUInt32(bytes, 12),
            Hi = ((UInt64)BitConverter.ToUInt32(bytes, 0) << 32 | BitConverter.ToUInt32(bytes, 4))
        };
    }

    /// <summary>
    /// Adds the new Event to the collection first, then fills it in. Timestamp and attributes are
    /// set before the event-id decision, because that decision reads the Type that
    /// ProcessEventAttributes sets.
    /// </summary>
    private void ProcessEvent(
        Events collection,
        Dictionary<string, string> deviceEvent)
    {
        var dataPoint = new Event();

        collection.Event.Add(dataPoint);

        // trigger_time is Unix epoch milliseconds; for example, 1700000000000 becomes
        // 2023-11-14T22:13:20Z. A non-numeric value makes long.Parse throw, which aborts the whole
        // Format call.
        if (deviceEvent.TryGetValue("trigger_time", out var strTriggerTime))
        {
            dataPoint.Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(strTriggerTime)).ToTimestamp();
            // Removed so that the attribute loop does not also store it as an attribute.
            deviceEvent.Remove("trigger_time");
        }
        else
        {
            // With no trigger_time, the event is stamped with the time of formatting.
            dataPoint.Timestamp = DateTime.UtcNow.ToTimestamp();
        }

        ProcessEventAttributes(deviceEvent, dataPoint);

        // No need to generate eventId for asset_info, device_network_adapter and device_hardware
        if (dataPoint.Type is not "asset_info" and not "device_network_adapter" and not "device_hardware")
        {
            // Events with no event_type field also reach here and get a fresh random id.
            var eventExtension = new EventExtension
            {
                EventId = ToProtobufGuid(Guid.NewGuid())
            };
            dataPoint.EventExt = eventExtension;
            logger.LogDebug("EventID = {Hi} {Lo}", eventExtension.EventId.Hi, eventExtension.EventId.Lo);
        }
    }

    /// <summary>
    /// The decorator runs before enumeration, so any fields it adds or changes are formatted like
    /// the caller's own.
    /// </summary>
    private void ProcessEventAttributes(Dictionary<string, string> items, Event dataPoint)
    {
        eventDecorator.Decorate(items);

        foreach (var field in items)
        {
            // Null or empty values are dropped entirely. This applies to event_type and
            // entity_operation as well, so an empty value leaves those unset.
            if (string.IsNullOrEmpty(field.Value))
            {
                continue;
            }

            // Keys are lower-cased with the invariant culture, and the attribute map is keyed by
            // this lower-cased name. Two input keys that differ only in case map to the same
            // attribute key.
            var fieldName = field.Key.ToLower(CultureInfo.InvariantCulture);

            if (fieldName == EventOperation)
            {
                // Both this branch and an asset_info or device_network_adapter event_type write
                // EntityExt. Whichever comes later in dictionary enumeration order wins.
                AddEventOperation(field.Value, dataPoint);
            }
            else if (fieldName == EventType)
            {
                AddEventType(fieldName, dataPoint, field);
            }
            else
            {
                // The value type depends only on the name; see FieldWithNameValue.
                var dataField = FieldWithNameValue(fieldName, field.Value);
                dataPoint.Attribute.Add(fieldName, dataField);
            }
        }
    }

    /// <summary>
    /// The name argument is only used for logging. An event_type of asset_info or
    /// device_network_adapter also sets a Put entity operation.
    /// </summary>
    private void AddEventType(string name, Event dataPoint, KeyValuePair<string, string> field)
    {
        dataPoint.Type = field.Value;
        logger.LogDebug("{Name} = (string) {Value}", name, field.Value);

        if (field.Value == "asset_info" || field.Value == "device_network_adapter")
        {
            var entityExtension = new EntityExtension
            {
                Operation = OperationType.Put
            };
            dataPoint.EntityExt = entityExtension;
        }
    }

    /// <summary>
    /// Only the exact lower-case string "delete" gives Delete; every other non-empty value,
    /// including "Delete", gives Post.
    /// </summary>
    private void AddEventOperation(string operationStr, Event dataPoint)
    {
        logger.LogDebug("Add operation {operation}", operationStr);

        var operationType = OperationType.Post;
        if (operationStr == "delete")
        {
            operationType = OperationType.Delete;
        }

        var entityExtension = new EntityExtension
        {
            Operation = operationType
        };
        dataPoint.EntityExt = entityExtension;
    }

    /// <summary>
    /// The first matching branch wins, so order decides the type. The exact-name lists are checked
    /// first, then the fragment rules in this order: _value, gpu-name prefix, _millis suffix, _time
    /// suffix, _timestamp, _bytes, _percentage. For example, "boot_time_value" becomes a double,
    /// not a timestamp. When parsing fails the field is still returned: numeric and boolean helpers
    /// leave a zero or false, while guid, _millis and _timestamp helpers leave no value set.
    /// </summary>
    private ValueField? FieldWithNameValue(string name, string value)
    {
        // Returns null only for an empty name; callers never pass one, because keys come from a
        // dictionary.
        if (string.IsNullOrEmpty(name))
        {
            logger.LogDebug("Invalid null name string.");
            return null;
        }

        var dataField = new ValueField();

        if (name == GuidTag)
        {
            AddGuidValue(name, value, dataField);
        }
        else if (name == OsMajor || name == OsMinor || name == ReturnCode
                 || name == AttributeNames.NetworkInterfacePacketsInboundErrors
                 || name == AttributeNames.NetworkInterfacePacketsOutboundErrors
                 || name == AttributeNames.ProcessCount
                 || name == AttributeNames.ProblemCode || name == AttributeNames.TransferBytes
                 || name == Dot11Rssi || name == Dot11SignalNoise || name == Dot11SignalQuality
                 || name == Dot11Channel)
        {
            AddIntValue(name, value, dataField);
        }
        // processor_usage
        else if (name == AttributeNames.ProcessorTotalUserTotalTime || name == AttributeNames.ProcessorTotalIdleTotalTime
                 || name == AttributeNames.ProcessorTotalPrivilegedTotalTime
                 || name == AttributeNames.ProcessorTotalProcessorTotalTime
                 || name == AttributeNames.DiskTotalReadFrequency || name == AttributeNames.DiskTotalWriteFrequency
                 || name == AttributeNames.DiskTotalFreeSpaceMBs || name == AttributeNames.MemoryCommitedBytesInUse
                 || name == AttributeNames.MemoryPagingFileUsage || name == AttributeNames.MemoryUsagePercent
                 || name == AttributeNames.ThermalZoneInformationZoneTemperature
                 || name == AttributeNames.BatteryStatusChargeRate || name == AttributeNames.BatteryStatusDischargeRate
                 || name == AttributeNames.BatteryStatusRemainingCapacity
                 || name == AttributeNames.DiskIOBytesSec || name == AttributeNames.NetworkInterfaceBytesSec
                 || name == AttributeNames.TotalLoadDuration || name == AttributeNames.RedirectDuration
                 || name == AttributeNames.DNSDuration || name == AttributeNames.ConnectDuration
                 || name == AttributeNames.TlsDuration || name == AttributeNames.RequestDuration
                 || name == AttributeNames.ResponseDuration || name == AttributeNames.DOMProcessingDuration
                 || name == AttributeNames.DOMContentLoadDuration || name == AttributeNames.LoadDuration
                 || name == AttributeNames.UnloadDuration
                 || name.StartsWith(AttributeNames.GpuUsagePrefix)
                 || name == Ipv4GwAvgResp || name == Ipv4GwPacketLossRate || name == Ipv6GwAvgResp
                 || name == Ipv6GwPacketLossRate
                 || name == Ipv4WanDnsAvgResp || name == Ipv4WanDnsPacketLossRate || name == Ipv6WanDnsAvgResp
                 || name == Ipv6WanDnsPacketLossRate)
        {
            AddDoubleValue(name, value, dataField);
        }
        else if (name == Ipv4Enabled || name == Ipv4DhcpEnabled || name == Ipv6Enabled || name == Ipv6DhcpEnabled
                 || name == DriverProblem
                 || name == AttributeNames.IsPresent || name == AttributeNames.HasProblem)
        {
            AddBooleanValue(name, value, dataField);
        }
        else if (name == Dot11Frequency)
        {
            AddFloatValue(name, value, dataField);
        }
        else if (name == L2RxAvgBps || name == L2TxAvgBps || name == L2RxLinkSpeedBitsPs || name == L2TxLinkSpeedBitsPs)
        {
            AddBytesValue(name, value, dataField);
        }
        else if (name == Ipv4Addresses || name == Ipv4DnsServers || name == Ipv4Gateways
                 || name == Ipv6Addresses || name == Ipv6DnsServers || name == Ipv6Gateways
                 || name == Dot11AvailableModes || name == Dot11BssAvailableModes || name == Dot11BssWpsModes)
        {
            AddStringListValue(name, value, dataField);
        }
        else if (name.Contains(Value))
        {
            // Any key containing "_value" is a double, even if it also ends in _millis or _time.
            AddDoubleValue(name, value, dataField);
        }
        // gpu_name
        else if (name.StartsWith(AttributeNames.GpuNamePrefix))
        {
            dataField.FieldString = value;
        }
        else if (name.EndsWith(Millis))
        {
            // For example, a key "uptime_millis" with value "2500000000" gives 2500 on Windows and
            // 2500000000 elsewhere.
            AddMillisValue(name, value, dataField);
        }
        else if (name.EndsWith(TimeTag))
        {
            // Checked before the _timestamp rule, so "x_timestamp_time" is read by the _time
            // handler.
            AddTimeTagValue(name, value, dataField);
        }
        else if (name.Contains(TimeStamp))
        {
            AddTimeStampValue(name, value, dataField);
        }
        else if (name.Contains(Bytes))
        {
            // A _bytes key reaches this only if it matched none of the lists above.
            AddBytesValue(name, value, dataField);
        }
        else if (name.Contains(Percentage))
        {
            AddDoubleValue(name, value, dataField);
        }
        else
        {
            // Catch-all: the value is kept verbatim as a string.
            dataField.FieldString = value;
            logger.LogDebug("{Name} = (string) {Value}", name, dataField.FieldString);
        }

        return dataField;
    }

    private void AddStringListValue(string name, string value, ValueField dataField)
    {
        // "a,,b" yields ["a","b"], and entries are not trimmed, so "a, b" keeps " b" with its
        // space. A value of only commas gives an empty list.
        var values = value.Split(',', StringSplitOptions.RemoveEmptyEntries);
        dataField.FieldStringList = new StringListWrapper();
        dataField.FieldStringList.Value.AddRange(values);
        logger.LogDebug("{Name} = (StringList) {Value}", name, dataField.FieldStringList.ToString());
    }

    private void AddMillisValue(string name, string value, ValueField dataField)
    {
        if (!long.TryParse(value, out var millis))
        {
            logger.LogError(
                "Invalid numeric _millis value. Ignored and not added to protobuf {Name} = {Value}",
                name,
                value
            );
            return;
        }

        // A value that does not parse leaves the field with no value set.
        dataField.FieldLong = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? (millis / WindowsDurationMillisMultiplicationFactor) : millis;
        logger.LogDebug("{Name} = (int64) {Value}", name, dataField.FieldLong);
    }

    /// <summary>
    /// A numeric value is split into seconds and nanos; any other text is parsed as a date; if
    /// neither works the method throws, which aborts the whole batch.
    /// </summary>
    private void AddTimeTagValue(string name, string value, ValueField dataField)
    {
        var timeStamp = DateTime.UtcNow;

        // The DateTime.UtcNow stamp only creates the Timestamp object; both of its parts are then
        // overwritten.
        if (long.TryParse(value, out var epochTime))
        {
            dataField.FieldDateTime = timeStamp.ToTimestamp();
            var epochTimestamp = dataField.FieldDateTime;
            // On Windows the number is split at 10^9: 1700000000123456789 gives Seconds 1700000000
            // and Nanos 123456789. Elsewhere it is split at 10^3 as milliseconds: 1700000000123
            // gives Seconds 1700000000 and Nanos 123000000.
            epochTimestamp.Seconds =
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? (epochTime / WindowsTriggerTimeMultiplicationFactor) : (epochTime / 1000);
            epochTimestamp.Nanos = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? (int)(epochTime % WindowsTriggerTimeMultiplicationFactor)
                : (int)((epochTime % 1000) * 1000000);
            logger.LogDebug(
                "{Name} = (Timestamp) seconds (INT64) = {Seconds} nanos (INT32) = {Nanos}",
                name,
                epochTimestamp.Seconds,
                epochTimestamp.Nanos
            );
        }
        else if (DateTime.TryParse(value, out timeStamp))
        {
            // DateTime.TryParse uses the current culture. A parsed time without a zone is treated
            // as local time when it is converted to UTC.
            dataField.FieldDateTime = timeStamp.ToUniversalTime().ToTimestamp();
            var timestamp = dataField.FieldDateTime;
            logger.LogDebug(
                "{Name} = (Timestamp) seconds (INT64) = {Seconds} nanos (INT32) = {Nanos}",
                name,
                timestamp.Seconds,
                timestamp.Nanos
            );
        }
        else
        {
            logger.LogError(
                "Invalid numeric value. added to protobuf with default values {Name} = {Value}",
                name,
                value
            );
            // The exception leaves ProcessEvent and Format, so no bytes are produced for the
            // batch.
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Same as AddTimeTagValue except that numbers are always milliseconds on every platform, and
    /// unparseable text only logs and leaves the field empty instead of throwing.
    /// </summary>
    private void AddTimeStampValue(string name, string value, ValueField dataField)
    {
        var timeStamp = DateTime.UtcNow;
        if (long.TryParse(value, out var epochTime))
        {
            dataField.FieldDateTime = timeStamp.ToTimestamp();
            var epochTimestamp = dataField.FieldDateTime;
            // For example, 1700000000500 gives Seconds 1700000000 and Nanos 500000000.
            epochTimestamp.Seconds = epochTime / 1000;
            epochTimestamp.Nanos = (int)((epochTime % 1000) * 1000000);
            logger.LogDebug(
                "{Name} = (Timestamp) seconds (INT64) = {Seconds}  nanos (INT32) = {Nanos}",
                name,
                epochTimestamp.Seconds,
                epochTimestamp.Nanos
            );
        }
        else if (DateTime.TryParse(value, out timeStamp))
        {
            dataField.FieldDateTime = timeStamp.ToUniversalTime().ToTimestamp();
            var timestamp = dataField.FieldDateTime;
            logger.LogDebug(
                "{Name} = (Timestamp) seconds (INT64) = {Seconds}  nanos (INT32) = {Nanos}",
                name,
                timestamp.Seconds,
                timestamp.Nanos
            );
        }
        else
        {
            logger.LogError(
                "Invalid hexa numeric value. Ignored and not added to protobuf {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddGuidValue(string name, string value, ValueField dataField)
    {
        if (Guid.TryParse(value, out var guid))
        {
            // Uses the same Hi/Lo packing as the event ids.
            dataField.FieldUUID = ToProtobufGuid(guid);
            logger.LogDebug("{Name} = (UUID) {Val}", name, guid);
        }
        else
        {
            logger.LogError(
                "Invalid guid value. Ignored and not added to protobuf {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddIntValue(string name, string value, ValueField dataField)
    {
        // The default is set first, so a failed parse still yields an integer field of 0. Values
        // outside the Int32 range also fail.
        dataField.FieldInteger = 0;

        if (int.TryParse(value, out var numeric))
        {
            dataField.FieldInteger = numeric;
            logger.LogDebug("{Name} = (int32) {Value}", name, dataField.FieldInteger);
        }
        else
        {
            logger.LogError(
                "Invalid numeric os_major or os_minor or return_code value. added to protobuf with 0 value {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddBytesValue(string name, string value, ValueField dataField)
    {
        // L2 bps fields and _bytes keys share this Int64 handler; a failed parse stores 0.
        dataField.FieldLong = 0;

        if (long.TryParse(value, out var numeric))
        {
            dataField.FieldLong = numeric;
            logger.LogDebug("{Name} = (long) {Value}", name, dataField.FieldLong);
        }
        else
        {
            logger.LogError(
                "Invalid long value. added to protobuf with 0 value {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddDoubleValue(string name, string value, ValueField dataField)
    {
        // double.TryParse uses the current culture's number format, so decimal separators follow
        // the host locale. A failure stores 0.0.
        dataField.FieldDouble = 0.0;

        if (double.TryParse(value, out var decimalField))
        {
            dataField.FieldDouble = decimalField;
            logger.LogDebug("{Name} = (double) {Value}", name, dataField.FieldDouble);
        }
        else
        {
            logger.LogError(
                "Invalid double value. added to protobuf with 0 value {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddFloatValue(string name, string value, ValueField dataField)
    {
        // Only dot11_frequency reaches this handler; a failed parse stores 0.
        dataField.FieldFloat = 0f;

        if (float.TryParse(value, out var floatField))
        {
            dataField.FieldFloat = floatField;
            logger.LogDebug("{Name} = (float) {Value}", name, dataField.FieldFloat);
        }
        else
        {
            logger.LogError(
                "Invalid float value. added to protobuf with 0 value {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void AddBooleanValue(string name, string value, ValueField dataField)
    {
        // bool.TryParse accepts only "true" or "false", ignoring case and surrounding spaces. A
        // value such as "1" stores false.
        dataField.FieldBoolean = false;

        if (bool.TryParse(value, out var booleanField))
        {
            dataField.FieldBoolean = booleanField;
            logger.LogDebug("{Name} = (boolean) {Value}", name, dataField.FieldBoolean);
        }
        else
        {
            logger.LogError(
                "Invalid boolean value. added to protobuf with false value {Name} = {Value}",
                name,
                value
            );
        }
    }

    private void PrintEventsInfo(Events events)
    {
        // Skipping early avoids building the JSON dump when Information logging is off.
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        var stb = new StringBuilder($"Dequeued #{events.Event.Count} events from persistent queue: {Environment.NewLine}");

        var count = 1;
        foreach (var evt in events.Event.ToList())
        {
            // Each event's protobuf JSON text is re-parsed with Json.NET so that it can be written
            // indented. Sequence numbers start at 1.
            stb.AppendFormat(
                "Extended logging message sequence #{0}{1}{2}{1}", count, Environment.NewLine,
                JToken.Parse(evt.ToString()).ToString(Formatting.Indented)
            );
            count++;
        }

        logger.LogInformation("{AllMessages}", stb.ToString());
    }

    private readonly ILogger<IntelligenceFormatter> logger;
    /// <summary>
    /// Called once per event, before its fields are read, and may change that event's dictionary.
    /// </summary>
    private readonly IEventDecorator eventDecorator;
}
