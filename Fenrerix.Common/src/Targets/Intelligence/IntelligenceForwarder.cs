/*
 * Moves queued records to the Intelligence service on a background loop and keeps the queue within
 * its size and age limits. StartAsync starts the hub client before the loop. StopAsync cancels the
 * loop, waits for it to finish, and only then stops the hub client. Each pass waits, sends at most
 * one batch, and decides from that batch whether the next wait uses the fast frequency.
 */
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Fenrerix.Common.OsQuery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.Common.Targets.Intelligence;

/// <summary>
/// The data target that sends the queue to the Intelligence service. Every SendFrequencyInSeconds
/// (FastSendFrequencyInSeconds while the last batch was full) it sends one batch, commits it when
/// sent and keeps it when not, then purges the queue past its size limit, drops expired rows and
/// vacuums. It also runs the hub client, which nothing else starts.
/// </summary>
public class IntelligenceForwarder : IDataTarget
{
    private readonly ITargetQueue targetQueue;
    private readonly IEventProxy eventProxy;
    private readonly IFenrerixConfigProvider configProvider;
    private readonly IHubClient hubClient;
    private readonly ForwarderOptions options;
    private readonly ILogger<IntelligenceForwarder> logger;
    /// <summary>
    /// Set by StartAsync and null before it, so a StopAsync that comes first only stops the hub
    /// client.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private Task? sendLoop;

    public IntelligenceForwarder(ITargetQueue targetQueue, IEventProxy eventProxy, IFenrerixConfigProvider configProvider,
        IHubClient hubClient, IOptions<ForwarderOptions> options, ILogger<IntelligenceForwarder> logger)
    {
        this.targetQueue = targetQueue;
        this.eventProxy = eventProxy;
        this.configProvider = configProvider;
        this.hubClient = hubClient;
        this.options = options.Value;
        this.logger = logger;
    }

    public string Name => nameof(IntelligenceForwarder);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        hubClient.Start();
        cancellation = new CancellationTokenSource();
        sendLoop = Task.Run(() => SendLoop(cancellation.Token));
        return Task.CompletedTask;
    }

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        cancellation?.Cancel();
        if (sendLoop != null)
        {
            // SendBatchAsync gets no token, so cancellation ends only the delay. A send already
            // running finishes before the hub client stops.
            await sendLoop;
        }

        hubClient.Stop();
    }

    /// <summary>
    /// Sends one batch; true when it was sent and filled the batch size.
    /// </summary>
    private async Task<bool> SendBatchAsync()
    {
        // An empty payload ends the pass here, which also skips the purge, the expiry cleanup and
        // the vacuum.
        var payload = await targetQueue.BeginDequeue();
        if (payload.Length == 0)
        {
            return false;
        }

        var (sent, _) = await eventProxy.SendEvent(payload);
        // The queue keeps the keys of its last BeginDequeue, so this is the row count of the
        // payload just handled.
        var count = await targetQueue.GetLastDequeueSize();
        if (sent)
        {
            await targetQueue.CommitDequeue();
            logger.LogInformation("Sent {count} records to Intelligence.", count);
        }
        else
        {
            await targetQueue.AbortDequeue();
            logger.LogWarning("Sending {count} records failed; they stay queued.", count);
        }

        var removed = 0;
        // Example: MaxQueueSize 10000, PurgeExtraSize 1000 and 10500 queued rows drop the 1500
        // oldest, leaving 9000.
        if (await targetQueue.QueueSizeExceedsMaxLimit())
        {
            removed += await targetQueue.Purge(options.MaxQueueSize, options.PurgeExtraSize);
        }

        // Runs on every pass that had a payload, whatever the send outcome. Vacuum follows only
        // when some row was removed.
        removed += await targetQueue.CleanExpiredRecords(DateTime.UtcNow, options.ExpiryHours);
        if (removed > 0)
        {
            logger.LogInformation("Dropped {removed} records past the queue's limits.", removed);
            await targetQueue.DoVacuum();
        }

        // The fast frequency follows only a successful send of a full batch; a failed send returns
        // to the normal frequency.
        return sent && await targetQueue.BatchLimitPolicy(count);
    }

    private async Task SendLoop(CancellationToken token)
    {
        var fullBatch = false;
        while (!token.IsCancellationRequested)
        {
            var config = configProvider.FenrerixConfig;
            // Read on every pass, so a changed config applies to the next wait. A missing config
            // or value waits 1 second, and values below 1 are raised to 1.
            var seconds = fullBatch ? config?.FastSendFrequencyInSeconds : config?.SendFrequencyInSeconds;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds ?? 1)), token);
                fullBatch = await SendBatchAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // After an error the next wait uses the normal frequency.
                fullBatch = false;
                logger.LogError("Error forwarding records: {error}", ex.Message);
            }
        }
    }
}
