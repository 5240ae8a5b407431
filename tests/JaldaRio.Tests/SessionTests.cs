/*
 * Exercises live sessions between the program's host window and either a raw WebSocket client or
 * the program's own support window, all against the shared StubServer fixture, and then
 * unit-checks file receiving, the transfer queue, packet parsing, message size limits and frame
 * sending. Window tests run their bodies on the Ui thread. Network work is moved onto the thread
 * pool by Step, and StartTests.Pump waits on a condition so the host's handlers and the dialogs
 * answered by Answer timers can act meanwhile. Join and Connect both start with ShowHost, which
 * waits for the host's PIN before anyone joins. FakeSocket takes the place of a real socket for
 * the checks at Peer level.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WinMedya;
using Xunit;

namespace JaldaRio.Tests;

/// <summary>Its own server: the check ends with this computer's identity made persistent for it.</summary>
public class WorkflowTests(StubServer server) : IClassFixture<StubServer>
{
    [Fact]
    public void WorkflowCheckPassesAgainstTheServer()
    {
        var (code, folder) = Client.Run("--check-workflow", "--server=" + server.Url);
        var result = Client.Result(folder, ".test-output", "workflow", "result.txt");
        // The result text is the assertion message, so a failure shows the check's own report as
        // well as the exit code.
        Assert.True(code == 0 && result.StartsWith("PASS"), result);
    }
}

/// <summary>
/// All tests here share one StubServer. Each window test builds its own MainForm instances and
/// disposes them through using.
/// </summary>
public class SessionTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// The customer answers the join question: Yes shares the screen with control, No shares it
    /// view only, so file requests are ignored while a latency probe is answered, Cancel refuses.
    /// </summary>
    [Theory]
    [InlineData(DialogResult.Yes)]
    [InlineData(DialogResult.No)]
    [InlineData(DialogResult.Cancel)]
    public void TheCustomerDecidesEachJoin(DialogResult answer) => Ui.Run(() =>
    {
        // A fresh folder holding one known file. Its path is sent as the TransferId, so the host's
        // listing reply can be checked for listed.txt.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jaldario-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "listed.txt"), "x");
        // A MainForm whose first flag is false is the customer's host side here. The support side
        // in the other tests passes true.
        using var host = new MainForm(false, false, server.Url);
        // Join returns the raw peer and its first two packets. session-info packets are already
        // skipped.
        var (peer, packets) = Join(host, answer);
        using var _peer = peer;
        Assert.Equal("waiting", packets[0].Type);
        // Cancel ends the join. The second packet is an error whose data carries the refusal text,
        // and there is no session left to test.
        if (answer == DialogResult.Cancel) { Assert.Equal("error", packets[1].Type); Assert.Contains("reddetti", packets[1].Data); return; }
        // Yes gives a connected packet with Control true, and No gives one with Control false.
        Assert.Equal(("connected", answer == DialogResult.Yes), (packets[1].Type, packets[1].Control));
        var reply = Step(async () =>
        {
            await peer.Send(new("transfer-request", To: "host", TransferId: folder));
            // The probe is sent after the transfer request. A view-only host ignores the request,
            // so the first reply is the probe's answer with offset 7 echoed back. A host with
            // control lists the folder first.
            await peer.Send(new("assist", Action: "probe", Offset: 7));
            return await Next(peer);
        });
        if (answer == DialogResult.No) Assert.Equal(("assist-result", "probe", 7L), (reply.Type, reply.Action, reply.Offset));
        // The folder listing keeps the tag the transfer window waits for.
        else Assert.True(reply is { Type: "browser-result", Id: "transfer" } && reply.Entries!.Any(e => e.Name == "listed.txt"), reply.ToString());
    });

    /// <summary>
    /// Each change of the host's clipboard reaches a "changes" watcher, but the text the viewer
    /// itself wrote there is not sent back.
    /// </summary>
    [Fact]
    public void HostClipboardChangesReachTheWatchingViewer() => Ui.Run(() =>
    {
        using var host = new MainForm(false, false, server.Url);
        var (peer, _) = Join(host, DialogResult.Yes);
        using var _peer = peer;
        // Step needs a result, hence the dummy 0. The Data value "changes" is the mode this
        // watcher asks for.
        Step(async () => { await peer.Send(new("assist", Action: "clipboard-watch", Data: "changes")); return 0; });
        // Waiting until the host's private watcher table holds the entry keeps the clipboard write
        // below from racing the registration.
        Assert.True(StartTests.Pump(() => StaffTests.Field<Dictionary<string, bool>>(host, "clipboardWatchers").Count == 1));
        Clipboard.SetText("birinci");
        // NextClipboardChange skips any other packets until a clipboard-change result arrives.
        Assert.Equal("birinci", Step(() => NextClipboardChange(peer)));
        Step(async () => { await peer.Send(new("assist", Action: "clipboard-set", Data: "ikinci")); return 0; });
        // The viewer's own write must reach this process's clipboard before the next local change
        // is made.
        Assert.True(StartTests.Pump(() => Clipboard.GetText() == "ikinci"));
        Clipboard.SetText("üçüncü");
        // Had the host echoed the viewer's "ikinci", NextClipboardChange would return it here
        // instead of "üçüncü".
        Assert.Equal("üçüncü", Step(() => NextClipboardChange(peer)));
    });

    /// <summary>Closing the viewer window without a note ends the session and saves its report draft.</summary>
    [Fact]
    public void ClosingTheViewerSavesTheServiceReportDraft() => Ui.Run(() =>
    {
        using var host = new MainForm(false, false, server.Url);
        // One timer approves the connection request, and a second one answers the close prompt
        // with its no-note button.
        using var approve = Answer("Heh Süper · Bağlantı isteği", "Yes");
        using var noNote = Answer("Bağlantıyı kapat", "Notsuz kapat");
        using var support = new MainForm(true, false, server.Url, requireOwnStorage: true);
        var viewer = Connect(host, support);
        var id = StartTests.Find<TextBox>(host, "OwnId").Text;
        // Drafts with no company go to the folder given for null.
        var drafts = ServiceReport.DirectoryFor(null);
        // Only drafts for this host's device ID are counted, and the count is compared with the
        // one taken before, so drafts left by other runs do not matter.
        int Saved() => Directory.Exists(drafts) ? Directory.GetFiles(drafts, "*.json").Count(f => JsonSerializer.Deserialize<ServiceReport>(File.ReadAllText(f))!.DeviceId == id) : 0;
        var before = Saved();
        viewer.Close();
        // The draft is written as the viewer closes, so the test waits for both the disposal and a
        // new draft.
        Assert.True(StartTests.Pump(() => viewer.IsDisposed && Saved() > before));
        // Closing the viewer also clears the support form's private approved flag.
        Assert.False(StaffTests.Field<bool>(support, "approved"));
    });

    /// <summary>After a dropped connection the viewer asks the new session's host again to watch its clipboard.</summary>
    [Fact]
    public void AReconnectedViewerWatchesTheHostClipboardAgain() => Ui.Run(() =>
    {
        using var host = new MainForm(false, false, server.Url);
        using var approve = Answer("Heh Süper · Bağlantı isteği", "Yes");
        using var support = new MainForm(true, false, server.Url, requireOwnStorage: true);
        var viewer = Connect(host, support);
        var watchers = StaffTests.Field<Dictionary<string, bool>>(host, "clipboardWatchers");
        // After the connection the host holds exactly one watcher, and its value is true.
        Assert.True(StartTests.Pump(() => watchers.Values.SequenceEqual([true])));
        var before = watchers.Keys.Single();
        // Disposing the support form's private Peer drops the connection without closing the
        // viewer window.
        StaffTests.Field<Peer>(support, "peer").Dispose();
        // The single watcher must now have a different key, which shows that the new session
        // registered again. The limit is 30 000 ms because reconnecting takes longer.
        Assert.True(StartTests.Pump(() => watchers.Count == 1 && watchers.Single() is { Value: true } watcher && watcher.Key != before, 30_000));
        // The reconnect keeps the same viewer window rather than opening a new one.
        Assert.Same(viewer, StaffTests.Field<ViewerForm?>(support, "viewer"));
    });

    /// <summary>The viewer's "Dosya gönder" asks which files to send, and does not open the transfer window.</summary>
    [Fact]
    public void TheViewersSendFileItemAsksForFilesToSend() => Ui.Run(() =>
    {
        using var host = new MainForm(false, false, server.Url);
        using var approve = Answer("Heh Süper · Bağlantı isteği", "Yes");
        using var support = new MainForm(true, false, server.Url, requireOwnStorage: true);
        var viewer = Connect(host, support);
        string? opened = null;
        // Every 200 ms this closes either candidate window and records its title, so a modal
        // dialog cannot block the test.
        using var close = new System.Windows.Forms.Timer { Interval = 200 };
        close.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Text is "Gönderilecek dosyaları seçin" or "Dosya aktarımı").ToArray()) { opened = form.Text; form.Close(); }
        };
        close.Start();
        // The click is posted with BeginInvoke, so it and any modal window it opens run from the
        // message loop while this body goes on to wait.
        viewer.BeginInvoke(() => Item(viewer, "Dosya gönder").PerformClick());
        Assert.True(StartTests.Pump(() => opened is not null));
        Assert.Equal("Gönderilecek dosyaları seçin", opened);
    });

    /// <summary>Control that the customer grants during a view-only session makes Ctrl+Alt+Del usable.</summary>
    [Fact]
    public void ControlGrantedLaterEnablesCtrlAltDel() => Ui.Run(() =>
    {
        using var host = new MainForm(false, false, server.Url);
        // Answering No makes the session view only.
        using var viewOnly = Answer("Heh Süper · Bağlantı isteği", "No");
        using var support = new MainForm(true, false, server.Url, requireOwnStorage: true);
        var viewer = Connect(host, support);
        var sas = Item(viewer, "Ctrl+Alt+Del");
        // Ctrl+Alt+Del starts disabled while the viewer has no control.
        Assert.False(sas.Enabled);
        // This timer approves the host's control prompt after the viewer's request.
        using var grant = Answer("Kontrol isteği", "Yes");
        Item(viewer, "Kontrol iste").PerformClick();
        Assert.True(StartTests.Pump(() => sas.Enabled));
    });

    /// <summary>After a refresh the highlighted process is still the current row, so the stop names it.</summary>
    [Fact]
    public void ProcessStopActsOnTheProcessChosenBeforeARefresh() => Ui.Run(() =>
    {
        var sent = new List<(string Command, string Data)>();
        // The form gets a sending delegate that only records the command and its data.
        using var form = new RemoteTasksForm((command, data, _) => { sent.Add((command, data)); return Task.CompletedTask; }, true);
        form.Show();
        // There are three processes, and the second row carries the values 200 and 20 that the
        // stop request must name.
        var page = new RemoteProcessPage(3, 0, [new(1, 10, "init", 0, 0, 0), new(200, 20, "editor", 1, 0, 0), new(300, 30, "shell", 2, 0, 0)]);
        form.UpdateProcesses(page);
        var grid = StaffTests.Field<DataGridView>(form, "grid");
        grid.CurrentCell = grid.Rows[1].Cells[0];
        // Two refreshes with the same page must leave row 1 as the current row.
        form.UpdateProcesses(page);
        form.UpdateProcesses(page);
        using var yes = Answer("İşlemi sonlandır", "Yes");
        // The Answer timer above confirms the prompt that this button opens.
        form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "İşlemi sonlandır").PerformClick();
        Assert.True(StartTests.Pump(() => sent.Any(s => s.Command == "process-stop")));
        // The stop request carries 200 and 20, the values of the row chosen before the refreshes.
        Assert.Equal(new ProcessStopRequest(200, 20), JsonSerializer.Deserialize<ProcessStopRequest>(sent.Single(s => s.Command == "process-stop").Data));
    });

    /// <summary>Presses a button of every open form with the given title, as a person answering it.</summary>
    static System.Windows.Forms.Timer Answer(string title, string button)
    {
        // Mono shows a message box as a form of its own, so its button can be pressed from here.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // The timer keeps firing until it is disposed, so later dialogs with the same title are
        // answered too. A form without the button is skipped.
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Text == title).ToArray())
                Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text == button)?.PerformClick();
        };
        // The caller owns the timer and stops it by disposing it, usually through using.
        timer.Start();
        return timer;
    }

    /// <summary>The toolbar item of the window with the given text.</summary>
    static ToolStripItem Item(Control root, string text) =>
        Descendants(root).OfType<ToolStrip>().SelectMany(t => t.Items.Cast<ToolStripItem>().SelectMany(i => i is ToolStripDropDownItem d ? d.DropDownItems.Cast<ToolStripItem>().Prepend(i) : [i])).First(i => i.Text == text);

    /// <summary>
    /// Walks the tree depth first, with each control yielded before its own children.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    static T Step<T>(Func<Task<T>> work)
    {
        // Task.Run moves the work off the Ui thread, so its awaits do not post continuations to a
        // thread that is busy waiting for them.
        var task = Task.Run(work);
        Assert.True(StartTests.Pump(() => task.IsCompleted, 30_000));
        // task.Result rethrows a failure of the work, wrapped in an AggregateException.
        return task.Result;
    }

    /// <summary>Shows the host and joins it from a raw client as signed-in staff; the customer answers.</summary>
    (Peer Peer, List<Packet> Replies) Join(MainForm host, DialogResult answer)
    {
        // The approval timer is created only after the host is up, and it is disposed when Join
        // returns.
        var (ownId, ownPin) = ShowHost(host);
        using var click = Answer("Heh Süper · Bağlantı isteği", answer.ToString());
        return Step(async () =>
        {
            // The staff client only supplies a signed-in admin token for the join packet. It is
            // disposed once the join has been sent.
            using var api = new StaffApiClient(server.Url);
            await api.Login(new StaffCredentials("admin", "1"));
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(server.Url), CancellationToken.None);
            var peer = new Peer(socket);
            // The join carries the host's ID and PIN, the name "Test", the frames-v1 action and
            // the staff token.
            await peer.Send(new("join", ownId, ownPin, "Test", Action: "frames-v1", Token: api.Token));
            // The reply list is in order: the first packet read, then the second.
            return (peer, new List<Packet> { await Next(peer), await Next(peer) });
        });
    }

    /// <summary>Shows the host until it has its ID and PIN.</summary>
    static (string Id, string Pin) ShowHost(MainForm host)
    {
        host.Show();
        var (id, pin) = (StartTests.Find<TextBox>(host, "OwnId"), StartTests.Find<TextBox>(host, "OwnPassword"));
        // A four-character PIN means the host has registered and can be joined.
        Assert.True(StartTests.Pump(() => pin.Text.Length == 4));
        return (id.Text, pin.Text);
    }

    /// <summary>Shows the host and has the support form join it by its invite, until frames arrive.</summary>
    static ViewerForm Connect(MainForm host, MainForm support)
    {
        var (id, pin) = ShowHost(host);
        support.Show();
        // The invite text is built from the host's ID and PIN and pasted into the support form,
        // which must accept it.
        Assert.True(support.PasteInviteText(new ConnectionInvite(id, pin).Text, true));
        ViewerForm? viewer = null;
        // The predicate stores the support form's viewer field each time, and the wait ends only
        // once frames have arrived.
        Assert.True(StartTests.Pump(() => (viewer = StaffTests.Field<ViewerForm?>(support, "viewer")) is { ReceivedFrameCount: > 0 }, 30_000));
        return viewer!;
    }

    /// <summary>
    /// Only clipboard-change results end the loop. Each read is bounded by the timeout inside Next.
    /// </summary>
    static async Task<string> NextClipboardChange(Peer peer)
    {
        while (true) if (await Next(peer) is { Type: "assist-result", Action: "clipboard-change" } packet) return packet.Data!;
    }

    static async Task<Packet> Next(Peer peer)
    {
        // One 20 000 ms limit covers the whole call, including any messages that are skipped.
        using var timeout = new CancellationTokenSource(20_000);
        while (true)
        {
            // A null read means the socket closed before a packet came.
            var message = await peer.Read(timeout.Token) ?? throw new IOException("closed");
            // Binary messages are skipped, and only text messages are parsed as packets.
            if (message.Kind != WebSocketMessageType.Text) continue;
            var packet = Peer.Parse(message.Payload);
            if (packet.Type != "session-info") return packet;
        }
    }

    /// <summary>
    /// Yields the SHA-256 digest as 64 uppercase hex characters, because BitConverter's dashed form
    /// has its dashes removed.
    /// </summary>
    static string Hash(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
    /// <summary>
    /// Seeding with the size makes equal sizes give equal bytes, so the same call can be repeated
    /// to rebuild the expected data.
    /// </summary>
    static byte[] Random(int size) { var data = new byte[size]; new Random(size).NextBytes(data); return data; }

    /// <summary>Chunks must come in order (a gap at 1), within 24 KiB and the declared 100 bytes.</summary>
    [Theory]
    [InlineData(1, 10)]
    [InlineData(0, 24577)]
    [InlineData(0, 101)]
    public async Task IncomingFileRefusesChunksOutOfOrderOrSize(long offset, int length)
    {
        // The cases are a first chunk at offset 1, which leaves a gap; 24577 bytes, one more than
        // 24 KiB; and 101 bytes, one more than the declared 100.
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        using var file = IncomingFile.ReceiveIn(directory, "a.bin", 100, Hash(new byte[100]));
        await Assert.ThrowsAsync<InvalidDataException>(() => file.Append(offset, new byte[length], default));
    }

    [Fact]
    public async Task IncomingFilePublishesOnlyBytesMatchingTheHash()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        byte[] data = [1, 2, 3];
        // The expected hash is for different bytes, so the three bytes appended below cannot match
        // it.
        using (var wrong = IncomingFile.ReceiveIn(directory, "a.bin", 3, Hash([9, 9, 9])))
        {
            await wrong.Append(0, data, default);
            await Assert.ThrowsAsync<InvalidDataException>(() => wrong.Commit(default));
        }
        // A failed commit leaves nothing in the target folder itself.
        Assert.Empty(Directory.GetFiles(directory));
        // The name includes a parent-folder step. The committed file must still land inside the
        // folder, under a name matching HS_a_*.bin.
        using var right = IncomingFile.ReceiveIn(directory, "../a.bin", 3, Hash(data));
        await right.Append(0, data, default);
        await right.Commit(default);
        Assert.Equal(data, File.ReadAllBytes(Assert.Single(Directory.GetFiles(directory, "HS_a_*.bin"))));
    }

    /// <summary>
    /// An interrupted resumable file comes back at its checkpoint with the hash of exactly the
    /// bytes kept; a part file longer than the file starts over.
    /// </summary>
    [Fact]
    public async Task ResumableFileContinuesFromItsVerifiedCheckpoint()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var data = Random(30_000);
        var first = IncomingFile.ReceiveResumable(directory, "r.bin", data.Length, Hash(data));
        // Exactly 24576 bytes are sent, which is 24 KiB and the largest chunk allowed.
        await first.Append(0, data[..24576], default);
        // Interrupt keeps the part file for a later resume, and the object is not disposed.
        first.Interrupt();
        using (var resumed = IncomingFile.ReceiveResumable(directory, "r.bin", data.Length, Hash(data)))
        {
            // Received reports 24576, and PrefixHash is the hash of those bytes alone.
            Assert.Equal((24576L, Hash(data[..24576])), (resumed.Received, resumed.PrefixHash));
            // The remaining 30000 − 24576 = 5424 bytes continue at the checkpoint.
            await resumed.Append(24576, data[24576..], default);
            await resumed.Commit(default);
            Assert.Equal(data, File.ReadAllBytes(resumed.Destination));
        }
        var other = Random(10);
        var partial = IncomingFile.ReceiveResumable(directory, "s.bin", 10, Hash(other));
        await partial.Append(0, other[..5], default);
        partial.Interrupt();
        // Stretch the kept part past the declared size, as a damaged cache would.
        var part = Directory.GetFiles(Path.Combine(directory, ".EvroNixTransfers"), "*.partial").Single();
        // 20 bytes is longer than the declared 10.
        File.WriteAllBytes(part, new byte[20]);
        using var restarted = IncomingFile.ReceiveResumable(directory, "s.bin", 10, Hash(other));
        // Received is 0, so the receive starts over instead of resuming.
        Assert.Equal(0, restarted.Received);
    }

    [Fact]
    public void TransferQueueReusesAnItemAndRequeuesAFinishedOne()
    {
        // A fresh name gives a queue that starts empty.
        var queue = TransferQueue.For("ws://q", Guid.NewGuid().ToString("N"), "");
        var item = queue.Add(@"C:\a.txt", true, @"D:\in");
        item.State = "Yarım kaldı";
        // The path and target folder differ only in letter case, and the flag is the same, so the
        // existing item is returned with its state kept.
        Assert.Same(item, queue.Add(@"c:\A.TXT", true, @"d:\IN"));
        Assert.Equal("Yarım kaldı", item.State);
        item.State = "Tamamlandı";
        queue.Add(@"C:\a.txt", true, @"D:\in");
        // Adding a finished item again resets its state to "Bekliyor" without adding a second
        // item.
        Assert.Equal(("Bekliyor", 1), (item.State, queue.Items.Count));
        // A different flag for the same path and folder makes a separate item.
        Assert.NotSame(item, queue.Add(@"C:\a.txt", false, @"D:\in"));
    }

    /// <summary>
    /// A type of 40 characters parses and one of 41 fails. A blank or missing type fails too.
    /// </summary>
    [Theory]
    [InlineData("{\"Type\":\"chat\"}", true)]
    [InlineData("{\"Type\":\"   \"}", false)]
    [InlineData("{\"Data\":\"x\"}", false)]
    [InlineData("{\"Type\":\"0123456789012345678901234567890123456789\"}", true)]
    [InlineData("{\"Type\":\"01234567890123456789012345678901234567890\"}", false)]
    public void PacketTypesMustBeShortAndNonBlank(string json, bool valid)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        if (valid) Assert.NotNull(Peer.Parse(bytes));
        else Assert.ThrowsAny<Exception>(() => Peer.Parse(bytes));
    }

    /// <summary>A text message may be 64 KiB and any message 4 MiB, however it is framed.</summary>
    [Theory]
    [InlineData(WebSocketMessageType.Text, 64 * 1024, true)]
    [InlineData(WebSocketMessageType.Text, 64 * 1024 + 1, false)]
    [InlineData(WebSocketMessageType.Binary, 4 * 1024 * 1024, true)]
    [InlineData(WebSocketMessageType.Binary, 4 * 1024 * 1024 + 1, false)]
    public async Task PeerReadCapsMessageSizes(WebSocketMessageType type, int size, bool accepted)
    {
        // FakeSocket hands out 16 KiB frames, so 64 KiB arrives as four frames and 4 MiB as 256.
        // The cap applies to the whole message.
        using var peer = new Peer(new FakeSocket((new byte[size], type)));
        if (!accepted) { await Assert.ThrowsAsync<InvalidDataException>(() => peer.Read()); return; }
        var message = await peer.Read();
        Assert.Equal((size, type), (message!.Value.Payload.Length, message.Value.Kind));
        // After its one message FakeSocket reports Close, which Read returns as null.
        Assert.Null(await peer.Read());
    }

    /// <summary>
    /// Frames carry a kind and sequence number before a picture addressed to one viewer; the
    /// sender waits for the acknowledgement of the frame it sent, not of any other number.
    /// </summary>
    [Fact]
    public async Task FramesArePrefixedAddressedAndAcknowledgedInTurn()
    {
        var viewer = Guid.NewGuid().ToString("N");
        // Both inputs are too short to read: the 9-byte buffer, and the first 36 bytes of a packed
        // frame.
        Assert.False(Frames.TryRead(new byte[9], out _, out _, out _));
        Assert.False(TargetedFrame.TryUnpack(TargetedFrame.Pack(viewer, [1])[..36], out _, out _));
        // The address "host" is refused.
        Assert.Throws<ArgumentException>(() => TargetedFrame.Pack("host", [1]));
        var socket = new FakeSocket();
        using var sender = new LatestFrameSender(new Peer(socket));
        sender.Offer(TargetedFrame.Pack(viewer, [7, 8]));
        // The first offer goes out without waiting for an acknowledgement.
        Assert.True(SpinWait.SpinUntil(() => socket.Sent.Count == 1, 5000));
        Assert.True(Frames.TryRead(socket.Sent[0], out var kind, out var number, out var payload));
        Assert.True(TargetedFrame.TryUnpack(payload, out var id, out var jpeg));
        // The first frame is a Video frame with number 1, addressed to the viewer.
        Assert.Equal((Frames.Video, 1L, viewer), (kind, number, id));
        Assert.Equal([7, 8], jpeg);
        sender.Offer(TargetedFrame.Pack(viewer, [9]));
        // This acknowledges number 2, which was never sent, so the second offer stays held.
        sender.Acknowledge(2);
        await Task.Delay(300);
        Assert.Single(socket.Sent);
        sender.Acknowledge(1);
        // Acknowledging 1, the frame actually sent, releases the held frame.
        Assert.True(SpinWait.SpinUntil(() => socket.Sent.Count == 2, 5000));
    }

    /// <summary>Plays the given messages in 16 KiB frames, then a close, and keeps what is sent.</summary>
    sealed class FakeSocket(params (byte[] Data, WebSocketMessageType Type)[] messages) : WebSocket
    {
        /// <summary>
        /// The head of the queue is the message being read, and offset is how far into it reading
        /// has got.
        /// </summary>
        readonly Queue<(byte[] Data, WebSocketMessageType Type)> incoming = new(messages);
        int offset;
        public readonly List<byte[]> Sent = [];
        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken ct)
        {
            // Once the messages run out, every receive reports Close.
            if (incoming.Count == 0) return Task.FromResult(new WebSocketReceiveResult(0, WebSocketMessageType.Close, true));
            var (data, type) = incoming.Peek();
            // Each frame is limited by the caller's buffer, by 16 KiB and by what remains of the
            // message.
            int count = Math.Min(Math.Min(buffer.Count, 16 * 1024), data.Length - offset);
            Array.Copy(data, offset, buffer.Array!, buffer.Offset, count);
            offset += count;
            bool end = offset == data.Length;
            // The message is dequeued only on its last frame, and offset resets for the next one.
            if (end) { incoming.Dequeue(); offset = 0; }
            return Task.FromResult(new WebSocketReceiveResult(count, type, end));
        }
        /// <summary>
        /// The lock is there because the sender may send from its own thread.
        /// </summary>
        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken ct)
        { lock (Sent) Sent.Add(buffer.ToArray()); return Task.CompletedTask; }
        /// <summary>
        /// The socket always reports Open, so only the Close receive ends reading.
        /// </summary>
        public override WebSocketState State => WebSocketState.Open;
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        public override string? SubProtocol => null;
        public override void Abort() { }
        public override void Dispose() { }
        public override Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken ct) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus status, string? description, CancellationToken ct) => Task.CompletedTask;
    }
}
