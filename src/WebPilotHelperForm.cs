/*
 * The small window a customer opens beside a WebPilot browser session. It names the server the
 * session runs through and holds the customer's consent to mouse and keyboard control by support
 * staff, which starts off and is given only by ticking the box.
 */
namespace JaldaRio;

internal sealed class WebPilotHelperForm : Form
{
    private readonly CheckBox consent = new() { Name = "ControlConsent", Text = "Destek personelinin bu bilgisayarda fare ve klavyeyi kullanmasına izin veriyorum", Size = new(380, 44), Checked = false };

    public WebPilotHelperForm(string server)
    {
        Text = "Heh Süper · WebPilot yardımcısı " + Brand.VersionLabel; Icon = Brand.CreateIcon(); Font = new("Segoe UI", 10); BackColor = Brand.Background;
        ClientSize = new(420, 220); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        root.Controls.Add(new Label { Text = "WebPilot yardımcısı", AutoSize = true, Font = new Font(Font.FontFamily, 14, FontStyle.Bold) });
        // Only the host is shown: the address itself means nothing to a customer.
        root.Controls.Add(new Label { Text = "Tarayıcıdaki destek oturumu için · Sunucu: " + (Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri.Host : server), AutoSize = true, MaximumSize = new(380, 0) });
        root.Controls.Add(consent);
        var close = new Button { Text = "Kapat", Width = 120, Height = 34 };
        close.Click += (_, _) => Close();
        root.Controls.Add(close);
        Controls.Add(root);
        CancelButton = close;
    }
}
