using Fenrerix.Common.Utils;
using Fenrerix.MacOS.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Fenrerix.Tests;

public class DeviceFactsTests
{
    [Fact]
    public void DeviceFactsComeFromThisHostAndFallBackWhereTheMacToolsAreMissing()
    {
        // sw_vers is missing here: the version is the placeholder, which counts as below 14.
        Assert.Equal("0.0.0", new FenrerixVersionUtils(NullLogger<FenrerixVersionUtils>.Instance).GetOSVersion());

        new EventDecorationAttributesGetter(NullLogger<EventDecorationAttributesGetter>.Instance).GetDecoration(out var attributes);
        Assert.Equal(Environment.MachineName, attributes.DeviceName);
        Assert.True(attributes.MemoryBytes > 0);
        Assert.Equal(("11.0.1", "11", "0"), (attributes.OSVersion, attributes.OSMajorVersion, attributes.OSMinorVersion));

        var timeLog = new DeviceEventsTimeLog(NullLogger<DeviceEventsTimeLog>.Instance);
        Assert.True(timeLog.GetBootTime(out var bootTime));
        Assert.InRange((long)bootTime, 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.False(timeLog.GetShutdownTime(out _));

        Assert.False(new Sysctl(NullLogger<Sysctl>.Instance).TryGetStringValue("kern.osversion", out var osVersion));
        Assert.Equal("Not Available", osVersion);
    }
}
