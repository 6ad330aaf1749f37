/*
 * Loads the native libMacOSNative library once at construction, hands out its raw handle or typed
 * delegates for named exported functions, and frees the library on disposal.
 */
using System;
using System.Runtime.InteropServices;
using Fenrerix.Core.Service.Interface.Native.Utils;

namespace Fenrerix.MacOS.NativeWrappers.Utils;

public class MacOSNativeLib : IMacOSNativeLib
{
    private const string LibFileName = "libMacOSNative"; // No extension .so / .dylib / .dll
    private IntPtr libPtr;

    public MacOSNativeLib()
    {
        string fullLibName = Library.GetFullLibraryName(LibFileName);
        libPtr = Library.LoadLibrary(fullLibName, Library.RTLD_NOW);
        
        // A zero handle means loading failed, so a constructed instance always starts with a
        // loaded library.
        if (libPtr == IntPtr.Zero)
        {
            throw new DllNotFoundException($"Can't load: {fullLibName}");
        }
        
    }

    public IntPtr GetLibraryHandle()
    {
        return libPtr;
    }

    public TDelegate GetDelegateNamed<TDelegate>(string procedureName)
    {
        IntPtr procedureAddress = Library.GetProcAddress(libPtr, procedureName);
        // A zero address means the export was not found; it is reported as DllNotFoundException,
        // not returned as null.
        if (procedureAddress == IntPtr.Zero)
        {
            throw new DllNotFoundException($"Can't get <{procedureName}> function from libMacOSNative");
        }

        // TDelegate must be a non-generic delegate type whose signature matches the native
        // function.
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(procedureAddress);
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
	
    protected virtual void Dispose(bool disposing)
    {
        // Resetting the handle to zero makes repeated Dispose calls free the library only once.
        if (libPtr != IntPtr.Zero)
        {
            Library.FreeLibrary(libPtr);
            libPtr = IntPtr.Zero;
        }
    }
}
