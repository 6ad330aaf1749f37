/*
 * Supplies an intelligence auth token through one asynchronous call.
 */
using System.Threading.Tasks;

namespace Fenrerix.Common.UemClient
{
   public interface IIntelligenceAuthTokenProvider
   {
      public Task<IntelligenceAuthToken> GetIntelligenceAuthToken();
   }
}
