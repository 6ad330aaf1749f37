/*
 * Common lifecycle for named modules: start, reload and stop, each asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Fenrerix.Common
{
   public interface IFenrerixModule
   {
      string Name { get; }

      Task StartAsync(CancellationToken cancellationToken);

      Task ReloadAsync(CancellationToken cancellationToken);

      Task StopAsync(CancellationToken cancellationToken);
   }
}
