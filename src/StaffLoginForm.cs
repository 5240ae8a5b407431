/*
 * A modal sign-in dialog that checks the username and password fields, builds a StaffApiClient for
 * the server address and logs in with it. On success it exposes that client through Session and
 * closes with OK. The register button opens MemberRegistrationForm with the server text and adopts
 * that form's session in the same way. A busy flag covers each login attempt: it blocks repeat
 * submits and stops the dialog from closing while a request is in flight. Remember exposes the
 * check box state to the caller.
 */
using System.Text.Json;

namespace JaldaRio;

internal sealed class StaffLoginForm : Form
{
    private readonly TextBox user;
    private readonly TextBox password;
    private readonly TextBox server;
    private readonly Label status;
    private readonly Button submit;
    private readonly CheckBox remember;
    /// <summary>
    /// Set for the whole login attempt. Both the early return in SignIn and the FormClosing handler
    /// read it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only after a successful login or registration. SignIn clears its local reference first,
    /// so the finally block never disposes a client that has been handed out here.
    /// </summary>
    public StaffApiClient? Session { get; private set; }
    internal bool Remember => remember.Checked;

    public StaffLoginForm(string url)
    {
        user = new TextBox { Width = 360, PlaceholderText = "Kullanıcı adınız" };
        password = new TextBox { Width = 360, UseSystemPasswordChar = true };
        server = new TextBox { Width = 360 };
        status = new Label { AutoSize = true, MaximumSize = new Size(375, 0), ForeColor = Color.Firebrick };
        submit = new Button { Text = "Giriş yap", Width = 360, Height = 42 };
        remember = new CheckBox { Name = "RememberStaffSession", Text = "Beni hatırla", AutoSize = true };
        Text = "Heh Süper • Kullanıcı girişi " + Brand.VersionLabel;
        Icon = Brand.CreateIcon();
        ClientSize = new Size(430, 420);
        MinimumSize = new Size(446, 440);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Brand.Background;
        Font = new Font("Segoe UI", 10);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.Add(new Label { Text = "Personel girişi", Font = new Font("Segoe UI", 21, FontStyle.Bold), AutoSize = true });
        panel.Controls.Add(new Label { Text = "Kayıtlı müşterilerinize ve bağlantı panelinize erişin.", MaximumSize = new Size(370, 0), AutoSize = true, Margin = new Padding(0, 8, 0, 20) });
        AddField(panel, "Kullanıcı adı", user);
        AddField(panel, "Parola", password);
        panel.Controls.Add(remember);
        var register = new Button { Name = "RegisterMember", Text = "Üye ol", Width = 360, Height = 36 };
        // Only an OK result that carries a non-null session also closes this dialog with OK. Any
        // other outcome leaves the login form open.
        register.Click += (_, _) => { using var form = new MemberRegistrationForm(server.Text); if (form.ShowDialog(this) == DialogResult.OK && form.Session is not null) { Session = form.Session; DialogResult = DialogResult.OK; Close(); } };
        panel.Controls.Add(register);
        submit.BackColor = Brand.Green;
        submit.ForeColor = Color.White;
        submit.FlatStyle = FlatStyle.Flat;
        submit.Click += async (_, _) => await SignIn();
        panel.Controls.Add(submit);
        panel.Controls.Add(status);
        server.Text = url;
        Controls.Add(panel);
        // Makes Enter trigger the same SignIn path as clicking the button.
        AcceptButton = submit;
        // Cancelling the close while busy keeps the controls alive until the awaited login
        // returns, because SignIn's finally block still updates submit.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }

    private static void AddField(FlowLayoutPanel panel, string title, Control control)
    {
        panel.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
        panel.Controls.Add(control);
    }

    private async Task SignIn()
    {
        if (busy) return;
        // The username must contain a non-whitespace character and is trimmed on send. The
        // password only has to be non-empty and is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(user.Text) || password.Text.Length == 0) { status.Text = "Kullanıcı adı ve parolanızı girin."; return; }
        busy = true;
        submit.Enabled = false;
        status.Text = "Giriş yapılıyor…";
        StaffApiClient? client = null;
        try
        {
            client = new StaffApiClient(server.Text);
            await client.Login(new StaffCredentials(user.Text.Trim(), password.Text, null), false);
            Session = client;
            // Nulling client hands ownership to Session, so the finally block disposes the client
            // only when the login failed.
            client = null;
            password.Clear();
            // Reset before Close, otherwise the FormClosing handler would cancel this close.
            busy = false;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (InvalidDataException e)
        {
            // One specific server message is swapped for a longer hint, and any other
            // InvalidDataException text is shown as is. The panel scrolls so the possibly
            // multi-line label stays visible.
            status.Text = e.Message == "Bu işlem için sunucunun yerel yönetim panelini kullanın."
                ? "Sunucu bu girişi yerel panelle sınırlandırdı. Başlangıç parolası 1 ise sunucu bilgisayarında Admin paneli → Kullanıcılar üzerinden parolayı değiştirip yeni parolayla giriş yapın."
                : e.Message;
            (status.Parent as ScrollableControl)?.ScrollControlIntoView(status);
        }
        catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // HTTP and timeout failures get a generic unreachable message, while IO and JSON
            // errors show their own text. Exceptions of any other type are not caught here.
            status.Text = e is HttpRequestException or TaskCanceledException
                ? "Sunucuya ulaşılamadı. Sunucunun açık olduğunu ve adresini kontrol edin."
                : e.Message;
        }
        finally { client?.Dispose(); busy = false; submit.Enabled = true; }
    }

}
