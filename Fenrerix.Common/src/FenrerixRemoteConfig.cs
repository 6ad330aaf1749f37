using Newtonsoft.Json;

namespace Fenrerix.Common
{
   /// <summary>
   /// The remote configuration of the agent; collection is switched on through it.
   /// </summary>
   public class FenrerixRemoteConfig
   {
      [JsonProperty("fenrerix_enabled")]
      public bool FenrerixEnabled { get; set; }
   }

   /// <summary>
   /// The remote config service's body: the configuration under "data".
   /// </summary>
   public class FenrerixRemoteConfigJson
   {
      [JsonProperty("data")]
      public FenrerixRemoteConfig Data { get; set; }
   }
}
