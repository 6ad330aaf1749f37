/*
 * Sends protobuf event batches and fetches this agent's remote configuration over HTTPS, using two
 * tokens in sequence. Each public call holds a one-slot semaphore for its whole run. Under it, the
 * call renews the auth JWT from the provider, which also rebuilds the deployment lookup URI from
 * the token's claims. It then resolves and caches the deployment's hosts, trades the auth JWT for
 * an access JWT, and sends its request with that access JWT as the bearer. The tokens, the URI and
 * the deployment are shared fields reused across calls until they expire or ResetTokenCache clears
 * them. Each HTTP response this class receives, with null standing for an exception, goes to the
 * UrlFallbackMonitor between StartConnectionAttempt and EndConnectionAttempt.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenrerix.Common.Options;
using Fenrerix.Common.Targets.Intelligence.Config;
using Fenrerix.Common.UemClient;
using Fenrerix.MacOS.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fenrerix.Common.Targets.Intelligence;

public class IntelligenceClient : IEventProxy, IFenrerixRemoteConfigProvider
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptions<IntelligenceOptions> options;
    private readonly IIntelligenceAuthTokenProvider intelligenceAuthTokenProvider;
    private readonly UrlFallbackMonitor urlFallbackMonitor;
    private readonly ILogger<IntelligenceClient> logger;
    /// <summary>
    /// Built once in the constructor and sent as the User-Agent on event posts only; config,
    /// deployment and token requests go without it.
    /// </summary>
    private readonly string userAgentInfo;
    /// <summary>
    /// Auth JWT from the provider. It supplies the deployment claims and is the assertion in the
    /// access-token exchange, so it must be set before that exchange runs.
    /// </summary>
    private JwtSecurityToken? jwtAuthToken;
    /// <summary>
    /// Access JWT used as the bearer for event and config posts. It is reused until its ValidTo
    /// falls before the current UTC time.
    /// </summary>
    private JwtSecurityToken? jwtAccessToken;
    /// <summary>
    /// Written only by CheckOrRenewIntelligenceAuthToken when it fetches a new auth token, and read
    /// afterwards as the deployment lookup address.
    /// </summary>
    private Uri? deploymentUri;
    /// <summary>
    /// Cached deployment hosts. Once set, they are returned without any request until
    /// ResetTokenCache clears them.
    /// </summary>
    private IntelligenceDeployments? intelligenceDeployments;

    /// <summary>
    /// Initial count 1, so SendEvent and GetConfig run one at a time and never read or renew the
    /// shared token and deployment fields concurrently.
    /// </summary>
    private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1);

    public IntelligenceClient(IHttpClientFactory httpClientFactory, IOptions<IntelligenceOptions> options, IIntelligenceAuthTokenProvider intelligenceAuthTokenProvider, IVersionUtils versionUtils, ILogger<IntelligenceClient> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.options = options;
        this.intelligenceAuthTokenProvider = intelligenceAuthTokenProvider;
        this.logger = logger;
        // Produces "Analytics/FENRERIX/<assembly version> platform/<OS platform>
        // platformVersion/<OS version>" as one space-separated string.
        this.userAgentInfo = $"Analytics/FENRERIX/{versionUtils.GetExecutingAssemblyVersion()} " +
                                    $"platform/{versionUtils.GetOSPlatform()} " +
                                    $"platformVersion/{versionUtils.GetOSVersion()}";
        // The monitor starts from the configured endpoint and receives this instance.
        // CheckOrRenewIntelligenceAuthToken later reads its CurrentDeploymentEndpoint.
        this.urlFallbackMonitor = new UrlFallbackMonitor(this.options.Value.DeploymentEndpoint, this, this.logger);
    }

    /// <summary>
    /// Item1 reports success. Item2 is the HTTP response when one was received: from the event post
    /// or from a failed token exchange, or null when nothing was sent or an exception was caught.
    /// </summary>
    public async Task<Tuple<bool, HttpResponseMessage?>> SendEvent(byte[] eventData)
    {
        // No event data to send
        if (eventData.Length == 0)
        {
            // An empty payload counts as success without taking the semaphore or touching tokens,
            // the network or the monitor.
            return Tuple.Create(true, (HttpResponseMessage?)null);
        }

        // Released only in the finally block below, so every return and exception path after this
        // point frees the slot.
        await this.semaphoreSlim.WaitAsync();

        try
        {
            this.urlFallbackMonitor.StartConnectionAttempt("SendEvent");
            if (!await this.CheckOrRenewIntelligenceAuthToken())
            {
                return Tuple.Create(false, (HttpResponseMessage?)null);
            }

            // Must run after the auth check, because that check is what sets deploymentUri.
            var deployment = await this.GetIntelligenceDeployment(deploymentUri!);

            var accessToken = await CheckOrRenewIntelligenceAccessToken(deployment!);
            if (accessToken.Item1 == false)
            {
                this.logger.LogError("Intelligence Access token not available.");
                // Passes the exchange's own tuple through unchanged, so the caller gets the token
                // endpoint's failing response rather than an event response.
                return accessToken;
            }

            // IHttpClientFactory hands out a new HttpClient on each call, so the header and base
            // address set below apply to this request only.
            var client = this.httpClientFactory.CreateClient("eventProxy");

            using var content = new ByteArrayContent(eventData);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");

            // The null-forgiving access is backed by the access-token step above having just
            // returned success.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtAccessToken!.RawData);
            // The deployment document supplies only a host name, so the scheme is added here and
            // the fixed path is posted relative to it.
            client.BaseAddress = new Uri("https://" + deployment!.DpaEventProxyHost);

            this.logger.LogInformation("Adding UserAgent header to events API. {userAgentInfo}", this.userAgentInfo);
            if(!client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", this.userAgentInfo))
            {
                this.logger.LogInformation("Error adding UserAgent header to events API. {userAgentInfo}", this.userAgentInfo);
            }

            using var response = await client.PostAsync(deployment.DpaEventProxyPath, content);
            this.logger.LogInformation("{BaseAddress}{DpaEventProxyPath} returned: {StatusCode}", client.BaseAddress, deployment.DpaEventProxyPath, response.StatusCode);

            // 200, 201 and 202 count as success. Any status other than these and 400 takes the
            // error branch, which reports the response to the monitor and returns false with it.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                this.logger.LogError("{contentString}", contentString);
            }
            else if (response.StatusCode != System.Net.HttpStatusCode.Created && response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.Accepted)
            {
                this.logger.LogError("Error sending events to Intelligence: {statusCode}", response.StatusCode);
                this.urlFallbackMonitor.HandleResponse(response);
                return Tuple.Create(false, (HttpResponseMessage?)response);
            }

            this.urlFallbackMonitor.HandleResponse(response);
            return Tuple.Create(true, (HttpResponseMessage?)response);

        }
        catch (Exception ex)
        {
            // Null tells the monitor that the attempt produced no response at all.
            this.urlFallbackMonitor.HandleResponse(null);
            this.logger.LogDebug("Error sending events to Intelligence: {Exception}", ex);
            return Tuple.Create(false, (HttpResponseMessage?)null);
        }
        finally
        {
            // The attempt is closed before the semaphore is released, so the next caller's
            // StartConnectionAttempt never overlaps this one.
            this.urlFallbackMonitor.EndConnectionAttempt();
            this.semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// deploymentUri is kept, but clearing jwtAuthToken makes the next call fetch a new auth token,
    /// and that rebuilds deploymentUri before it is read.
    /// </summary>
    public void ResetTokenCache()
    {
        this.jwtAuthToken = null;
        this.jwtAccessToken = null;
        this.intelligenceDeployments = null;
    }

    /// <summary>
    /// Returns null on every failure: auth or access token missing, a non-200 status, or any
    /// exception, including a body that deserializes to null.
    /// </summary>
    public async Task<FenrerixRemoteConfig?> GetConfig()
    {
        await this.semaphoreSlim.WaitAsync();

        try
        {
            this.urlFallbackMonitor.StartConnectionAttempt("GetConfig");
            // As in SendEvent, the check runs under the semaphore, so a concurrent send cannot
            // renew jwtAuthToken and deploymentUri at the same time.
            if (!await this.CheckOrRenewIntelligenceAuthToken())
            {
                return null;
            }

            var deployment = await this.GetIntelligenceDeployment(deploymentUri!);

            var accessToken = await this.CheckOrRenewIntelligenceAccessToken(deployment!);
            if (accessToken.Item1 == false)
            {
                this.logger.LogError("Cannot receive Intelligence access token.");
                return null;
            }

            var client = this.httpClientFactory.CreateClient("config");
            // The request body is fixed and always asks for version 1.0.0 of the configuration.
            var content = new StringContent(
                            "{\"version\": \"1.0.0\"}",
                            Encoding.UTF8,
                            "application/json");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwtAccessToken!.RawData);
            client.BaseAddress = new Uri("https://" + deployment!.ConfigHost + "/");
            using var response = await client.PostAsync("config/v1/agent/macosdeemagent", content);
            // Reported before the status check, so the monitor sees non-200 responses as well as
            // successful ones.
            this.urlFallbackMonitor.HandleResponse(response);
            this.logger.LogInformation("{baseAddress}config/v1/agent/macosdeemagent returned: {statusCode}", client.BaseAddress, response.StatusCode);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                this.logger.LogError("{contentString}", contentString);

                return null;
            }

            var remoteFenrerixConfigString = await response.Content.ReadAsStringAsync();
            PrintJsonStr($"GetConfig({client.BaseAddress}config/v1/agent/macosdeemagent) => ", remoteFenrerixConfigString);

            var remoteFenrerixConfigJson = JsonConvert.DeserializeObject<FenrerixRemoteConfigJson>(remoteFenrerixConfigString);

            // If the body is the JSON literal null, the dereference throws, and the catch below
            // turns that into a null result.
            return remoteFenrerixConfigJson!.Data;
        }
        catch (Exception ex)
        {
            this.urlFallbackMonitor.HandleResponse(null);
            this.logger.LogDebug("Error getting the Config: {Exception}", ex);
            return null;
        }
        finally
        {
            this.urlFallbackMonitor.EndConnectionAttempt();
            this.semaphoreSlim.Release();
        }

    }

    /// <summary>
    /// The argument is used only on a cache miss. A cached deployment is returned even if
    /// deploymentUrl now points elsewhere.
    /// </summary>
    private async Task<IntelligenceDeployments?> GetIntelligenceDeployment(Uri deploymentUrl)
    {
        if (intelligenceDeployments != null)
        {
            return intelligenceDeployments;
        }

        this.logger.LogDebug("Getting Intelligence deployments form : {deploymentUrl}", deploymentUrl);

        try
        {
            var client = this.httpClientFactory.CreateClient("deployment");
            // The status code is not checked. The body is parsed whatever the status, and a
            // missing key fails in the dynamic indexing below.
            using var response = await client.GetAsync(deploymentUrl);

            this.urlFallbackMonitor.HandleResponse(response);

            var responseString = await response.Content.ReadAsStringAsync();

            PrintJsonStr($"GetIntelligenceDeployment({deploymentUrl}) => ", responseString);

            // Dynamic indexing on the parsed JObject. For a shape without data.id,
            // data.endpoints.config, data.urls.uem_token_exchange or data.endpoints.eventproxy, a
            // missing parent level throws and the catch runs. The token-exchange URL is stored
            // whole as DpaAuthHost with an empty path, so the access-token post targets that URL
            // itself.
            dynamic responseJson = JsonConvert.DeserializeObject(responseString)!;
            intelligenceDeployments = new IntelligenceDeployments
            {
                DeploymentId = (string)(responseJson["data"]["id"]),
                ConfigHost = (string)responseJson["data"]["endpoints"]["config"],
                DpaAuthHost = (string)responseJson["data"]["urls"]["uem_token_exchange"],
                DpaAuthPath = string.Empty,

                DpaEventProxyHost = (string)responseJson["data"]["endpoints"]["eventproxy"],
                DpaEventProxyPath = "/api/v2/protocol/event/a/employee_experience",
            };
        }
        catch (Exception ex)
        {
            this.logger.LogDebug("Error getting the Intelligence Deployment: {Exception}", ex);
            this.urlFallbackMonitor.HandleResponse(null);
        }

        // After a failure the cache is still null, so the next call tries the lookup again.
        return intelligenceDeployments;
    }

    /// <summary>
    /// Returns false without touching the network monitor. Every other failure is logged, and a
    /// token missing a required claim is discarded.
    /// </summary>
    private async Task<bool> CheckOrRenewIntelligenceAuthToken()
    {
        try
        {
            // A cached token is reused while its ValidTo is not earlier than now. In that case
            // deploymentUri keeps the value computed when the token was fetched.
            if (jwtAuthToken != null && jwtAuthToken.ValidTo >= DateTime.UtcNow)
            {
                this.logger.LogInformation("Reusing non expired JWT Intelligence Auth token. Valid From: {ValidFrom} Valid To: {ValidTo}",
                                           jwtAuthToken.ValidFrom, jwtAuthToken.ValidTo);
                return true;
            }

            // A null result from the provider fails the check, leaving the previous token in
            // place.
            var intelligenceAuthToken = await this.intelligenceAuthTokenProvider.GetIntelligenceAuthToken();
            if (intelligenceAuthToken == null)
            {
                this.logger.LogError("Failed to receive JWT token");
                return false;
            }

            var handler = new JwtSecurityTokenHandler();
            // jwtAuthToken is replaced before the claim checks. A token missing a claim is dropped
            // again, so the next call asks for a new one.
            jwtAuthToken = handler.ReadToken(intelligenceAuthToken.Token) as JwtSecurityToken;

            // If ReadToken returns something other than a JwtSecurityToken, the as-cast yields
            // null, this dereference throws, and the catch returns false.
            var packageId = jwtAuthToken!.Claims.FirstOrDefault(claim => claim.Type == "package_id")?.Value;
            if (string.IsNullOrEmpty(packageId))
            {
                this.logger.LogError("Package id missing from the JWT claims");
                jwtAuthToken = null;
                return false;
            }

            this.logger.LogDebug("JWT 'package_id' claim: {packageId}", packageId);

            var deploymentId = jwtAuthToken.Claims.FirstOrDefault(claim => claim.Type == "intelligence_deployment")?.Value;
            if (string.IsNullOrEmpty(deploymentId))
            {
                this.logger.LogError("Intelligence deployment not specified in the JWT claims. Please check if Intelligence installed/enabled.");
                jwtAuthToken = null;
                return false;
            }

            this.logger.LogDebug("JWT 'intelligence_deployment' claim: {deploymentId}", deploymentId);

            // Endpoint precedence: with OverrideHubProvidedEndpoint set, the monitor's current
            // endpoint always wins. Otherwise the token's intelligence_deployment_endpoint claim
            // is used, and the monitor's endpoint only when that claim is absent.
            string? deploymentEndpoint = string.Empty;
            // Check local override first.
            if (this.options.Value.OverrideHubProvidedEndpoint)
            {
                deploymentEndpoint = this.urlFallbackMonitor.CurrentDeploymentEndpoint;
            }
            else
            {
                deploymentEndpoint = jwtAuthToken.Claims.FirstOrDefault(claim => claim.Type == "intelligence_deployment_endpoint")?.Value;
                if (deploymentEndpoint == null)
                {
                    deploymentEndpoint = this.urlFallbackMonitor.CurrentDeploymentEndpoint;
                    this.logger.LogDebug("Provided JWT does not include deployment endpoint info in the claims. Using default deployment endpoint: {deploymentEndpoint}", this.options.Value.DeploymentEndpoint);
                }
            }

            // The host comes from the endpoint above and the last path segment from the
            // intelligence_deployment claim. The lookup is always over https.
            deploymentUri = new Uri($"https://{deploymentEndpoint}/v1/about/deployments/{deploymentId}");

            this.logger.LogInformation("New JWT Intelligence Auth token. Valid From: {validFrom} Valid To: {validTo}", jwtAuthToken.ValidFrom, jwtAuthToken.ValidTo);
            this.logger.LogInformation("DeploymentUri: {deploymentUri}", deploymentUri);
            return true;
        }
        catch (Exception ex)
        {
            this.logger.LogError("Error checking the Intelligence Auth token: {Exception}", ex);
            return false;
        }
    }

    /// <summary>
    /// Requires jwtAuthToken to be set by a successful auth check first, because its raw text is
    /// the assertion. Returns the failing response when the exchange is rejected.
    /// </summary>
    private async Task<Tuple<bool, HttpResponseMessage?>> CheckOrRenewIntelligenceAccessToken(IntelligenceDeployments intelligenceDeployment)
    {
        try
        {
            // Renewal runs only when there is no cached token or its ValidTo has already passed.
            // Otherwise it falls through to the reuse log below.
            if (jwtAccessToken == null || jwtAccessToken.ValidTo < DateTime.UtcNow)
            {
                this.logger.LogDebug("Getting Intelligence Access token form : {dpaAuthHost}{dpaAuthPath}", intelligenceDeployment.DpaAuthHost, intelligenceDeployment.DpaAuthPath);

                var client = this.httpClientFactory.CreateClient("accessToken");

                // The body is {"grant_type":"bearer","assertion":"<raw auth JWT>"}. The following
                // line replaces StringContent's default text/plain type with application/json.
                var content = new StringContent(JsonConvert.SerializeObject(new { grant_type = "bearer", assertion = jwtAuthToken!.RawData }));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                client.BaseAddress = new Uri(intelligenceDeployment.DpaAuthHost);

                // DpaAuthPath is empty, so the request goes to the DpaAuthHost URL itself.
                using var response = await client.PostAsync(intelligenceDeployment.DpaAuthPath, content);

                this.urlFallbackMonitor.HandleResponse(response);

                // The monitor has already seen this response. A non-2xx status leaves the previous
                // jwtAccessToken unchanged.
                if (!response.IsSuccessStatusCode)
                {
                    var errorLog = await response.Content.ReadAsStringAsync() ?? "";
                    this.logger.LogError("Error getting the Intelligence Access token. Code: {StatusCode} Error: {errorLog}", response.StatusCode, errorLog);
                    return Tuple.Create(false, (HttpResponseMessage?)response);
                }

                // The response JSON maps to IntelligenceAccessToken, and its Token string is read
                // as the new access JWT.
                var token = JsonConvert.DeserializeObject<IntelligenceAccessToken>(await response.Content.ReadAsStringAsync());

                var handler = new JwtSecurityTokenHandler();
                jwtAccessToken = handler.ReadToken(token!.Token) as JwtSecurityToken;

                this.logger.LogInformation("New JWT Intelligence Access token. Valid From: {validFrom} Valid To: {validTo}", jwtAccessToken!.ValidFrom, jwtAccessToken.ValidTo);
                return Tuple.Create(true, (HttpResponseMessage?)null);
            }

            this.logger.LogInformation("Reusing non expired JWT Intelligence Access token. Valid From: {validFrom} Valid To: {validTo}", jwtAccessToken.ValidFrom, jwtAccessToken.ValidTo);
            return Tuple.Create(true, (HttpResponseMessage?)null);
        }
        catch (Exception ex)
        {
            this.logger.LogError("Error checking the Intelligence Access token: {Exception}", ex);
            this.urlFallbackMonitor.HandleResponse(null);
            return Tuple.Create(false, (HttpResponseMessage?)null);
        }
    }

    /// <summary>
    /// Only logs. A body that is not valid JSON, including an empty one, is reported as a parse
    /// error instead of being thrown, so the caller goes on to its own parsing.
    /// </summary>
    private void PrintJsonStr(string prefix, string jsonString)
    {
        try
        {
            logger.LogInformation("\n{prefix} {beautified}", prefix, JToken.Parse(jsonString).ToString(Formatting.Indented));
        }
        catch (Exception e)
        {
            logger.LogError("{prefix} error parsing JSON. {e}", prefix, e);
        }
    }
}
