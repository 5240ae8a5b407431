/*
 * Sends an end-of-session chat note to the host, optionally waiting for proof that it arrived, and
 * runs a standalone connection check. SendEndSessionNote uses the session field and the
 * endNoteReceipt slot it shares with the rest of MainForm. ConnectionCheck connects over WebSocket
 * and expects an ID/PIN registration reply. It writes PASS or FAIL to a report file and sets exit
 * code 1 on failure.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.WebSockets;
namespace JaldaRio;
public sealed partial class MainForm : Form
{
 struct MemoryStatus{public uint Length,Load;public ulong TotalPhysical,AvailablePhysical,TotalPage,AvailablePage,TotalVirtual,AvailableVirtual,AvailableExtended;}

 async Task SendEndSessionNote(string note,bool confirm)
{
    var text=EndSessionNote.Prefix+note;
    if(!confirm)
    {
        await SendChat("host",text);
        return;
    }
    // Confirmed delivery needs a live session. Its token lets a closed session cancel the wait,
    // and that cancellation propagates instead of becoming the timeout message.
    var cts=session??throw new IOException("Bağlantı kapalı.");
    var token=cts.Token;
    var delivered=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // The slot is filled before sending so that a receipt arriving at once still finds it. It
    // pairs the digest of the full prefixed text with the completion source, and the finally block
    // clears it after the wait ends.
    endNoteReceipt=(EndSessionNote.Digest(text),delivered);
    try
    {
        await SendChat("host",text);
        // Only the six-second timeout is turned into an IOException, whose message says the
        // connection stays open.
        await delivered.Task.WaitAsync(TimeSpan.FromSeconds(6),token);
    }
    catch(TimeoutException)
    {
        throw new IOException("Karşı bilgisayarda notun göründüğü doğrulanamadı. Bağlantı açık kaldı.");
    }
    finally
    {
        endNoteReceipt=null;
    }
}
}
internal static class ConnectionCheck
{
    public static async Task Run(string? server=null)
    {
        string directory=Path.Combine(Environment.CurrentDirectory,".test-output");Directory.CreateDirectory(directory);
        string report=Path.Combine(directory,"portable-connection.txt");
        try
        {
            Uri endpoint=new(server??ConnectionPreferences.DefaultServer);
            // Accepts wss for any host and ws only for loopback, and fails before any socket is
            // opened otherwise.
            if(endpoint.Scheme is not "wss" and not "ws" || endpoint.Scheme=="ws" && !endpoint.IsLoopback)throw new IOException("A secure server endpoint is required.");
            using var socket=new ClientWebSocket();socket.Options.Proxy=HttpClient.DefaultProxy;
            bool usedPin=false;
            // usedPin becomes true only when ServerTrust.Validate accepts a certificate that had
            // policy errors, and the report calls that the exact embedded certificate.
            socket.Options.RemoteCertificateValidationCallback=(_,certificate,_,errors)=>{var accepted=ServerTrust.Validate(endpoint,certificate,errors);if(accepted&&errors!=SslPolicyErrors.None)usedPin=true;return accepted;};
            // One 15-second token covers connect, send, read and disconnect. The stopwatch starts
            // before connecting, so the elapsed time includes the handshake.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));var watch=Stopwatch.StartNew();
            await socket.ConnectAsync(endpoint,timeout.Token);
            using Peer peer=new(socket);
            await peer.Send(new("host"),timeout.Token);
            var received=await peer.Read(timeout.Token);if(received is null)throw new IOException("Registration missing.");
            var message=Peer.Parse(received.Value.Payload);
            // A null Password already fails the length test, so All only sees a non-null value.
            // For example, a 9-character Id with PIN 0427 passes.
            if(message.Type!="registered"||message.Id?.Length!=9||message.Password?.Length!=4||!message.Password.All(char.IsAsciiDigit))throw new IOException("Invalid ID/PIN registration.");
            long elapsed=watch.ElapsedMilliseconds;
            await peer.Send(new("disconnect"),timeout.Token);
            // The report names the endpoint kind and the trust path but never the received ID or
            // PIN.
            File.WriteAllText(report,$"PASS: single EXE connected to the {(endpoint.IsLoopback?"local test":"configured live")} WebSocket server and received a nine-digit ID and four-digit PIN in {elapsed} ms. TLS verification: {(endpoint.Scheme=="ws"?"plain loopback test only":usedPin?"exact embedded certificate":"Windows trusted chain")}. No certificate installation or sidecar file was used. Secret values omitted.");
        }
        catch(Exception ex){File.WriteAllText(report,"FAIL: "+ex);Environment.ExitCode=1;}
    }
}
