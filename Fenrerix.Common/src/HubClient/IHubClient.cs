/*
 * Hub client that can be started and stopped, holds the current settings, and signals new ones.
 */
using System;
using System.Threading.Tasks;

namespace Fenrerix.Common.HubClient
{
   public interface IHubClient
   {
      event EventHandler<HubSettings> NewSettingsDetected;

      HubSettings CurrentHubSettings { get; }

      Task<bool> RequestRefreshSettingsAsync();

      void Start();

      void Stop();
   }
}
