using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// Sends event bytes, returns success with the HTTP response, and can clear its token cache.
   /// </summary>
   public interface IEventProxy
   {
      Task<Tuple<bool, HttpResponseMessage>> SendEvent(byte[] eventData);

      void ResetTokenCache();
   }
}
