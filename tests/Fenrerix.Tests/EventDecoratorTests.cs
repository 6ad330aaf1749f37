using Xunit;

namespace Fenrerix.Tests;

public class EventDecoratorTests
{
    private static Dictionary<string, string> Decorate(Dictionary<string, string> record)
    {
        TestHost.Decorator().Decorate(record);
        return record;
    }

    [Fact]
    public void DurationIsKeptOnlyForForegroundHangAndUnresponsive()
    {
        foreach (var name in new[] { "Application Foreground", "Application Hang", "Application Unresponsive" })
        {
            Assert.Equal("5", Decorate(new() { ["event_name"] = name, ["duration_millis"] = "5" })["duration_millis"]);
        }

        Assert.False(Decorate(new() { ["event_name"] = "Application Exit", ["duration_millis"] = "5" }).ContainsKey("duration_millis"));
        Assert.False(Decorate(new() { ["duration_millis"] = "5" }).ContainsKey("duration_millis"));
    }

    [Fact]
    public void EmptyPublisherBecomesNotAvailableAndMissingStaysMissing()
    {
        Assert.Equal("Not Available", Decorate(new() { ["publisher"] = "" })["publisher"]);
        Assert.False(Decorate(new()).ContainsKey("publisher"));
    }

    [Fact]
    public void StackTraceIsTrimmedForSystemCrashOnly()
    {
        var trace = new string('x', 1500);
        Assert.Equal(1000, Decorate(new() { ["event_name"] = "System Crash", ["stack_trace"] = trace })["stack_trace"].Length);
        Assert.Equal(1500, Decorate(new() { ["event_name"] = "Application Crash", ["stack_trace"] = trace })["stack_trace"].Length);
    }

    [Fact]
    public void UserIsRemovedFromSleepAndWake()
    {
        Assert.False(Decorate(new() { ["event_name"] = "Sleep", ["user"] = "bob" }).ContainsKey("user"));
        Assert.False(Decorate(new() { ["event_name"] = "Wake", ["user"] = "bob" }).ContainsKey("user"));
        Assert.Equal("bob", Decorate(new() { ["event_name"] = "Logon", ["user"] = "bob" })["user"]);
    }

    [Fact]
    public void AppNamesComeFromThePathAndLoseTheirExtension()
    {
        var app = Decorate(new() { ["event_type"] = "apps", ["app_path"] = "/Applications/Foo.APP/Contents/MacOS/Foo", ["application"] = "Foo.app" });
        Assert.Equal("Foo.APP", app["name"]);
        Assert.Equal("Foo", app["application"]);

        var tool = Decorate(new() { ["event_type"] = "apps", ["app_path"] = "/usr/bin/tool", ["application"] = ".app" });
        Assert.Equal("tool", tool["name"]);
        Assert.Equal(".app", tool["application"]);

        Assert.False(Decorate(new() { ["event_type"] = "services", ["app_path"] = "/usr/bin/tool" }).ContainsKey("name"));
    }

    [Fact]
    public void DeviceDetailsAndEmailFollowTheEventType()
    {
        var app = Decorate(new() { ["event_type"] = "apps" });
        Assert.Equal("macos", app["platform"]);
        Assert.Equal("user@example.com", app["enrolled_user_email"]);
        Assert.True(app.ContainsKey("processor") && app.ContainsKey("physical_memory_bytes"));

        var asset = Decorate(new() { ["event_type"] = "asset_info" });
        Assert.Equal("user@example.com", asset["enrolled_user_email"]);
        Assert.False(asset.ContainsKey("processor"));

        Assert.False(Decorate(new() { ["event_type"] = "services" }).ContainsKey("enrolled_user_email"));
    }
}
