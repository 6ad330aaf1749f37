using aw.dpa.protocol.v2;
using Fenrerix.Common.Targets.Intelligence;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Fenrerix.Tests;

public class IntelligenceFormatterTests
{
    private readonly IntelligenceFormatter formatter = new(TestHost.Decorator(), NullLogger<IntelligenceFormatter>.Instance);

    private Events Format(params Dictionary<string, string>[] records) => Events.Parser.ParseFrom(formatter.Format(records));

    [Fact]
    public void AppEventBecomesOneTypedProtobufEvent()
    {
        var events = Format(new Dictionary<string, string>
        {
            ["event_type"] = "apps",
            ["event_name"] = "Application Exit",
            ["trigger_time"] = "1700000000250",
            ["up_time_millis"] = "7000",
            ["create_time"] = "1700000000000",
            ["guid"] = "6f9619ff-8b86-d011-b42d-00cf4fc964ff",
            ["memory_usage_percent"] = "12.5",
            ["is_present"] = "true",
            ["ipv4_addresses"] = "10.0.0.1,,10.0.0.2",
            ["transfer_bytes"] = "42",
            ["dot11_frequency"] = "2.4",
            ["empty"] = "",
            ["entity_operation"] = "delete",
        });

        var e = Assert.Single(events.Event);
        Assert.Equal("apps", e.Type);
        Assert.Equal(1700000000, e.Timestamp.Seconds);
        Assert.Equal(250000000, e.Timestamp.Nanos);
        Assert.False(e.Attribute.ContainsKey("trigger_time"));
        Assert.False(e.Attribute.ContainsKey("event_type"));
        Assert.False(e.Attribute.ContainsKey("empty"));
        Assert.Equal("Application Exit", e.Attribute["event_name"].FieldString);
        Assert.Equal(7000, e.Attribute["up_time_millis"].FieldLong);
        Assert.Equal(1700000000, e.Attribute["create_time"].FieldDateTime.Seconds);
        Assert.Equal(ValueField.ValueOneofCase.FieldUUID, e.Attribute["guid"].ValueCase);
        Assert.Equal(12.5, e.Attribute["memory_usage_percent"].FieldDouble);
        Assert.True(e.Attribute["is_present"].FieldBoolean);
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, e.Attribute["ipv4_addresses"].FieldStringList.Value);
        Assert.Equal(42, e.Attribute["transfer_bytes"].FieldInteger);
        Assert.Equal(2.4f, e.Attribute["dot11_frequency"].FieldFloat);
        Assert.Equal(11, e.Attribute["os_major"].FieldInteger);
        Assert.Equal(OperationType.Delete, e.EntityExt.Operation);
        Assert.NotNull(e.EventExt.EventId);
    }

    [Fact]
    public void InventoryTypesGetPutAndNoEventIdOthersGetPost()
    {
        var events = Format(
            new Dictionary<string, string> { ["event_type"] = "asset_info" },
            new Dictionary<string, string> { ["event_type"] = "device_network_adapter" },
            new Dictionary<string, string> { ["event_type"] = "services", ["entity_operation"] = "DELETE" });

        Assert.All(events.Event.Take(2), e =>
        {
            Assert.Null(e.EventExt);
            Assert.Equal(OperationType.Put, e.EntityExt.Operation);
        });
        Assert.Equal(OperationType.Post, events.Event[2].EntityExt.Operation);
        Assert.NotNull(events.Event[2].EventExt);
    }

    [Fact]
    public void EmptyBatchIsNoBytesAndABadTimeFailsTheBatch()
    {
        Assert.Empty(formatter.Format([]));
        Assert.Throws<InvalidOperationException>(() => Format(new Dictionary<string, string> { ["event_type"] = "apps", ["end_time"] = "soon" }));
    }
}
