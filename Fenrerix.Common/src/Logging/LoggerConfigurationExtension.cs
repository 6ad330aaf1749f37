using Serilog;
using Serilog.Configuration;

namespace Fenrerix.Common.Logging;

/// <summary>
/// The sink method that the "Serilog" section's WriteTo names ("NativeLogger"); it writes to the
/// NativeLogger registered in the host.
/// </summary>
public static class LoggerConfigurationExtension
{
   public static NativeLogger NativeLoggerInstance { get; set; }

   public static LoggerConfiguration NativeLogger(this LoggerSinkConfiguration sinkConfiguration)
   {
      return sinkConfiguration.Sink(NativeLoggerInstance);
   }
}
