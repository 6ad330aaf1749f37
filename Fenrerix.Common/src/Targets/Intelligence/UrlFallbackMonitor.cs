using System.Net;
using Microsoft.Extensions.Logging;

namespace Fenrerix.Common.Targets.Intelligence;

/// <summary>
/// Watches each connection attempt of the Intelligence client. An attempt that got no response or
/// a 401 ends with the client's token and deployment cache cleared, so the next attempt reads the
/// tokens and looks the deployment up again.
/// </summary>
public class UrlFallbackMonitor
{
    private readonly IEventProxy eventProxy;
    private readonly ILogger logger;
    private string? currentAttempt;
    private bool attemptFailed;

    public UrlFallbackMonitor(string deploymentEndpoint, IEventProxy eventProxy, ILogger logger)
    {
        CurrentDeploymentEndpoint = deploymentEndpoint;
        this.eventProxy = eventProxy;
        this.logger = logger;
    }

    public string CurrentDeploymentEndpoint { get; }

    public void StartConnectionAttempt(string attemptName)
    {
        currentAttempt = attemptName;
        attemptFailed = false;
    }

    public void HandleResponse(HttpResponseMessage? response)
    {
        if (response == null || response.StatusCode == HttpStatusCode.Unauthorized)
        {
            attemptFailed = true;
        }
    }

    public void EndConnectionAttempt()
    {
        if (attemptFailed)
        {
            logger.LogWarning("{attempt} failed; the tokens and the deployment are read again on the next attempt.", currentAttempt);
            eventProxy.ResetTokenCache();
        }

        currentAttempt = null;
        attemptFailed = false;
    }
}
