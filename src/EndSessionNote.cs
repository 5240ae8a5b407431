/*
 * Shows a sender's note in a topmost window that does not take focus, and offers static checks for
 * whether it may be shown and for a hash of the note text.
 */
namespace JaldaRio;

using System.Security.Cryptography;

sealed class EndSessionNote:Form{
    internal const string Prefix="Bağlantı sonu notu: ";
    internal const string Capability="end-note-v1";
    internal const string Receipt="end-note-shown";
    /// <summary>
    /// When Program.ServiceAgent is set, showing requires the input desktop to be named Default,
    /// compared ignoring case.
    /// </summary>
    internal static bool CanShow=>!Program.ServiceAgent||string.Equals(ServiceAgentHost.InputDesktop(),"Default",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, so always 64 characters.
    /// </summary>
    internal static string Digest(string text)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Receipts for notes this host has shown, as the sender's id and the Digest of the whole
    /// prefixed chat text that the sender waits for. They are sent on the next clipboard tick.
    /// </summary>
    static readonly List<(string id,string digest)> pending=[];
    internal static void Confirm(string id,string text){lock(pending)pending.Add((id,Digest(text)));}
    internal static (string id,string digest)[] ClaimPending(){lock(pending){var claimed=pending.ToArray();pending.Clear();return claimed;}}
    internal EndSessionNote(string sender,string note){
        Text="Heh Süper · Destek personelinden not";Icon=Brand.CreateIcon();StartPosition=FormStartPosition.CenterScreen;
        ClientSize=new(440,220);MinimumSize=new(360,180);TopMost=true;MaximizeBox=false;Font=new("Segoe UI",10);
        var message=new TextBox{Name="EndNoteText",Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=note,BackColor=Color.White};
        var close=new Button{Text="Kapat",Dock=DockStyle.Right,Width=82};close.Click+=(_,_)=>Close();
        var buttonBar=new Panel{Dock=DockStyle.Bottom,Height=40,Padding=new(0,6,0,0)};buttonBar.Controls.Add(close);
        // Docking runs in reverse add order, so the top label and bottom panel claim their edges
        // before the text box fills the rest.
        Padding=new(12);Controls.Add(message);Controls.Add(buttonBar);Controls.Add(new Label{Text=sender,Dock=DockStyle.Top,Height=27,AutoEllipsis=true});CancelButton=close;
    }
    protected override bool ShowWithoutActivation=>true;
}
