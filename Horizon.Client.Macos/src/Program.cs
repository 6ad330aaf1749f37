using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

using Avalonia.Fonts.NotoSans;
using Horizon.Client.Contracts;
using Horizon.Client.Extensions;
using Horizon.Client.Platforms.Macos;
using AppKit;

namespace Horizon.Client.Macos;

/// <summary>
/// Entry point for the macOS desktop app; the order of steps in Main matters.
/// </summary>
class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    public static void Main(string[] args)
    {
        try
        {
            // Initialize NSApplication before Avalonia to prevent RequestUserAttention crash
            // This resolves crashes with Slate PenTablet driver which uses NSApp.RequestUserAttention
            NSApplication.Init();

            // Check for conflicts with legacy OpenSource Horizon Client
            if (IsLegacyHorizonClientRunning())
            {
                ShowConflictMessage();
                // Exits before the AppDelegate is set and before Avalonia starts, so the
                // conflicting case never creates a window.
                Environment.Exit(1);
            }

            // Set the NSApp.Delegate to our implementation on the main thread
            NSApplication.SharedApplication.Delegate = new AppDelegate();

            // StartWithClassicDesktopLifetime runs the main loop and returns only when the app
            // shuts down.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Before Avalonia has built the App there is no Application.Current, so early failures
            // fall back to the logging extension instead.
            if (Application.Current is IApplication application)
                application.OnUnhandledException(nameof(Main), ex);
            else
                ex.LogUnhandledException();
            // Rethrowing after logging keeps the crash visible to the runtime and the exit code
            // nonzero, so a startup failure is never silently swallowed.
            throw;
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithNotoSansFont()
            .WithDevTools() // enable by F12
            .With(new MacOSPlatformOptions
            {
                DisableAvaloniaAppDelegate = true // enable by AppDelegate
            });

    /// <summary>
    /// Checks if another Horizon Client is already running before Avalonia starts.
    /// This is called early during initialization to detect conflicts.
    /// </summary>
    /// <returns>True if another instance is detected, false otherwise.</returns>
    private static bool IsLegacyHorizonClientRunning()
    {
        // Runs before Avalonia starts, so it is created directly here rather than taken from a
        // service container.
        var conflictDetectionService = new Horizon.Client.Platforms.Macos.Services.ConflictDetectionService();
        return conflictDetectionService.IsLegacyHorizonClientRunning();
    }

    /// <summary>
    /// Displays an error message when another version is already running.
    /// Uses native AppKit to show the message before Avalonia initializes.
    /// </summary>
    private static void ShowConflictMessage()
    {
        var title = Horizon.Client.Assets.Resources.AnotherVersionAlreadyRunning_Title;
        var message = Horizon.Client.Assets.Resources.AnotherVersionAlreadyRunning_Message;

        // Use native AppKit to show a simple alert
        try
        {
            var alert = new NSAlert
            {
                MessageText = title,
                InformativeText = message,
                AlertStyle = NSAlertStyle.Warning
            };
            alert.AddButton("OK");
            // RunModal blocks until the user dismisses the alert, which keeps the message on
            // screen until the process exits.
            alert.RunModal();
        }
        catch
        {
            // Fallback to console output if AppKit is not available
            Console.Error.WriteLine($"{title}\n{message}");
        }
    }
}
