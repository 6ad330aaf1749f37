/*
 * Supplies a remote configuration through one asynchronous call that takes no cancellation token.
 */
using System.Threading.Tasks;

namespace Fenrerix.Common
{
   public interface IFenrerixRemoteConfigProvider
   {
      Task<FenrerixRemoteConfig> GetConfig();
   }
}
