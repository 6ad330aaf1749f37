/*
 * Disposable connection that sends raw request bytes, receives a success flag with a message type
 * and text payload, and can be closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrerix.Common.HubClient
{
   public interface IHubTransport : IDisposable
   {
      Task<bool> SendAsync(byte[] request, CancellationToken cancellationToken);

      Task<(bool result, int messageType, string payload)> ReceiveAsync(CancellationToken cancellationToken);

      void CloseConnection();
   }
}
