/*
 * Interface for a disposable native source that raises device performance events.
 */
namespace Fenrerix.MacOS.NativeWrappers
{
    public interface INativeDevicePerfEventSource: IDisposable
    {
        public event EventHandler<DevicePerfEvent> DevicePerfEventReceived;
    }
}
