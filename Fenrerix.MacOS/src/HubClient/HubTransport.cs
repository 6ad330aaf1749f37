/*
 * Talks to the hub over a Unix domain socket at the configured path and connects lazily before
 * each send or receive. Incoming frames hold an 8-byte size, a 4-byte message type and a UTF-8
 * payload; the size counts the type field plus the payload, so a size of 104 means a 100-byte
 * payload. SendAsync writes the caller's bytes as they are and adds no framing. A one-slot
 * semaphore serializes connecting and closing, which replace or clear the shared socket, and every
 * failed receive closes the connection so the next call reconnects.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.MacOS.HubClient
{
    /// <summary>
    /// Socket agent connection.
    /// </summary>
    public class HubTransport : IHubTransport
    {
        /// <summary>
        /// Header field widths in bytes; both fields are decoded with BitConverter, which uses the
        /// machine's byte order.
        /// </summary>
        private const long MessageSizeFieldSize = 8;
        private const long MessageTypeFieldSize = 4;
        /// <summary>
        /// Upper bound for a single receive call and for the size of the reusable read buffer.
        /// </summary>
        private const int ReadChunkSize = 8192;

        private readonly UdsCommunicationSettings settings;
        private readonly ILogger<HubTransport> logger;
        private readonly UnixDomainSocketEndPoint udsEndPoint;
        /// <summary>
        /// Held only while connecting or closing; sends and reads use the socket without it.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new(1);
        private Socket udsSocket;

        /// <summary>
        /// Initializes a new instance of the <see cref="HubTransport"/> class.
        /// </summary>
        public HubTransport(IOptions<UdsCommunicationSettings> settings, ILogger<HubTransport> logger)
        {
            this.logger = logger;
            this.settings = settings.Value;
            // The endpoint is built once; TryConnect still checks before each attempt that the
            // socket file exists.
            udsEndPoint = new UnixDomainSocketEndPoint(settings.Value.SocketPath);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HubTransport"/> class.
        /// </summary>
        ~HubTransport()
        {
            Dispose(false);
        }

        /// <inheritdoc />
        public async Task<bool> SendAsync(byte[] request, CancellationToken cancellationToken)
        {
            try
            {
                // Connection failures and send errors both come back as false rather than as an
                // exception.
                var hubConnected = await CheckIfConnectionIsEstablishedAsync(cancellationToken).ConfigureAwait(false);

                if (!hubConnected)
                {
                    return false;
                }

                await SocketSendAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError("Error while sending messages to socket.");
                logger.LogDebug(ex, "Error Message: ");
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public async Task<(bool result, int messageType, string payload)> ReceiveAsync(CancellationToken cancellationToken)
        {
            try
            {
                var hubConnected = await CheckIfConnectionIsEstablishedAsync(cancellationToken);

                if (!hubConnected)
                {
                    return (false, 0, string.Empty);
                }

                var headerResult = await SocketReadAsync(
                        MessageSizeFieldSize,
                        cancellationToken);

                if (!headerResult.result)
                {
                    // After a partial or failed read, the position within the frame is unknown, so
                    // the connection is dropped and the next receive reconnects.
                    CloseConnection();
                    return (false, 0, string.Empty);
                }

                // The size includes the 4-byte type field, so the payload length is payloadSize
                // minus 4; a size below 4 gives a negative length, which SocketReadAsync rejects.
                var payloadSize = BitConverter.ToInt64(headerResult.messageBytes);

                headerResult = await SocketReadAsync(
                    MessageTypeFieldSize,
                    cancellationToken);

                if (!headerResult.result)
                {
                    CloseConnection();
                    return (false, 0, string.Empty);
                }

                var messageType = BitConverter.ToInt32(headerResult.messageBytes);

                var payloadResult = await SocketReadStringAsync(
                    payloadSize - MessageTypeFieldSize,
                    cancellationToken);

                if (!payloadResult.result)
                {
                    CloseConnection();
                    return (false, 0, string.Empty);
                }

                return (true, messageType, payloadResult.message);
            }
            catch (Exception ex)
            {
                logger.LogError("Error while reading messages from socket.");
                logger.LogDebug(ex, "Error Message: ");
                // A receive may throw partway through a frame, so the connection is closed here too.
                CloseConnection();
            }

            return (false, 0, string.Empty);
        }

        /// <inheritdoc />
        public void CloseConnection()
        {
            // Blocks until any connect in progress finishes, then clears the socket so the next
            // send or receive connects again; a null socket is skipped.
            semaphoreSlim.Wait();
            udsSocket?.Close();
            udsSocket = null;
            semaphoreSlim.Release();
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
            // Runs on both the Dispose path and the finalizer path and closes the socket either
            // way.
            CloseConnection();
        }

        /// <summary>
        /// Reuses the socket only when the socket file still exists and the socket reports itself
        /// connected. Otherwise it makes up to MaxRetryNumber attempts and waits
        /// ConnectionRetryIntervalInMilliseconds after each failure: with 3 and 1000, that is three
        /// attempts and about three seconds of waiting before it gives up. A count of zero or less
        /// makes no attempt and returns false. Cancellation during the wait or the delay throws,
        /// and the finally block still releases the semaphore.
        /// </summary>
        private async Task<bool> CheckIfConnectionIsEstablishedAsync(CancellationToken cancellationToken)
        {
            await semaphoreSlim.WaitAsync(cancellationToken);

            try
            {
                bool socketConnected = File.Exists(settings.SocketPath) &&
                                       udsSocket != null && udsSocket.Connected;

                if (socketConnected)
                {
                    logger.LogDebug("Socket already connected");
                    return true;
                }

                var remainingRetries = settings.MaxRetryNumber;

                while (!cancellationToken.IsCancellationRequested && remainingRetries > 0)
                {
                    // A socket's state is unspecified after a failed connect on Unix, so each
                    // attempt takes a new one, and the previous one is released.
                    udsSocket?.Dispose();
                    udsSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    if (await TryConnect(remainingRetries))
                    {
                        return true;
                    }

                    await Task.Delay(settings.ConnectionRetryIntervalInMilliseconds, cancellationToken);
                    logger.LogWarning("Scheduling retry after {Interval}ms", settings.ConnectionRetryIntervalInMilliseconds);
                    remainingRetries--;
                }

                // Leaves no half-made socket behind, so CloseConnection and later checks see null.
                udsSocket?.Dispose();
                udsSocket = null;

                return false;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns false without trying when the socket file is absent; connect errors are logged
        /// as warnings and also return false.
        /// </summary>
        private async Task<bool> TryConnect(int retries)
        {
            try
            {
                logger.LogInformation("Trying to connect with hub server: {SocketPath}", settings.SocketPath);

                if (File.Exists(settings.SocketPath))
                {
                    await udsSocket.ConnectAsync(udsEndPoint).ConfigureAwait(false);
                    return true;
                }

                logger.LogWarning("The socket in path : '{SocketPath}' does not exist." +
                                  " Will retry connecting to socket in {RetryInterval} milliseconds." +
                                  " remainingRetries: {RemainingRetries}",
                    settings.SocketPath, settings.ConnectionRetryIntervalInMilliseconds, retries);
            }
            catch (Exception e)
            {
                logger.LogWarning("Can't connect to the hub server: {ErrorStr}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// SendAsync may accept fewer bytes than offered, so the loop sends the rest from the new
        /// offset until all bytes are written; an empty buffer still makes one zero-length send.
        /// </summary>
        private async Task SocketSendAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            do
            {
                var segment = new ArraySegment<byte>(buffer, offset, buffer.Length - offset);
                var result = await udsSocket.SendAsync(segment, SocketFlags.None, cancellationToken)
                    .ConfigureAwait(false);
                offset += result;
            }
            while (offset < buffer.Length);
        }

        /// <summary>
        /// Reads exactly size bytes in receives of at most 8192 bytes each, so 20000 bytes take at
        /// least three receives: 8192, 8192 and 3616. Sizes below zero or above Array.MaxLength
        /// fail at once, and a size of zero returns success with an empty array. A receive that
        /// returns zero bytes means the peer closed the stream, and the read fails.
        /// </summary>
        private async Task<(bool result, byte[] messageBytes)> SocketReadAsync(long size, CancellationToken cancellationToken)
        {
            if (size < 0 || size > Array.MaxLength)
            {
                return (false, Array.Empty<byte>());
            }

            long remainingBytesToRead = size;
            using var readStream = new MemoryStream();
            // The buffer matches the request when it is smaller than 8192, so header reads
            // allocate only 8 or 4 bytes.
            var chunk = new byte[(int)Math.Min(size, ReadChunkSize)];

            while (!cancellationToken.IsCancellationRequested && remainingBytesToRead > 0)
            {
                var count = (int)Math.Min(remainingBytesToRead, chunk.Length);
                var segment = new ArraySegment<byte>(chunk, 0, count);
                var result = await udsSocket.ReceiveAsync(segment, SocketFlags.None, cancellationToken);

                if (result == 0)
                {
                    return (false, Array.Empty<byte>());
                }

                readStream.Write(chunk, 0, result);
                remainingBytesToRead -= result;
            }

            // Cancellation ends the loop early; a frame read only in part is a failure.
            return (remainingBytesToRead == 0, readStream.ToArray());
        }

        /// <summary>
        /// Decodes as UTF-8 even on failure, when the bytes are either empty or only partly read,
        /// so callers must check the flag before using the text.
        /// </summary>
        private async Task<(bool result, string message)> SocketReadStringAsync(long size, CancellationToken cancellationToken)
        {
            var readResult = await SocketReadAsync(size, cancellationToken);
            return (readResult.result, Encoding.UTF8.GetString(readResult.messageBytes));
        }
    }
}
