/*
 * Forwards log messages produced by the native macOS library into Microsoft.Extensions.Logging.
 * The constructor resolves the native register and unregister entry points by name through
 * IMacOSNativeLib and wraps Log in a delegate. StartAsync hands that delegate to native code,
 * ReloadAsync unregisters and registers it again, and StopAsync unregisters it. Each native
 * message then arrives on Log.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Fenrerix.Common;
using Fenrerix.MacOS.NativeWrappers.Utils;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.NativeWrappers
{
    public class LibMacOSNativeLogsCollector : ILibMacOSNativeLogsCollector
    {
        /// <summary>
        /// This field keeps the callback delegate reachable for as long as the collector lives.
        /// Native code holds only a function pointer, which does not stop the garbage collector
        /// from reclaiming the delegate.
        /// </summary>
        private readonly LogsCollectorCallback? logsCollectorCallback;
            
        private readonly RegisterLogsCollectorCallback? registerLogsCollectorCallback;
        private readonly UnregisterLogsCollectorCallback? unregisterLogsCollectorCallback;
        private readonly ILogger<LibMacOSNativeLogsCollector> _logger;

        private delegate void LogsCollectorCallback(uint level, string subsystem, string message);
        
        /// <summary>
        /// MarshalAs FunctionPtr passes the managed delegate to native code as a plain function
        /// pointer.
        /// </summary>
        private delegate void RegisterLogsCollectorCallback([MarshalAs(UnmanagedType.FunctionPtr)] LogsCollectorCallback callback);
        
        private delegate void UnregisterLogsCollectorCallback();

        public LibMacOSNativeLogsCollector(IMacOSNativeLib macOSNativeLib, ILogger<LibMacOSNativeLogsCollector> logger)
        {
            _logger = logger;
            
            registerLogsCollectorCallback = macOSNativeLib.GetDelegateNamed<RegisterLogsCollectorCallback>("registerLogsCollectorCallback");
            unregisterLogsCollectorCallback = macOSNativeLib.GetDelegateNamed<UnregisterLogsCollectorCallback>("unregisterLogsCollectorCallback");

            // The method-group conversion creates one delegate instance here. Every register call
            // reuses it, so native code always gets the same pointer.
            logsCollectorCallback = Log;
        }

        public string Name { get; }

        public string SourceName => "inProcSymbol";
        /// <summary>
        /// Registration is a synchronous native call, so the returned task is already complete.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            registerLogsCollectorCallback(logsCollectorCallback);
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the same unregister that StopAsync uses, then the same register that StartAsync
        /// uses, with the one stored delegate.
        /// </summary>
        public Task ReloadAsync(CancellationToken cancellationToken)
        {
            unregisterLogsCollectorCallback();
            registerLogsCollectorCallback(logsCollectorCallback);
            
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            unregisterLogsCollectorCallback();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The cast maps 0 through 6 to LogLevel Trace through None. Passing message as an argument
        /// to the "{message}" template keeps braces in native text from being parsed as
        /// placeholders.
        /// </summary>
        private void Log(uint level, string subsystem, string message)
        {
            _logger.Log((LogLevel)level, "{message}", message);
        }
    }
}
