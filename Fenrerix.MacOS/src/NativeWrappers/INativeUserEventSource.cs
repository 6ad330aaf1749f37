namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// Source of native user events.
    /// </summary>
    public interface INativeUserEventSource: IDisposable
    {
        public event EventHandler<UserEvent> UserEventReceived;
    }
}
