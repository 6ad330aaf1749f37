/*
 * Plain data shapes. One holds an access token read from the JSON property "access_token". The
 * other holds a deployment id plus configuration, auth and WebSocket event-proxy hosts and paths
 * as strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace Fenrerix.Common.Targets.Intelligence.Config;

[ExcludeFromCodeCoverage]
public class IntelligenceAccessToken
{
    [Newtonsoft.Json.JsonProperty("access_token")]
    public string Token { get; set; }
}

[ExcludeFromCodeCoverage]
public class IntelligenceDeployments
{
    public string DeploymentId { get; set; }
    public string ConfigHost { get; set; }
    public string DpaAuthHost { get; set; }
    public string DpaAuthPath { get; set; }
    // WebSockets specific
    public string DpaEventProxyHost { get; set; }
    public string DpaEventProxyPath { get; set; }
}
