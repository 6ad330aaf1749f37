/*
 * Starts and stops a native main loop through two named exports. A flag guarded by a lock means
 * repeated InitMainLoop calls invoke initMainLoop only once until ExitMainLoop runs, and exit is
 * skipped when no init is outstanding.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Fenrerix.MacOS.NativeWrappers.Utils;

namespace Fenrerix.MacOS.NativeWrappers;

[ExcludeFromCodeCoverage]
public class NativeMainLoop : INativeMainLoopApi, IDisposable
{
    private readonly IMacOSNativeLib _macOSNativeLib;

    public NativeMainLoop(IMacOSNativeLib macOSNativeLib)
    {
        _macOSNativeLib = macOSNativeLib;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeInitMainLoop();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeExitMainLoop();

    private bool initDone = false;
    
    private readonly object lockObj = new();

    public void InitMainLoop()
    {
        lock (lockObj)
        {
            if (initDone)
            {
                return;
            }

            initDone = true;
        }

        // The native call happens outside the lock, so a concurrent second caller returns at once
        // even while initMainLoop is still running.
        NativeInitMainLoop initMainLoop =
            _macOSNativeLib.GetDelegateNamed<NativeInitMainLoop>("initMainLoop");
        initMainLoop();
    }

    public void ExitMainLoop()
    {
        lock (lockObj)
        {
            if (!initDone)
            {
                return;
            }

            initDone = false;
        }

        NativeExitMainLoop exitMainLoop =
            _macOSNativeLib.GetDelegateNamed<NativeExitMainLoop>("exitMainLoop");
        exitMainLoop();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases nothing and never calls exitMainLoop. Stopping the loop is left to ExitMainLoop.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
