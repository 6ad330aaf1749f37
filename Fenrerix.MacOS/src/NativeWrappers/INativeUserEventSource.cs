namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// Source of native user events; the event name keeps its existing spelling.
    /// </summary>
    public interface INativeUserEventSource: IDisposable
    {
        public event EventHandler<UserEvent> UserEventRecevied;
    }
}
