using System.Runtime.InteropServices;

namespace Fenrerix.Core.Service.Interface.Native.Utils;

/// <summary>
/// Loads a native library beside the program and looks up its exports, over dlopen, dlsym and dlclose.
/// </summary>
public static class Library
{
    public const int RTLD_NOW = 0x2;

    /// <summary>
    /// The library's path beside the program, with the platform's extension: .dylib on macOS, .so elsewhere.
    /// </summary>
    public static string GetFullLibraryName(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, name + (OperatingSystem.IsMacOS() ? ".dylib" : ".so"));
    }

    public static IntPtr LoadLibrary(string fileName, int flags)
    {
        return OperatingSystem.IsMacOS() ? MacDl.dlopen(fileName, flags) : LinuxDl.dlopen(fileName, flags);
    }

    public static IntPtr GetProcAddress(IntPtr handle, string name)
    {
        return OperatingSystem.IsMacOS() ? MacDl.dlsym(handle, name) : LinuxDl.dlsym(handle, name);
    }

    public static int FreeLibrary(IntPtr handle)
    {
        return OperatingSystem.IsMacOS() ? MacDl.dlclose(handle) : LinuxDl.dlclose(handle);
    }

    private static class LinuxDl
    {
        [DllImport("libc.so.6")]
        public static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libc.so.6")]
        public static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libc.so.6")]
        public static extern int dlclose(IntPtr handle);
    }

    private static class MacDl
    {
        [DllImport("libSystem.dylib")]
        public static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libSystem.dylib")]
        public static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libSystem.dylib")]
        public static extern int dlclose(IntPtr handle);
    }
}
