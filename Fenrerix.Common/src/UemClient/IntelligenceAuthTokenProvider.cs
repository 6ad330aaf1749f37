/*
 * Fetches the device's enrollment token from the UEM service and turns every failure into a null
 * result rather than an exception. Each call reads the hub's current settings afresh, signs the
 * device UUID and a millisecond timestamp with HMAC-SHA256 keyed by the hub's HMAC string, and
 * sends a GET through the "uem" named client. A 401 reply also asks the hub to refresh its
 * settings, so a later call can use the new key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Fenrerix.Common.HubClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Fenrerix.Common.UemClient
{
   /// <summary>
   /// Asks the UEM service at the hub settings' BaseUrl for the device's enrollment token, signing the
   /// request with the hub's HMAC key. A 401 means the key is stale: the hub is asked to refresh its
   /// settings.
   /// </summary>
   public class IntelligenceAuthTokenProvider : IIntelligenceAuthTokenProvider
   {
      private readonly IHubClient hubClient;
      private readonly IHttpClientFactory httpClientFactory;
      private readonly ILogger<IntelligenceAuthTokenProvider> logger;

      public IntelligenceAuthTokenProvider(IHubClient hubClient, IHttpClientFactory httpClientFactory, ILogger<IntelligenceAuthTokenProvider> logger)
      {
         this.hubClient = hubClient;
         this.httpClientFactory = httpClientFactory;
         this.logger = logger;
      }

      public async Task<IntelligenceAuthToken> GetIntelligenceAuthToken()
      {
         var settings = hubClient.CurrentHubSettings;
         // Both the key and the base URL are required; a null DeviceUuid is not checked and
         // becomes an empty path segment.
         if (string.IsNullOrEmpty(settings?.HMAC) || string.IsNullOrEmpty(settings.BaseUrl))
         {
            logger.LogWarning("No hub settings yet; no enrollment token can be requested.");
            return null;
         }

         try
         {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            // The signed text is the UUID, a newline, then the timestamp, e.g. "dev1\n12345"; that
            // same timestamp string is sent in X-Timestamp.
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(settings.HMAC), Encoding.UTF8.GetBytes($"{settings.DeviceUuid}\n{timestamp}"));
            using var request = new HttpRequestMessage(HttpMethod.Get,
               $"{settings.BaseUrl.TrimEnd('/')}/uem/v1/devices/{Uri.EscapeDataString(settings.DeviceUuid ?? string.Empty)}/intelligence-token");
            request.Headers.TryAddWithoutValidation("Authorization", $"HMAC {Convert.ToBase64String(signature)}");
            request.Headers.Add("X-Timestamp", timestamp);

            using var response = await httpClientFactory.CreateClient("uem").SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
               logger.LogError("The UEM service rejected the hub's HMAC; asking the hub to refresh its settings.");
               // The call still returns null after the refresh and does not retry, so the caller
               // has to ask again later.
               await hubClient.RequestRefreshSettingsAsync();
               return null;
            }

            if (!response.IsSuccessStatusCode)
            {
               logger.LogError("Enrollment token request failed: {statusCode}", response.StatusCode);
               return null;
            }

            // A body of JSON null yields null; malformed JSON throws and lands in the catch below,
            // which logs only the message.
            return JsonConvert.DeserializeObject<IntelligenceAuthToken>(await response.Content.ReadAsStringAsync());
         }
         catch (Exception ex)
         {
            logger.LogError("Error getting the enrollment token: {error}", ex.Message);
            return null;
         }
      }
   }
}
