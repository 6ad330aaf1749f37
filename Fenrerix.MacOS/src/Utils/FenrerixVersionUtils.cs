/*
 * Reports the platform name, the OS version and version metadata for this assembly. The OS version
 * comes from running sw_vers synchronously. The assembly values come from reflection over the
 * executing assembly, and GetFormattedVersionInfo combines five of them into indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Fenrerix.MacOS.Utils
{
    public class FenrerixVersionUtils : IVersionUtils
    {
        private readonly ILogger<FenrerixVersionUtils> _logger;

        public FenrerixVersionUtils(ILogger<FenrerixVersionUtils> logger)
        {
            _logger = logger;
        }

        public string GetOSPlatform()
        {
            return "macos";
        }

        public string GetOSVersion()
        {
            try
            {
                // Blocks until the command finishes; any failure is logged below and leads to the
                // fallback value.
                BufferedCommandResult result = Cli.Wrap("/usr/bin/sw_vers")
                    .WithArguments("-productVersion")
                    .ExecuteBufferedAsync().Task.Result;

                // Strips the trailing newline characters, so output such as "13.5\n" becomes
                // "13.5".
                return result.StandardOutput.TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception e)
            {
                _logger.LogError("Error GetOSVersion(): {exception}", e);
            }
            // Callers receive "0.0.0" rather than an exception when sw_vers cannot be run.
            return "0.0.0";
        }

        public string GetExecutingAssemblyVersion()
        {
            // GetExecutingAssembly is the assembly that contains this class, not the program's
            // entry assembly.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetFileVersion()
        {
            return GetAttribute<AssemblyFileVersionAttribute>(attribute => attribute.Version);
        }

        public string GetFormattedVersionInfo()
        {
            // Formatting.Indented spreads the JSON over several lines, one key per line.
            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "AssemblyTitle", GetAttribute<AssemblyTitleAttribute>(attribute => attribute.Title) },
                { "Configuration", GetAttribute<AssemblyConfigurationAttribute>(attribute => attribute.Configuration) },
                { "AssemblyVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "FileVersion", GetAttribute<AssemblyFileVersionAttribute>(attribute => attribute.Version) },
                { "InformationalVersion", GetAttribute<AssemblyInformationalVersionAttribute>(attribute => attribute.InformationalVersion) },
            }, Formatting.Indented);
        }

        /// <summary>
        /// Reads one assembly-level attribute of type T from this assembly and projects a single
        /// string from it through the callback.
        /// </summary>
        private string GetAttribute<T>(Func<T, string> getValueCallback) where T : Attribute
        {
            T? attribute = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T)) as T;
            return getValueCallback.Invoke(attribute!);
        }
    }
}
