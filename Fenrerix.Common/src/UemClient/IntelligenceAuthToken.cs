namespace Fenrerix.Common.UemClient
{
   /// <summary>
   /// The enrollment token (a JWT) that the UEM service issues for the Intelligence service.
   /// </summary>
   public class IntelligenceAuthToken
   {
      public string Token { get; set; }
   }
}
