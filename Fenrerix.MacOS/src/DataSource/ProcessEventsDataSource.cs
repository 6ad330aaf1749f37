using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

/// <summary>
/// Forwards process start, exit, foreground and background events as "added" records under the
/// log name of their pair, while collection is enabled; the event processor pairs them.
/// </summary>
public class ProcessEventsDataSource : NativeEventsDataSource<ProcessEvent>
{
    public ProcessEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter, ILogger<IDataSource> logger)
        : base("vellatro_macos_process_events", string.Empty, (hooks, handler) => hooks.AddProcessEventHandler(handler),
            (hooks, handler) => hooks.RemoveProcessEventHandler(handler), fenrerixConfigProvider, nativeEventHooks, eventRouter, logger)
    {
    }

    protected override void ProcessEvent(ProcessEvent processEvent)
    {
        // Event types outside start, exit, foreground and background have no log name and are not forwarded.
        var logName = processEvent.GetLogName();
        if (string.IsNullOrEmpty(logName))
        {
            return;
        }

        processEvent.LogNewEvent(Logger);
        Route(logName, "added", processEvent);
    }
}
