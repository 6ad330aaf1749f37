/*
 * Keeps the current hub settings and announces each new set through NewSettingsDetected, taking
 * them either from preconfigured options or from messages read from an IHubTransport. The
 * constructor picks the source: preconfigured settings with a non-empty HMAC become the fixed
 * source and are cached to disk, and otherwise the cached file seeds CurrentHubSettings. Start
 * launches a background loop that receives and parses settings until Stop cancels its token and
 * closes the transport. Dispose stops the client and then disposes the transport and the token
 * source. syncObj guards isRunning, the token source and the settings field, which callers and the
 * loop share.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Fenrerix.MacOS.HubClient
{
    /// <summary>
    /// HubClient is responsible for communicating with the hub application.
    /// </summary>
    public class HubClient : IHubClient
    {
        /// <summary>
        /// File name joined to the cache path; the file holds only the device ownership part of the
        /// settings.
        /// </summary>
        private const string TelemetryPermissionSettingsFileName = "telemetrySettings.json";
        /// <summary>
        /// A frame from the hub must carry this message type to be parsed as settings; any other
        /// type is logged and dropped.
        /// </summary>
        internal const int ConfigurationUpdateMessageType = 1501;

        private readonly object syncObj = new();
        private readonly string cachePath;
        private readonly ILogger<HubClient> logger;
        /// <summary>
        /// Set only when the injected options have a non-empty HMAC; when set, the client never
        /// reads from the transport and RequestRefreshSettingsAsync sends nothing.
        /// </summary>
        private readonly HubSettings preConfiguredHubSettings;
        private IHubTransport hubTransport;
        private CancellationTokenSource cancellationTokenSource;
        private HubSettings currentHubSettings;
        private bool isRunning;

        /// <summary>
        /// Initializes a new instance of the <see cref="HubClient"/> class.
        /// </summary>
        public HubClient(IHubTransport hubTransport,
            ILogger<HubClient> logger,
            IOptions<NativeCacheOptions> cacheOptions,
            IOptions<HubSettings> preConfiguredHubSettings = null)
        {
            this.hubTransport = hubTransport;
            this.logger = logger;
            cachePath = cacheOptions.Value.Path;

            // With a non-empty HMAC the options become both the fixed source and the current
            // settings, and their device ownership is cached at once; a missing options object or
            // an empty HMAC falls back to the cached file.
            if (!string.IsNullOrEmpty(preConfiguredHubSettings?.Value.HMAC))
            {
                this.preConfiguredHubSettings = preConfiguredHubSettings?.Value;
                CurrentHubSettings = preConfiguredHubSettings?.Value;
                WriteTelemetryPermissionSettings();
            }
            else
            {
                // A missing or unreadable file yields null, which leaves CurrentHubSettings null
                // until the hub sends settings.
                var loadedHubSettings = LoadTelemetryPermissionSettings();
                if (loadedHubSettings != null)
                {
                    CurrentHubSettings = loadedHubSettings;
                }
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HubClient"/> class.
        /// </summary>
        ~HubClient()
        {
            Dispose(false);
        }

        /// <inheritdoc />
        public event EventHandler<HubSettings> NewSettingsDetected;

        /// <inheritdoc />
        public HubSettings CurrentHubSettings
        {
            get
            {
                lock (syncObj)
                {
                    return currentHubSettings;
                }
            }
            set
            {
                lock (syncObj)
                {
                    currentHubSettings = value;
                }
            }
        }

        /// <inheritdoc />
        public void Start()
        {
            // The token source is created under the same lock as isRunning, so a concurrent Stop
            // sees both together; a second Start while running only logs.
            lock (syncObj)
            {
                if (isRunning)
                {
                    logger.LogDebug("The hub client is running.");
                    return;
                }

                cancellationTokenSource = new CancellationTokenSource();
                isRunning = true;
            }

            // Called after the lock is released; the loop runs on the thread pool, so Start
            // returns at once.
            ListenForHubMessages(cancellationTokenSource.Token);
        }

        /// <inheritdoc />
        public void Stop()
        {
            lock (syncObj)
            {
                if (!isRunning)
                {
                    logger.LogDebug("The hub client is not running.");
                    return;
                }

                // Cancelling ends the listener loop and any receive waiting on the token; the
                // connection is then closed, so the next receive connects afresh.
                cancellationTokenSource?.Cancel();

                hubTransport.CloseConnection();

                isRunning = false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> RequestRefreshSettingsAsync()
        {
            lock (syncObj)
            {
                if (!isRunning)
                {
                    return false;
                }
            }

            // With preconfigured settings there is nothing to refresh from the hub, so the call
            // reports success without sending anything.
            if (preConfiguredHubSettings != null)
            {
                return true;
            }

            try
            {
                logger.LogInformation("Sending refresh settings request to hub ...");
                // The request goes out as raw bytes from ToByteArray; SendAsync connects first
                // when needed and returns false when no connection could be made.
                HmacFailureRequest request = new();
                var requestSent = await hubTransport.SendAsync(request.ToByteArray(), CancellationToken.None);
                if (requestSent == false)
                {
                    logger.LogError("Failed to send request to hub.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Workspace ONE agent communication error.");
                logger.LogDebug(ex, "Error Message: ");
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        /// <summary>
        /// This method is meant to be overridden.
        /// </summary>
        /// <param name="disposing">Indicates if we are disposing the managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // From the finalizer the transport and token source may be in use elsewhere or already
            // finalized, so only Dispose releases them.
            if (!disposing)
            {
                return;
            }

            // Stop cancels the loop and closes the connection before the transport is disposed; on
            // a second Dispose, Stop finds the client not running and the null checks skip the
            // rest.
            Stop();

            // Dispose managed state (managed objects).
            hubTransport?.Dispose();
            hubTransport = null;

            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        /// <summary>
        /// Each pass either republishes the preconfigured settings and then sleeps ten minutes (10
        /// × 60 × 1000 = 600,000 ms), or waits for one message from the hub. Exceptions are logged
        /// and the loop goes on, so it ends only when the token is cancelled.
        /// </summary>
        private void ListenForHubMessages(CancellationToken cancellationToken)
        {
            Task.Run(
                async () =>
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (preConfiguredHubSettings != null)
                        {
                            NewSettingsDetected?.Invoke(this, preConfiguredHubSettings);
                            Thread.Sleep(10 * 60 * 1000);
                            continue;
                        }

                        try
                        {
                            logger.LogInformation("Waiting for hub messages ...");

                            var hubInfo = await TryReceiveSettings(cancellationToken);

                            // isRunning is read again after the receive, so settings that arrive
                            // after Stop are discarded instead of being stored and announced.
                            var running = false;
                            lock (syncObj)
                            {
                                running = isRunning;
                            }

                            if (hubInfo != null && running)
                            {
                                // The new settings are stored before they are cached, because
                                // WriteTelemetryPermissionSettings reads the current field;
                                // subscribers are told only after both steps.
                                CurrentHubSettings = hubInfo;
                                WriteTelemetryPermissionSettings();
                                NewSettingsDetected?.Invoke(this, hubInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Workspace ONE agent communication error");
                            logger.LogDebug(ex, "Error Message: ");
                        }
                    }
                }, cancellationToken);
        }

        /// <summary>
        /// Returns null when the receive fails, when the message type is not 1501, when the payload
        /// is not valid settings JSON, or when the payload deserializes to null, as the JSON
        /// literal null does.
        /// </summary>
        private async Task<HubSettings> TryReceiveSettings(CancellationToken cancellationToken)
        {
            if (preConfiguredHubSettings != null)
            {
                return preConfiguredHubSettings;
            }

            var (result, messageType, payload) = await hubTransport.ReceiveAsync(cancellationToken);
            if (result)
            {
                if (messageType != ConfigurationUpdateMessageType)
                {
                    logger.LogError("Invalid message type received from hub: {MessageType}", messageType);
                    return null;
                }

                try
                {
                    var hubSettings = JsonConvert.DeserializeObject<HubSettings>(payload);
                    if (hubSettings == null)
                    {
                        logger.LogError("Invalid Hub settings format received: {Payload}", payload);
                        return null;
                    }

                    // Valid settings are logged only through their redacted description, while
                    // payloads that cannot be parsed are logged as received.
                    logger.LogInformation("Hub settings received: {Settings}", hubSettings.RedactedDescription());
                    return hubSettings;
                }
                catch (JsonException)
                {
                    logger.LogError("Invalid hub setting format: {Payload}", payload);
                }
            }
            else
            {
                logger.LogError("Failed to get the configuration from hub");
            }

            return null;
        }

        /// <summary>
        /// Returns the deserialized cache file, or null when the file is missing or reading or
        /// parsing throws; the writer stores only device ownership, so that is the only field this
        /// file fills in.
        /// </summary>
        private HubSettings LoadTelemetryPermissionSettings()
        {
            logger.LogInformation("... Loading: {name:l}", TelemetryPermissionSettingsFileName);

            try
            {
                var filePath = Path.Join(cachePath, TelemetryPermissionSettingsFileName);
                if (!File.Exists(filePath))
                {
                    return null;
                }

                var settings = File.ReadAllText(filePath);
                var allowedSettings = JsonConvert.DeserializeObject<HubSettings>(settings);

                logger.LogInformation("Loading cached hub settings: {settings}", settings);
                return allowedSettings;
            }
            catch (Exception)
            {
                logger.LogError("Error reading cached Hub settings.");
                return null;
            }
        }

        /// <summary>
        /// Overwrites the cache file with a new HubSettings that copies only DeviceOwnership from
        /// the current settings field. The directory is created when missing, and any failure,
        /// including null current settings, is logged and swallowed.
        /// </summary>
        private void WriteTelemetryPermissionSettings()
        {
            logger.LogInformation("... Saving: {name:l}", TelemetryPermissionSettingsFileName);

            try
            {
                var fullPath = Path.Join(cachePath, TelemetryPermissionSettingsFileName);
                // An existing file is deleted before writing; when the directory had to be
                // created, there is no file to delete.
                if (!Directory.Exists(cachePath))
                {
                    Directory.CreateDirectory(cachePath);
                }
                else if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                var allowedReportSettings = new HubSettings
                {
                    DeviceOwnership = currentHubSettings.DeviceOwnership
                };

                File.WriteAllText(fullPath, JsonConvert.SerializeObject(allowedReportSettings));
                logger.LogInformation("Cached Hub settings: {config:l}", allowedReportSettings);
            }
            catch (Exception)
            {
                logger.LogError("Error writing cached Hub settings.");
            }
        }
    }
}
