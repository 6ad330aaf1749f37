/*
 * Serilog sink that renders each event's text and passes it, with the level and source context, to
 * a native function loaded by name from a macOS library. The delegate is resolved once in the
 * constructor, so the library must export it by then, and each Emit formats the text and then
 * makes the native call synchronously.
 */
using System.Runtime.InteropServices;
using System.Text;
using Fenrerix.MacOS.NativeWrappers.Utils;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Fenrerix.Common.Logging;

public sealed class NativeLogger : ILogEventSink
{
   private readonly NativeLog _nativeLog;

   public NativeLogger(IMacOSNativeLib macOSNativeLib)
   {
      _nativeLog = macOSNativeLib.GetDelegateNamed<NativeLog>("nativeLog");
   }

   /// <summary>
   /// The default template gives only the message, a newline and any exception.
   /// </summary>
   public ITextFormatter TextFormatter { get; set; } = new MessageTemplateTextFormatter(DefaultConsoleOutputTemplate);

   public void Emit(LogEvent logEvent)
   {
      using var writer = new StringWriter(new StringBuilder(DefaultWriteBufferCapacity));
      TextFormatter.Format(logEvent, writer);
      var message = writer.ToString();
      LogToNative(logEvent, message);
   }

   private void LogToNative(LogEvent logEvent, string message)
   {
      // SourceContext becomes the native subsystem, as plain text without quotes, and is empty
      // when the event has none; the category is always empty.
      var sourceContext = logEvent.Properties.TryGetValue("SourceContext", out var sourceContextValue)
         ? sourceContextValue.ToString("l", null)
         : string.Empty;
      // Serilog's levels run from Verbose at 0 to Fatal at 5, and this numbering is passed through
      // unchanged.
      _nativeLog(
         (uint)logEvent.Level, // Convert LogEventLevel enum to uint
         sourceContext,
         string.Empty,
         message);
   }

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void NativeLog(uint level, string subsystem, string category, string message);

   private const string DefaultConsoleOutputTemplate = "{Message}{NewLine}{Exception}";

   private const int DefaultWriteBufferCapacity = 256;
}
