/*
 * Holds the three configurations bundled into this assembly and a lock-protected enabled flag. The
 * constructor first loads the persisted enable timestamp. It then subscribes to hub-settings,
 * remote-config and disablement events and computes the initial state. Every later event
 * recomputes the flag from all three sources. A real change to the flag updates the timestamp file
 * in the cache directory and raises FenrerixStatusChanged. StartAsync reads the extension JSON,
 * the osquery text and the fenrerix JSON from embedded resources in parallel, and StopAsync sets
 * all three to null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using Fenrerix.Common;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.OsQuery.ExtensionConfig;
using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Fenrerix.MacOS;

[ExcludeFromCodeCoverage(Justification = "Tested in integration tests")]
public class FenrerixConfigProvider : IFenrerixConfigProvider, IFenrerixModule
{
    /// <summary>
    /// These must match the logical names of resources embedded in this assembly.
    /// GetManifestResourceStream returns null on a mismatch, and the StreamReader constructor then
    /// throws; the load method logs that exception and rethrows it.
    /// </summary>
    private const string ExtensionConfigResourceName = "Fenrerix.MacOS.Configs.extension.json";
    private const string OsQueryConfigResourceName = "Fenrerix.MacOS.Configs.osquery.conf";
    private const string FenrerixConfigResourceName = "Fenrerix.MacOS.Configs.fenrerix.json";
    /// <summary>
    /// Joined with NativeCacheOptions.Path. The file holds the enable time in Unix milliseconds as
    /// decimal text, or "0" after a disable.
    /// </summary>
    private const string FenrerixEnabledTimestampFileName = "fenrerixEnabledTimestamp";

    private readonly IHubClient _hubClient;
    private readonly IFenrerixRemoteConfigWatcher _remoteConfigWatcher;
    private readonly IFenrerixDisablementMonitor _disablementMonitor;
    private readonly ILogger<FenrerixConfigProvider> logger;
    private readonly NativeCacheOptions _cacheOptions;
    private readonly IntelligenceOptions _intelligenceOptions;

    /// <summary>
    /// Read and written only under lockObject, through the FenrerixEnabled property.
    /// </summary>
    private bool _fenrerixEnabled;
    readonly object lockObject = new object();

    public event EventHandler<bool>? FenrerixStatusChanged;

    public FenrerixConfigProvider(IOptions<NativeCacheOptions> cacheOptions, IOptions<IntelligenceOptions> intelligenceOptions, IHubClient hubClient, IFenrerixRemoteConfigWatcher remoteConfigWatcher, IFenrerixDisablementMonitor disablementMonitor, ILogger<FenrerixConfigProvider> logger)
    {
        // Gives FenrerixConfig a non-null value until StartAsync replaces it from the resource.
        // ExtensionConfig and OsQueryConfig stay unset until then.
        FenrerixConfig = new FenrerixConfig();

        _hubClient = hubClient;
        _remoteConfigWatcher = remoteConfigWatcher;
        _disablementMonitor = disablementMonitor;
        this.logger = logger;
        _cacheOptions = cacheOptions.Value;
        _intelligenceOptions = intelligenceOptions.Value;

        // Must run before UpdateEnabledState, because the FenrerixEnabled setter uses
        // FenrerixEnabledTimestamp to decide whether to write a new one.
        LoadFenrerixEnabledTimestamp();

        // Each handler ignores its payload and re-reads the current state of all three sources, so
        // an event from any source leads to the same recomputation.
        _hubClient.NewSettingsDetected += (sender, settings) => UpdateEnabledState();
        _remoteConfigWatcher.FenrerixRemoteConfigChanged += (sender, config) => UpdateEnabledState();
        _disablementMonitor.DisablementStateChanged += (sender, disabled) => UpdateEnabledState();

        // The backing field starts false, so this only acts if the computed state is true. The
        // status event raised here has no subscribers yet, because construction has not finished.
        UpdateEnabledState();
    }

    public string Name { get { return nameof(FenrerixConfigProvider); } }

    public FenrerixConfig FenrerixConfig { get; set; }
    public ExtensionConfig ExtensionConfig { get; set; }
    public string OsQueryConfig { get; set; }
    /// <summary>
    /// The getter and the check-and-set both run under the lock. The setter does nothing when the
    /// value is unchanged, so repeated recomputations with the same inputs write no file and raise
    /// no event. If the timestamp write throws, the new value is already stored, the event is not
    /// raised and the exception reaches the caller.
    /// </summary>
    public bool FenrerixEnabled
    {
        get
        {
            bool enabled = false;
            lock (lockObject)
            {
                enabled = this._fenrerixEnabled;
            }
            return enabled;
        }
        set
        {
            bool changed = false;
            lock (lockObject)
            {
                if (value != this._fenrerixEnabled)
                {
                    this._fenrerixEnabled = value;
                    changed = true;

                    // An enable keeps a nonzero timestamp loaded from disk, so a restart while
                    // enabled preserves the original enable time. Only an enable starting from 0
                    // records the current time.
                    if (this._fenrerixEnabled && FenrerixEnabledTimestamp == 0)
                    {
                        FenrerixEnabledTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        WriteFenrerixEnabledTimestamp();
                    }
                    else if(!this._fenrerixEnabled)
                    {
                        FenrerixEnabledTimestamp = 0;
                        WriteFenrerixEnabledTimestamp();
                    }
                }
            }

            if (changed)
            {
                // Raised after the lock is released, so handlers do not run while the lock is
                // held.
                FenrerixStatusChanged?.Invoke(this, value);
            }
        }
    }
    /// <summary>
    /// The value 0 means there is no recorded enable. It is written without the lock, both by the
    /// loader and inside the FenrerixEnabled setter.
    /// </summary>
    public long FenrerixEnabledTimestamp { get; set; }

    /// <summary>
    /// Does nothing; the configurations are loaded only by StartAsync.
    /// </summary>
    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Loading FENRERIX OsQuery extension configuration.");

        Assembly assembly = typeof(FenrerixConfigProvider).Assembly;

        // Each loader assigns a different property, so they share no state. If any loader fails,
        // the awaited WhenAll rethrows the first exception and StartAsync fails.
        await Task.WhenAll(new []
        {
            LoadExtensionConfig(assembly), LoadOsQueryConfig(assembly), LoadFenrerixConfig(assembly),
        });
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The null-forgiving assignments leave these non-nullable properties null, so anything
        // reading them after a stop sees null.
        FenrerixConfig = null!;
        ExtensionConfig = null!;
        OsQueryConfig = null!;
        await Task.CompletedTask;
    }

    private async Task LoadExtensionConfig(Assembly assembly)
    {
        logger.LogInformation("... Loading: Fenrerix.MacOS.Configs.extension.json");

        try
        {
            Stream? stream = assembly.GetManifestResourceStream(ExtensionConfigResourceName);
            using StreamReader reader = new StreamReader(stream!, Encoding.UTF8);
            string jsonString = await reader.ReadToEndAsync();

            ExtensionConfig = JsonConvert.DeserializeObject<ExtensionConfig>(jsonString)!;
        }
        catch (Exception e)
        {
            // Rethrown so that StartAsync fails instead of running without an extension
            // configuration.
            logger.LogCritical(e, "Error loading loading: {name}", ExtensionConfigResourceName);
            throw;
        }
    }

    private async Task LoadOsQueryConfig(Assembly assembly)
    {
        logger.LogInformation("... Loading: Fenrerix.MacOS.Configs.osquery.conf");
        try
        {
            Stream? stream = assembly.GetManifestResourceStream(OsQueryConfigResourceName);
            using StreamReader reader = new StreamReader(stream!, Encoding.UTF8);
            // Kept as raw text; nothing here parses it.
            OsQueryConfig = await reader.ReadToEndAsync();
        }
        catch (Exception e)
        {
            logger.LogCritical(e, "Error loading loading: {name}", OsQueryConfigResourceName);
            throw;
        }
    }

    private async Task LoadFenrerixConfig(Assembly assembly)
    {
        logger.LogInformation("... Loading: Fenrerix.MacOS.Configs.fenrerix.json");
        try
        {
            Stream? stream = assembly.GetManifestResourceStream(FenrerixConfigResourceName);
            using StreamReader reader = new StreamReader(stream!, Encoding.UTF8);
            string jsonString = await reader.ReadToEndAsync();

            FenrerixConfig = JsonConvert.DeserializeObject<FenrerixConfig>(jsonString)!;
            // A resource whose JSON is the literal null deserializes to null. That case is logged
            // without throwing, which leaves FenrerixConfig null.
            if (FenrerixConfig is not null)
            {
                // Both send frequencies always come from the options and replace any values in the
                // bundled fenrerix.json.
                FenrerixConfig.SendFrequencyInSeconds = _intelligenceOptions.SendFrequencyInSeconds;
                FenrerixConfig.FastSendFrequencyInSeconds = _intelligenceOptions.FastSendFrequencyInSeconds;
            }
            else
            {
                logger.LogError("Cannot load fenrerix configuration.");
            }
        }
        catch (Exception e)
        {
            logger.LogCritical(e, "Error loading loading: {name}", FenrerixConfigResourceName);
            throw;
        }
    }

    private void LoadFenrerixEnabledTimestamp()
    {
        logger.LogInformation("... Loading: fenrerixEnabledTimestamp");

        string fenrerixEnabledTimestampFilePath = Path.Join(_cacheOptions.Path, FenrerixEnabledTimestampFileName);

        // Starts from 0, so a missing file or unparsable text reads as never enabled.
        // long.TryParse accepts surrounding whitespace by default, so text with a trailing newline
        // still parses.
        FenrerixEnabledTimestamp = 0;
        if (File.Exists(fenrerixEnabledTimestampFilePath) && long.TryParse(File.ReadAllText(fenrerixEnabledTimestampFilePath), out long timestampVal))
        {
            FenrerixEnabledTimestamp = timestampVal;
        }
    }

    private void WriteFenrerixEnabledTimestamp()
    {
        logger.LogInformation("... Writing: fenrerixEnabledTimestamp");

        string fenrerixEnabledTimestampFilePath = Path.Join(_cacheOptions.Path, FenrerixEnabledTimestampFileName);

        // A missing directory is created. Otherwise any existing file is deleted, and then the
        // current value is written.
        if (!Directory.Exists(_cacheOptions.Path))
        {
            Directory.CreateDirectory(_cacheOptions.Path);
        }
        else if (File.Exists(fenrerixEnabledTimestampFilePath))
        {
            File.Delete(fenrerixEnabledTimestampFilePath);
        }

        File.WriteAllText(fenrerixEnabledTimestampFilePath, FenrerixEnabledTimestamp.ToString());
    }

    private void UpdateEnabledState()
    {
        bool fenrerixEnabled = _remoteConfigWatcher.CurrentFenrerixRemoteConfig.FenrerixEnabled;
        bool shouldHarvestData = false;

        // Harvesting stays off until the hub has delivered settings.
        if (_hubClient.CurrentHubSettings is not null)
        {
            shouldHarvestData = _hubClient.CurrentHubSettings.ShouldHarvestData;
        }

        bool installDisabled = _disablementMonitor.Disabled;
        logger.LogInformation("Installation disabled: {installDisabled}, Remote Fenrerix enabled: {remoteEnabled}, ShouldHarverstData: {shouldHarvestData}", installDisabled, fenrerixEnabled, shouldHarvestData);

        // All three conditions must hold. For example, remote enabled true, ShouldHarvestData true
        // and installDisabled false give true, and flipping any one of them gives false.
        FenrerixEnabled = fenrerixEnabled && shouldHarvestData && !installDisabled;
    }
}
