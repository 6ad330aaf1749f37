using System.Threading.Tasks;

namespace Fenrerix.Common.UemClient
{
   using static IntelligenceAuthToken;

   public interface IIntelligenceAuthTokenProvider
   {
      /// <summary>
      /// Takes no arguments and no cancellation token.
      /// </summary>
      public Task<IntelligenceAuthToken> GetIntelligenceAuthToken();
   }
}
