/*
 * Handle to a loaded native library that resolves named functions as delegates.
 */
namespace Fenrerix.MacOS.NativeWrappers.Utils;

public interface IMacOSNativeLib : IDisposable
{
   nint GetLibraryHandle();
   TDelegate GetDelegateNamed<TDelegate>(string procedureName);
}
