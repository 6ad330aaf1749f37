/*
 * Reads kernel values by name through libc sysctlbyname, either as a timeval converted to Unix
 * milliseconds or as a string. Each method allocates an unmanaged buffer, lets the kernel fill it,
 * copies the result out and frees the buffer in finally. Exceptions are logged and reported as a
 * false result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Fenrerix.Common.Utils;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.Utils
{
    /// <summary>
    /// Sysctl
    ///
    /// Wrapper class for getting sysctl values.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Sysctl : ISysctl
    {
        private readonly ILogger<Sysctl> _logger;

        /// <summary>
        /// Two 64-bit fields, 16 bytes in total; this size is passed as the buffer length for
        /// timestamp reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Timeval
        {
            // ReSharper disable once NotAccessedField.Local
            public long Second;

            // ReSharper disable once NotAccessedField.Local
            public long USecond;
        };

        [DllImport("libc")]
        private static extern int sysctlbyname(string name, nint data, ref nint dataLen, nint newPtr, nint newLen);

        public Sysctl(ILogger<Sysctl> logger)
        {
            _logger = logger;
        }

        public bool TryGetTimestampValue(string key, out long value)
        {
            bool success = false;
            nint oldPtr = 0;
            value = 0;

            try
            {
                Timeval timeval;
                timeval.Second = 0;
                timeval.USecond = 0;

                // Passed by reference: on input it gives the buffer size, and on return it holds
                // the number of bytes written.
                nint oldLen = Marshal.SizeOf(timeval);

                oldPtr = Marshal.AllocHGlobal(Marshal.SizeOf(timeval));

                // Zero for the new-value pointer and length makes this a pure read. A return of 0
                // means success; anything else leaves value at 0 and success false.
                if (sysctlbyname(key, oldPtr, ref oldLen, 0, 0) == 0)
                {
                    // Conversion from microsecond to millisecond timestamp.
                    timeval = (Timeval)Marshal.PtrToStructure(oldPtr, typeof(Timeval))!;
                    // Seconds and microseconds are summed as milliseconds in double, and the cast
                    // truncates the result. For example, Second 100 and USecond 250000 give 100000
                    // + 250 = 100250.
                    value = (long)((timeval.Second * 1000.0) + (timeval.USecond / 1000.0));

                    success = true;
                }
            }
            catch (Exception exception)
            {
                _logger.LogError("Error reading sysctl info. {error}", exception.ToString());
            }
            finally
            {
                // Frees the buffer only when one was allocated, which covers exceptions thrown
                // before or during the allocation.
                if (oldPtr != 0)
                {
                    Marshal.FreeHGlobal(oldPtr);
                }
            }

            return success;
        }

        public bool TryGetStringValue(string key, out string value)
        {
            bool success = false;
            nint oldPtr = 0;
            // Returned as-is whenever either sysctl call fails.
            value = "Not Available";

            try
            {
                nint oldLen = 0;

                // The first call passes a null buffer, so only the required length, including the
                // terminator, comes back in oldLen. The second call then fills a buffer of exactly
                // that size.
                if (sysctlbyname(key, 0, ref oldLen, 0, 0) == 0)
                {
                    oldPtr = Marshal.AllocHGlobal(oldLen.ToInt32());

                    if (sysctlbyname(key, oldPtr, ref oldLen, 0, 0) == 0)
                    {
                        // Decodes UTF-8 up to the first null byte.
                        value = Marshal.PtrToStringUTF8(oldPtr)!;

                        success = true;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError("Error reading sysctl info. {error}", exception.ToString());
            }
            finally
            {
                if (oldPtr != 0)
                {
                    Marshal.FreeHGlobal(oldPtr);
                }
            }

            return success;
        }
    }
}
