/*
 * Sends screen frames to a peer one at a time, keeping only the newest unsent frame, and waits for
 * each to be acknowledged or time out before sending the next. Also defines the records used for
 * staff sign-in, login validity and user administration.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using WinMedya;

namespace JaldaRio;

public sealed class LatestFrameSender : IDisposable
{
    private readonly Peer peer;
    /// <summary>
    /// Capacity one with DropOldest means a frame offered while a send is pending replaces the
    /// queued one, so only the latest is sent.
    /// </summary>
    private readonly Channel<byte[]> frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    private readonly CancellationTokenSource stopped = new();
    private TaskCompletionSource<bool>? acknowledged;
    private readonly TimeSpan ackTimeout;
    private readonly Func<bool>? isAllowed;
    private readonly object ackGate = new();
    private long sequence;
    private long waiting;
    public Task Completion { get; }

    public LatestFrameSender(Peer peer, TimeSpan? acknowledgementTimeout = null, Func<bool>? isAllowed = null)
    {
        this.peer = peer;
        this.isAllowed = isAllowed;
        ackTimeout = acknowledgementTimeout ?? TimeSpan.FromSeconds(5);
        Completion = Run();
    }

    public void Offer(byte[] frame) => frames.Writer.TryWrite(frame);

    public void Acknowledge(long number)
    {
        // Only the acknowledgement for the number currently awaited completes the wait; zero or
        // stale numbers are ignored.
        lock (ackGate)
            if (number > 0 && waiting == number)
            {
                waiting = 0;
                acknowledged?.TrySetResult(true);
            }
    }

    private async Task Run()
    {
        await foreach (var payload in frames.Reader.ReadAllAsync())
        {
            // Frames skipped here take no sequence number.
            if (isAllowed != null && !isAllowed()) continue;
            var number = Interlocked.Increment(ref sequence);
            var frame = Frames.Prefix(Frames.Video, number, payload);
            // Continuations run asynchronously so TrySetResult inside Acknowledge does not resume
            // this loop while the lock is held.
            var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (ackGate)
            {
                acknowledged = wait;
                waiting = number;
            }
            try
            {
                await peer.Send(frame, WebSocketMessageType.Binary, stopped.Token);
                // A timeout throws here; unless stopping, it is rethrown, ending the loop and
                // faulting Completion.
                await wait.Task.WaitAsync(ackTimeout, stopped.Token);
            }
            catch
            {
                if (!stopped.IsCancellationRequested) throw;
            }
            finally
            {
                // Clearing the number makes a late acknowledgement for this frame a no-op.
                lock (ackGate)
                    if (waiting == number) waiting = 0;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends any pending send or wait, and completing the writer lets
        // ReadAllAsync finish.
        stopped.Cancel();
        frames.Writer.TryComplete();
    }
}

public sealed record StaffCredentials(string UserName, string Password, string? SetupKey = null);
public sealed record StaffLogin(string Token, string UserName, DateTime ExpiresUtc, bool IsAdmin = false,
    DateTime? ValidUntilUtc = null, string? TenantId = null, string? CompanyName = null)
{
    /// <summary>
    /// Admins always pass; others need no end date or one still in the future.
    /// </summary>
    public bool CanConnect => IsAdmin || ValidUntilUtc == null || ValidUntilUtc > DateTime.UtcNow;
    /// <summary>
    /// Partial days round up and expired dates clamp to zero, so 1.2 days left gives 2.
    /// </summary>
    public int? RemainingDays => ValidUntilUtc is { } v
        ? Math.Max(0, (int)Math.Ceiling((v - DateTime.UtcNow).TotalDays))
        : null;
}
public sealed record AdminUserEdit(string UserName, string Password, bool IsAdmin, bool Enabled,
    string? ValidUntilDate, string? TenantId = null, string? CompanyName = null,
    string? FullName = null, string? Email = null, string? Phone = null);
