/*
 * Settings received from the hub, serialized by Newtonsoft.Json under the names in the attributes.
 * They are compared by value over all ten stored fields, and a copy with the HMAC masked can be
 * rendered for logging.
 */
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Utils;
using Newtonsoft.Json;

namespace Fenrerix.Common.HubClient
{
   [ExcludeFromCodeCoverage]
   public class HubSettings : ValueObject
   {
      [JsonProperty("device_uuid")]
      public string DeviceUuid { get; set; }

      [JsonProperty("device_udid")]
      public string DeviceUdid { get; set; }

      [JsonProperty("base_url")]
      public string BaseUrl { get; set; }

      [JsonProperty("HMAC")]
      public string HMAC { get; set; }

      [JsonProperty("sample_interval")]
      public int SampleInterval { get; set; }

      [JsonProperty("checkin_interval")]
      public int CheckinInterval { get; set; }

      [JsonProperty("host_name")]
      public string HostName { get; set; }

      [JsonProperty("device_ownership")]
      public DeviceOwnershipState DeviceOwnership { get; set; } = DeviceOwnershipState.Unknown;

      [JsonProperty("enrollment_uuid")]
      public string EnrollmentUUID { get; set; }

      [JsonProperty("email")]
      public string Email { get; set; }

      /// <summary>
      /// Only the two corporate states enable harvesting; AnyType, EmployeeOwned and Unknown all
      /// give false.
      /// </summary>
      public bool ShouldHarvestData => DeviceOwnership == DeviceOwnershipState.CorporateDedicated || DeviceOwnership == DeviceOwnershipState.CorporateShared;

      public enum DeviceOwnershipState
      {
         AnyType = 0,
         CorporateDedicated = 1,
         EmployeeOwned = 2,
         CorporateShared = 3,
         Unknown = 4
      }

      public string RedactedDescription()
      {
         // Builds a copy with every field but HMAC carried over unchanged, so the real HMAC never
         // reaches the returned text.
         var settings = new HubSettings
         {
            DeviceUuid = DeviceUuid,
            DeviceUdid = DeviceUdid,
            BaseUrl = BaseUrl,
            HMAC = "*****",
            SampleInterval = SampleInterval,
            CheckinInterval = CheckinInterval,
            HostName = HostName,
            DeviceOwnership = DeviceOwnership,
            EnrollmentUUID = EnrollmentUUID,
            Email = Email,
         };
         return JsonConvert.SerializeObject(settings, Formatting.Indented);
      }

      protected override IEnumerable<object> GetEqualityComponents()
      {
         // Every serialized field takes part in equality, including HMAC, so settings that differ
         // only in HMAC count as different.
         yield return DeviceUuid;
         yield return DeviceUdid;
         yield return BaseUrl;
         yield return HMAC;
         yield return SampleInterval;
         yield return CheckinInterval;
         yield return HostName;
         yield return DeviceOwnership;
         yield return EnrollmentUUID;
         yield return Email;
      }
   }
}
