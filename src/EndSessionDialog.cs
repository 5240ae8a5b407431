/*
 * Asked when support closes a viewer: leave the customer a note and close, close without a note,
 * or stay connected. OK with a null Note means closing without one.
 */
namespace JaldaRio;

sealed class EndSessionDialog : Form
{
    internal string? Note { get; private set; }

    internal EndSessionDialog()
    {
        Text = "Bağlantıyı kapat"; Icon = Brand.CreateIcon(); StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(460, 240); MinimumSize = new(380, 220); MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; Font = new("Segoe UI", 10); Padding = new(12);
        var text = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        var leave = new Button { Text = "Not bırak ve kapat", AutoSize = true };
        // An empty note is not sent: the click only puts the cursor in the box, and the dialog
        // stays open.
        leave.Click += (_, _) => { if (string.IsNullOrWhiteSpace(text.Text)) { text.Focus(); return; } Note = text.Text; DialogResult = DialogResult.OK; };
        var close = new Button { Text = "Notsuz kapat", AutoSize = true, DialogResult = DialogResult.OK };
        var stay = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new(0, 8, 0, 0) };
        actions.Controls.AddRange([stay, close, leave]);
        // Docking runs in reverse add order, so the label and the buttons take their edges before
        // the text box fills the rest.
        Controls.Add(text); Controls.Add(actions);
        Controls.Add(new Label { Text = "Bağlantı kapanırken müşterinin ekranında gösterilecek bir not bırakabilirsiniz.", Dock = DockStyle.Top, Height = 44 });
        CancelButton = stay;
    }
}
