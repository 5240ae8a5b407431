/*
 * Drives a full customer-and-staff session against a loopback ws server and writes PASS or FAIL to
 * result.txt. All steps run inside the Shown handler of an invisible runner form, so every await
 * resumes on the UI thread that owns the MainForm and ViewerForm instances. Private fields and
 * methods of those forms are reached through reflection, while extra raw Peer sockets play the
 * staff side for chat, file and assist packets. Static hooks on DownloadFolder and Program are set
 * for the run and cleared in the finally block. Until, UntilAsync and Receive are the shared
 * polling and reading helpers, each with a timeout.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;

namespace JaldaRio;

/// <summary>
/// Visible end-to-end UI check of a host and a viewer against a local ws server.
/// </summary>
internal static class WorkflowCheck
{
    /// <summary>
    /// Reads a private instance field by reflection. A missing field name fails at GetValue. A null
    /// reference-type field comes back as null, which the wait for a null "session" relies on.
    /// </summary>
    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, Private)!.GetValue(form)!;

    /// <summary>
    /// Calls the private Start with the role flag and false, and returns its Task so the caller can
    /// later wait for the hosting loop to finish.
    /// </summary>
    private static Task Start(MainForm form, bool host) =>
        (Task)typeof(MainForm).GetMethod("Start", Private)!.Invoke(form, [host, false])!;

    /// <summary>
    /// Calls the private End with false. The host shutdowns further down call End with true
    /// directly instead.
    /// </summary>
    private static void Stop(MainForm form) =>
        typeof(MainForm).GetMethod("End", Private)!.Invoke(form, [false]);
    /// <summary>
    /// Shared by every reflection lookup here. It is a static initializer, so it is set before the
    /// helper methods first run.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Blocks until the runner form closes, which happens only in the finally block of its Shown
    /// handler.
    /// </summary>
    public static void Run(string endpoint)
    {
        var uri = new Uri(endpoint);
        // Refuses anything but a plain ws URI on loopback, so the run only ever talks to a local
        // server.
        if (!uri.IsLoopback || uri.Scheme != "ws")
            throw new ArgumentException("Workflow check requires a local ws server.");
        // Test output, including received files under "received" and result.txt, goes below the
        // current directory.
        string directory=Path.Combine(Environment.CurrentDirectory,".test-output","workflow");
        // The runner has zero opacity and no taskbar entry. It only supplies the message loop that
        // the async workflow awaits on.
        Directory.CreateDirectory(directory); using var runner=new Form{ShowInTaskbar=false,Opacity=0};
        runner.Shown+=async(_,_)=>{MainForm? host=null;MainForm? viewer=null;
            try{
                // Received files are looked up later in this directory by their HS_ prefix, so it
                // must be set before any client starts.
                DownloadFolder.CheckDirectory=Path.Combine(directory,"received");
                host=new MainForm(false,false,endpoint,visiblePresence:true); host.Show();
                // The PIN box reaching four characters is the signal that the host got its
                // credentials. The hosting task is kept for the shutdown waits.
                var hosting=Start(host,true); await Until(()=>Field<TextBox>(host,"ownPassword").Text.Length==4);
                var id=Field<TextBox>(host,"ownId").Text; var pin=Field<TextBox>(host,"ownPassword").Text;
                var identity=DeviceSettings.LoadFor(endpoint);
                // The freshly saved identity must match the shown ID and PIN and carry a device
                // key, but must not be persistent yet. Persistence is turned on only near the end.
                if(identity?.Id!=id||identity.Password!=pin||identity.DeviceKey==null||identity.PersistentAccess)
                    throw new IOException("Ordinary client identity was not saved independently of unattended permission.");
                // This first viewer uses requireOwnStorage and is disposed at the end of this
                // block. It only checks the quota label before the main session.
                using(var freeViewer=new MainForm(true,false,endpoint,visiblePresence:true,
                    requireOwnStorage:true))
                {
                    freeViewer.Show();
                    if(!freeViewer.PasteInviteText(new ConnectionInvite(id,pin).Text,true))
                        throw new IOException("Free paste rejected.");
                    await Until(()=>Field<bool>(freeViewer,"approved"));
                    var freeWindow=Field<ViewerForm>(freeViewer,"viewer");
                    await Until(()=>freeWindow.ReceivedFrameCount>0);
                    // Searches every ToolStrip label of the viewer window for the text "5/6".
                    if(!freeWindow.Controls.OfType<ToolStrip>().SelectMany(t=>t.Items.OfType<ToolStripLabel>())
                        .Any(l=>l.Text?.Contains("5/6")==true))throw new IOException("Verified free device quota was not shown.");
                    // Waiting for the host's permission table to empty makes the next viewer start
                    // a fresh approval.
                    Stop(freeViewer); await Until(()=>Field<Dictionary<string,bool>>(host,"permissions").Count==0);
                }
                using var api=new StaffApiClient(endpoint);
                    // The staff token is also published on Program.CheckStaffToken, which finally
                    // resets to null.
                    await api.Login(new StaffCredentials("admin","1"));Program.CheckStaffToken=api.Token;
                    var savedCustomer=await api.Save(null,new CustomerEdit("Background workflow","Checks",id,endpoint,"",false,pin));
                    var connection=await api.Connection(savedCustomer.Id);
                    // The customer record saved with the host's ID and PIN must return the same
                    // device key that the host stored locally.
                    if(connection.DeviceId!=id||connection.Password!=pin||connection.DeviceKey!=identity.DeviceKey)
                        throw new Exception("Saved stable identity/credentials did not round trip.");
                    var metadata=(await api.Customers()).Single(c=>c.Id==savedCustomer.Id).Presence;
                    // Presence must be online and carry both a last-seen time and an uptime.
                    if(metadata is not{Online:true,LastSeenUtc:not null,UptimeSeconds:not null})throw new Exception("Live API metadata missing.");
                    host.Hide();
                    viewer=new MainForm(true,false,endpoint,visiblePresence:true,requireOwnStorage:true);viewer.Show();
                    viewer.Controls.Find("TargetId",true).Single().Text=id;
                    viewer.Controls.Find("TargetPassword",true).Single().Text=pin;
                    // The target fields are filled and the invite is also pasted, so the test only
                    // checks that pasting a valid invite is accepted.
                    if(!viewer.PasteInviteText(new ConnectionInvite(id,pin).Text,true))throw new IOException("Paste-and-connect rejected a valid invite.");
                    await Until(()=>Field<bool>(viewer,"approved")&&Field<bool>(host,"approved"));
                    using var socket=new ClientWebSocket(); await socket.ConnectAsync(uri,CancellationToken.None);
                    using var peer=new Peer(socket); await peer.Send(new("join",id,pin,Action:"frames-v1",Token:api.Token));
                    // A second staff client joining with the same ID, PIN and token must get
                    // "waiting" and then "connected" without any click. Its waiting packet's Id is
                    // used below to address chat to it.
                    var rawWait=await Receive(peer); if(rawWait.Type!="waiting"||(await Receive(peer)).Type!="connected")throw new Exception("Second client was not automatically connected.");
                    var hostChat=Field<ChatDock>(host,"hostChat");var recipients=hostChat.Controls.OfType<Panel>().Single().Controls.OfType<ComboBox>().Single();
                    // Two recipients means the host sees both staff connections. Index 1 is
                    // selected for the replies that follow.
                    await Until(()=>recipients.Items.Count==2);recipients.SelectedIndex=1;
                    var hostHistory=(TextBox)hostChat.Controls.Find("ChatHistory",true).Single();
                    // The packet carries its own display name, but only the message text is
                    // checked in the host history.
                    await peer.Send(new("chat",null,null,"Fake name"){Data="workflow-chat-personel"});
                    await Until(()=>hostHistory.Text.Contains("workflow-chat-personel"));
                    // Sends a host chat message to the raw staff client by its Id, which must then
                    // read back exactly that text.
                    await (Task)typeof(MainForm).GetMethod("SendChat",Private)!.Invoke(host,[rawWait.Id,"workflow-chat-müşteri"])!;
                    if((await Receive(peer)).Data!="workflow-chat-müşteri")throw new Exception("Customer chat reply missing.");
                    var remoteViewer=Field<ViewerForm>(viewer,"viewer");
                    // Each frame check snapshots ReceivedFrameCount and then waits for it to grow,
                    // proving frames still arrive after a window change.
                    await Until(()=>remoteViewer.ReceivedFrameCount>0);var frames=remoteViewer.ReceivedFrameCount;
                    host.Show();host.WindowState=FormWindowState.Minimized;
                    await Until(()=>remoteViewer.ReceivedFrameCount>frames);
                    // After minimizing, the host must still be approved and no longer visible.
                    if(!Field<bool>(host,"approved")||host.Visible)throw new IOException("Minimizing host stopped sharing or failed to enter background.");
                    frames=remoteViewer.ReceivedFrameCount;remoteViewer.WindowState=FormWindowState.Minimized;
                    await Until(()=>remoteViewer.ReceivedFrameCount>frames);remoteViewer.WindowState=FormWindowState.Normal;
                    frames=remoteViewer.ReceivedFrameCount;host.WindowState=FormWindowState.Normal;host.Show();
                    host.Close();
                    // Closing the customer window must leave the form undisposed, and frames must
                    // keep flowing afterwards.
                    if(host.IsDisposed)throw new IOException("Closing the customer UI terminated its agent.");
                    await Until(()=>remoteViewer.ReceivedFrameCount>frames);
                    await Until(()=>typeof(ViewerForm).GetField("description",Private)!.GetValue(remoteViewer) is SessionDescription);
                    var description=(SessionDescription)typeof(ViewerForm).GetField("description",Private)!.GetValue(remoteViewer)!;
                    // At least two monitors, a positive memory size and a computer name must
                    // arrive in the session description.
                    if(description.Monitors.Length<2||description.Computer.MemoryBytes<=0||string.IsNullOrWhiteSpace(description.Computer.Name))
                        throw new Exception("Monitor/computer metadata missing.");
                    ((ToolStripComboBox)typeof(ViewerForm).GetField("monitorSelector",Private)!.GetValue(remoteViewer)!).SelectedIndex=
                        description.Monitors.Length-1;
                    var latencyLabel=(ToolStripLabel)typeof(ViewerForm).GetField("latency",Private)!.GetValue(remoteViewer)!;
                    await Until(()=>latencyLabel.Text.Contains("ms"));
                    var note=await api.AddNote(new(id,endpoint,"Workflow destek notu"));
                    // The note must list the logged-in staff user as its author and come back from
                    // a fresh Notes query.
                    if(note.Author!="admin"||!(await api.Notes(id,endpoint)).Any(n=>n.Id==note.Id))
                        throw new Exception("Support notes did not persist through real API.");
                    await peer.Send(new("assist",Action:"process-list"));var listed=await Receive(peer);
                    // The reply's Data is a JSON RemoteProcessPage, which must report a positive
                    // Total.
                    if(listed.Action!="process-list"||JsonSerializer.Deserialize<RemoteProcessPage>(listed.Data!) is not {Total:>0})
                        throw new Exception("Remote process list did not round trip.");
                    await peer.Send(new("assist",Action:"recording-start"));
                    // During recording the host must show its recordingNotice as a visible Form.
                    // After recording-stop the field must be null again.
                    if((await Receive(peer)).Action!="recording-start"||host.Controls.Count==0||typeof(MainForm).GetField("recordingNotice",Private)!.GetValue(host) is not Form{Visible:true})
                        throw new Exception("Recording started without a visible host notification.");
                    await peer.Send(new("assist",Action:"recording-stop"));
                    if((await Receive(peer)).Action!="recording-stop"||typeof(MainForm).GetField("recordingNotice",Private)!.GetValue(host)!=null)
                        throw new Exception("Recording host notification did not clear.");
                    var timerLabel=remoteViewer.Controls.OfType<ToolStrip>().Single(t=>t.Name=="SessionFeatures")
                        .Items["ConnectionDuration"];
                    // The connection-duration label must move past "00:00:00", so the session
                    // timer is ticking.
                    await Until(()=>!timerLabel.Text.EndsWith("00:00:00"));
                    string dropPath=Path.Combine(directory,"chat-drop.txt");File.WriteAllText(dropPath,"chat file drop payload");
                    await remoteViewer.Chat.DropFiles([dropPath]);
                    // The dropped file must appear exactly once in the received directory with its
                    // HS_ name and the same text.
                    if(File.ReadAllText(Directory.GetFiles(DownloadFolder.CheckDirectory,"HS_chat-drop_*").Single())!="chat file drop payload")
                        throw new Exception("Chat drop did not reach the other computer.");
                    byte[] data=[3,1,4,1,5,9]; string transfer=Guid.NewGuid().ToString("N");
                    // The offer carries the size and uppercase hex SHA-256 of the six bytes. The
                    // host accepts it without any prompt.
                    await peer.Send(new("file-offer",null,null,"workflow.bin",TransferId:transfer,
                        Size:data.Length,Hash:Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))));
                    if((await Receive(peer)).Type!="file-accept")throw new Exception("File did not auto-accept.");
                    await peer.Send(new("file-chunk",TransferId:transfer,Index:0,
                        Data:Convert.ToBase64String(data)));
                    // The acknowledgement's Offset equals the total bytes stored so far, 6 after
                    // the single chunk.
                    if((await Receive(peer)).Offset!=data.Length)throw new Exception("File ACK missing.");
                    await peer.Send(new("file-end",TransferId:transfer)); if((await Receive(peer)).Type!="file-complete")throw new Exception("File completion missing.");
                    // Single() also fails if the upload was saved more than once.
                    var saved=Directory.GetFiles(DownloadFolder.CheckDirectory,"HS_workflow_*").Single();
                    if(!File.ReadAllBytes(saved).SequenceEqual(data))throw new Exception("Automatically saved bytes differ.");

                    // Reverse direction: the staff side may choose an existing
                    // file on the customer computer, then receive it back with
                    // checksum verification.
                    string downloadRequest=Guid.NewGuid().ToString("N");
                    await peer.Send(new("browser-list",null,null,DownloadFolder.CheckDirectory,
                        TransferId:downloadRequest));
                    var browser=await Receive(peer);
                    // The listing of the received directory must include the file just saved, as a
                    // file entry.
                    if(browser.Type!="browser-result"||browser.Entries is null ||
                        !browser.Entries.Any(f=>f.Path==saved&&!f.Directory))
                        throw new Exception("Remote file listing failed.");
                    var downloadId=Guid.NewGuid().ToString("N");
                    // Asks the host to send that saved file back. The host answers with its own
                    // file-offer.
                    await peer.Send(new("browser-download",null,null,saved,TransferId:downloadId));
                    var offer=await Receive(peer);
                    if(offer.Type!="file-offer"||offer.Size!=data.Length)
                        throw new Exception("Remote download did not offer the selected file.");
                    await peer.Send(new("file-accept",TransferId:offer.TransferId));
                    using var downloaded=new MemoryStream();
                    while(true)
                    {
                        var part=await Receive(peer);
                        if(part.Type=="file-end")break;
                        // Each chunk's Offset must equal the bytes already collected, so a gap or
                        // repeat fails at once. Each chunk is acknowledged with the new length,
                        // and the loop ends on file-end.
                        if(part.Type!="file-chunk"||part.Offset!=downloaded.Length)
                            throw new Exception("Reverse transfer chunk invalid.");
                        downloaded.Write(Convert.FromBase64String(part.Data!));
                        await peer.Send(new("file-ack",TransferId:offer.TransferId,
                            Offset:downloaded.Length));
                    }
                    // Both the bytes and the hash announced in the offer must match what arrived.
                    if(!downloaded.ToArray().SequenceEqual(data)||
                        offer.Hash!=Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(downloaded.ToArray())))
                        throw new Exception("Reverse transfer bytes/hash differ.");
                    await peer.Send(new("file-complete",TransferId:offer.TransferId));

                    // 70000 random bytes force several chunks of 24576 bytes, so an interrupted
                    // upload can be tested.
                    byte[] resumeData=System.Security.Cryptography.RandomNumberGenerator.GetBytes(70000);
                    string resumeHash=Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(resumeData));
                    string resumeId=Guid.NewGuid().ToString("N");
                    await peer.Send(new("file-offer",null,null,"resume-flow.bin",Action:"resume-v1",
                        TransferId:resumeId,Size:resumeData.Length,Hash:resumeHash));
                    if((await Receive(peer)).Type!="file-accept")
                        throw new Exception("Resume offer not accepted.");
                    await peer.Send(new("file-chunk",TransferId:resumeId,Index:0,
                        Data:Convert.ToBase64String(resumeData,0,24*1024)));
                    if((await Receive(peer)).Offset!=24*1024)
                        throw new Exception("Resume checkpoint missing.");
                    // Disposing the peer mid-transfer simulates a lost connection. The host must
                    // then drop that recipient and clear its incomingFiles table.
                    peer.Dispose();
                    await Until(()=>recipients.Items.Count==1&&
                        Field<Dictionary<string,IncomingFile>>(host,"incomingFiles").Count==0);
                    using var resumedSocket=new ClientWebSocket(); await resumedSocket.ConnectAsync(uri,CancellationToken.None);
                    using var resumedPeer=new Peer(resumedSocket); await resumedPeer.Send(new("join",id,pin,Action:"frames-v1",Token:api.Token));
                    // The waiting and connected packets of the new join are read and discarded.
                    await Receive(resumedPeer); await Receive(resumedPeer);
                    string resumedId=Guid.NewGuid().ToString("N");
                    // The new offer uses the same name, size and hash but a new TransferId. The
                    // host must answer with the checkpoint it kept, not from zero.
                    await resumedPeer.Send(new("file-offer",null,null,"resume-flow.bin",Action:"resume-v1",
                        TransferId:resumedId,Size:resumeData.Length,Hash:resumeHash));
                    var checkpoint=await Receive(resumedPeer);
                    // The checkpoint must sit at 24576 bytes, with the hash of exactly those
                    // bytes.
                    if(checkpoint.Offset!=24*1024||
                        checkpoint.Hash!=Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(resumeData[..(24*1024)])))
                        throw new Exception("Interrupted transfer did not resume from its verified checkpoint.");
                    long position=checkpoint.Offset;
                    while(position<resumeData.Length)
                    {
                        // From 24576 the loop sends 24576 bytes up to 49152, then the last 20848
                        // up to 70000. Each acknowledgement must equal the new position.
                        int count=(int)Math.Min(24*1024,resumeData.Length-position);
                        await resumedPeer.Send(new("file-chunk",TransferId:resumedId,Index:0,Offset:position,
                            Data:Convert.ToBase64String(resumeData,(int)position,count)));
                        position+=count;if((await Receive(resumedPeer)).Offset!=position)throw new Exception("Resume acknowledgement mismatch.");
                    }
                    await resumedPeer.Send(new("file-end",TransferId:resumedId));
                    // The completed file must hold all 70000 bytes in order.
                    if((await Receive(resumedPeer)).Type!="file-complete"||!File.ReadAllBytes(Directory.GetFiles(DownloadFolder.CheckDirectory,
                        "HS_resume-flow_*").Single()).SequenceEqual(resumeData))throw new Exception("Resumed final bytes differ.");
                    resumedPeer.Dispose();
                    // Disposing the viewer's own peer simulates a network drop on the staff side.
                    Field<Peer>(viewer,"peer").Dispose();

                    // An input send follows the drop. The viewer must first lose approval and then
                    // regain it within 25 seconds on its own.
                    await (Task)typeof(MainForm).GetMethod("SendInput",Private)!.Invoke(viewer,[new Packet("input",Action:"move",X:.5,Y:.5)])!;
                    await Until(()=>!Field<bool>(viewer,"approved"));
                    await UntilAsync(async()=>{await Task.Delay(200);return Field<bool>(viewer,"approved");},25000);
                    // After the viewer stops, the host's socket is dropped. Its session must go
                    // null and then come back with the same ID and PIN.
                    Stop(viewer); Field<Peer>(host,"peer").Dispose();
                    await Until(()=>Field<CancellationTokenSource>(host,"session")==null);
                    await UntilAsync(async()=>{await Task.Delay(200);return Field<CancellationTokenSource>(host,"session")!=null&&
                        Field<TextBox>(host,"ownId").Text==id&&Field<TextBox>(host,"ownPassword").Text==pin;},25000);
                    // Ends hosting with true. The hosting task must finish within five seconds and
                    // the API must then report the customer offline.
                    typeof(MainForm).GetMethod("End",Private)!.Invoke(host,[true]);
                    await hosting.WaitAsync(TimeSpan.FromSeconds(5));
                    await UntilAsync(async()=>(await api.Customers()).Single(c=>c.Id==savedCustomer.Id).Presence is {Online:false},10000);
                    // A brand-new host form restores the saved identity before starting, so the
                    // reopened client must show the same ID and PIN.
                    host.Dispose(); host=new MainForm(false,false,endpoint,visiblePresence:true);host.RestoreDeviceIdentity();host.Show();
                    hosting=Start(host,true);await Until(()=>Field<TextBox>(host,"ownId").Text==id&&
                        Field<TextBox>(host,"ownPassword").Text==pin);
                    var reopened=DeviceSettings.LoadFor(endpoint);
                    // Reopening must keep the device key saved at the start of the run.
                    if(reopened.DeviceKey!=identity.DeviceKey)
                        throw new IOException("Reopened client changed its stable device key.");
                    // Sends enable-persistent with the saved token. The stored settings must then
                    // turn PersistentAccess on while ID, PIN and device key stay the same.
                    await Field<Peer>(host,"peer").Send(new("enable-persistent",Token:reopened.Token));
                    await Until(()=>DeviceSettings.LoadFor(endpoint)?.PersistentAccess==true);
                    if(Field<TextBox>(host,"ownId").Text!=id||Field<TextBox>(host,"ownPassword").Text!=pin||
                        DeviceSettings.LoadFor(endpoint)?.DeviceKey!=identity.DeviceKey)
                        throw new IOException("Enabling persistent access changed identity or credentials.");
                    typeof(MainForm).GetMethod("End",Private)!.Invoke(host,[true]);
                    await hosting.WaitAsync(TimeSpan.FromSeconds(5));
                    await UntilAsync(async()=>(await api.Customers()).Single(c=>c.Id==savedCustomer.Id).Presence is {Online:false},10000);
                    using var logHttp=new HttpClient{DefaultRequestHeaders=
                        {Authorization=new AuthenticationHeaderValue("Bearer",api.Token)}};
                    // The admin log endpoint is reached over http on the same host and port as the
                    // ws endpoint.
                    var logUri=new UriBuilder(endpoint){Scheme="http",Path="/api/admin/logs"}.Uri;
                    using var logs=JsonDocument.Parse(await logHttp.GetStringAsync(logUri));
                    // An audit entry is needed that closes a connection for this device and
                    // records a numeric duration of at least one second.
                    var hasDurationAudit=logs.RootElement.GetProperty("items").EnumerateArray().Any(e=>
                        e.GetProperty("event").GetString()=="connection_closed"&&
                        e.GetProperty("deviceId").GetString()==id&&
                        e.GetProperty("seconds").ValueKind==JsonValueKind.Number&&
                        e.GetProperty("seconds").GetDouble()>=1);
                    if(!hasDurationAudit)
                        throw new Exception("Connection duration missing from actual server audit.");
                    // On any exception the exception text goes to result.txt and the exit code
                    // becomes 1. Finally stops and disposes whichever forms exist, clears both
                    // static hooks and closes the runner, which ends Application.Run.
                    File.WriteAllText(Path.Combine(directory,"result.txt"),
                        "PASS: verified source-device free quota/countdown; paste-and-connect; live frames while customer minimized/closed to tray and viewer minimized/restored; reopened client kept ID/PIN/device key; persistent promotion kept the same identity; stable customer API binding; chat/files/notes/metadata; resumed files and reconnects; recording notification.");}catch(Exception ex){File.WriteAllText(Path.Combine(directory,"result.txt"),"FAIL: "+ex);Environment.ExitCode=1;}
            finally{if(viewer!=null){Stop(viewer);viewer.Close();viewer.Dispose();}if(host!=null){Stop(host);host.Close();host.Dispose();}
                    DownloadFolder.CheckDirectory=null;Program.CheckStaffToken=null;runner.Close();}};
        Application.Run(runner);
    }

    /// <summary>
    /// Same polling as Until, but with an async condition and an adjustable limit. This suits API
    /// queries and waits that must span a reconnect.
    /// </summary>
    private static async Task UntilAsync(
        Func<Task<bool>> ready,
        int milliseconds=10_000)
    {
        long until=Environment.TickCount64+milliseconds;
        while(!await ready())
        {
            // The deadline is checked only after a failed test, so a condition already true
            // returns at once, even at the limit.
            if(Environment.TickCount64>until)
                throw new TimeoutException("Presence API timed out.");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Polls every 30 ms for up to ten seconds from its start. It runs on the UI thread, so
    /// conditions may read controls directly.
    /// </summary>
    private static async Task Until(Func<bool> ready)
    {
        long until=Environment.TickCount64+10_000;
        while(!ready())
        {
            if(Environment.TickCount64>until)
                throw new TimeoutException("Client UI workflow timed out.");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Returns the next text packet other than session-info. The ten-second token covers the whole
    /// loop, so skipped messages do not extend it.
    /// </summary>
    private static async Task<Packet> Receive(Peer peer)
    {
        using var timeout=new CancellationTokenSource(10_000);
        while(true)
        {
            var value=await peer.Read(timeout.Token);
            // A null read means the socket closed, which ends the wait with an IOException instead
            // of a timeout.
            if(value is null)throw new IOException("Socket closed.");
            if(value.Value.Kind!=WebSocketMessageType.Text)continue;
            var packet=Peer.Parse(value.Value.Payload);
            if(packet.Type!="session-info")return packet;
        }
    }
}
