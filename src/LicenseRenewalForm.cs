/*
 * Lets a user send a licence renewal request with an optional note and see their earlier requests
 * in a grid. Each row keeps its LicenseRenewal in Tag, so selecting a row fills the read-only
 * details box with the request note and the admin reply. Submit, refresh and the first load on
 * Shown all go through Execute, which runs one action at a time, disables submit and reports
 * expected network or parse errors in the status label. After submitting, the list reloads from
 * the server instead of adding the row locally.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JaldaRio;

internal sealed class LicenseRenewalForm : Form
{
    private readonly StaffApiClient api;
    private readonly DataGridView grid = new() { BackgroundColor = Color.White, Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox message = new() { Dock = DockStyle.Fill, Multiline = true, MaxLength = 1000, PlaceholderText = "Yenileme için notunuz (isteğe bağlı)" };
    private readonly TextBox details = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label status = new() { Dock = DockStyle.Fill, ForeColor = Color.DimGray };
    private readonly Button submit = new() { Text = "Yenileme talebi gönder", AutoSize = true, BackColor = Brand.Green, ForeColor = Color.White };
    /// <summary>
    /// True while an Execute action is running. It blocks overlapping actions and stops the form
    /// from closing mid-request.
    /// </summary>
    private bool busy;

    public LicenseRenewalForm(StaffApiClient client, bool layoutCheck = false)
    {
        api = client;
        Text = "Heh Süper · Lisans yenileme";
        Icon = Brand.CreateIcon();
        Font = new Font("Segoe UI", 10.0f);
        BackColor = Brand.Background;
        // The form is kept inside the working area. On a 1366×728 area the size is 900×590; on an
        // 800×600 area it is 740×520.
        ClientSize = new Size(Math.Min(900, Screen.PrimaryScreen!.WorkingArea.Width - 60), Math.Min(590, Screen.PrimaryScreen.WorkingArea.Height - 80));
        StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 6 };
        // -1 marks the grid row, which takes the remaining height as 100 percent; the other rows
        // have fixed pixel heights.
        foreach (var height in new[] { 48, -1, 90, 72, 42, 42 })
        {
            layout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
        }
        layout.Controls.Add(new Label { Text = "Lisans yenileme taleplerim\nAdmin onaylayıp yeni bitiş tarihi tanımladığında lisansınız güncellenir.", Dock = DockStyle.Fill }, 0, 0);
        foreach (var column in new[] { ("Created", "Talep tarihi"), ("Status", "Durum"), ("Updated", "Son işlem"), ("Until", "Yeni lisans bitişi") })
        {
            grid.Columns.Add(column.Item1, column.Item2);
        }
        layout.Controls.Add(grid, 0, 1);
        var requestGroup = new GroupBox { Text = "Talep ve admin yanıtı", Dock = DockStyle.Fill };
        requestGroup.Controls.Add(details);
        layout.Controls.Add(requestGroup, 0, 2);
        var messageGroup = new GroupBox { Text = "Yenileme notunuz (isteğe bağlı)", Dock = DockStyle.Fill };
        messageGroup.Controls.Add(message);
        layout.Controls.Add(messageGroup, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var refresh = new Button { Text = "Yenile", AutoSize = true };
        buttons.Controls.Add(submit);
        buttons.Controls.Add(refresh);
        layout.Controls.Add(buttons, 0, 4);
        layout.Controls.Add(status, 0, 5);
        Controls.Add(layout);

        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentRow?.Tag is LicenseRenewal item)
            {
                details.Text = "Talebiniz: " + item.Message + "\r\nAdmin yanıtı: " + item.AdminReply;
            }
        };
        // The note is trimmed and may be empty. It is cleared only after RequestRenewal succeeds,
        // so a failed send keeps the user's text.
        submit.Click += async (_, _) => await Execute(async () =>
        {
            await api.RequestRenewal(message.Text.Trim());
            message.Clear();
            await LoadRequests();
            status.Text = "Talebiniz admin paneline iletildi. Durumunu bu ekrandan takip edebilirsiniz.";
        });
        refresh.Click += async (_, _) => await Execute(LoadRequests);
        // With layoutCheck set, the form opens without calling the server.
        Shown += async (_, _) => { if (!layoutCheck) await Execute(LoadRequests); };
        // Closing is refused while a request is running, so the action cannot keep using controls
        // after they are disposed.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// If busy is already set, a second click returns without doing anything. Only the listed
    /// exception types are caught and shown in the status label; any other exception still
    /// propagates. The finally block always clears busy.
    /// </summary>
    private async Task Execute(Func<Task> action)
    {
        if (busy)
        {
            return;
        }
        busy = true;
        submit.Enabled = false;
        try
        {
            await action();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            status.Text = e.Message;
        }
        finally
        {
            busy = false;
            // The form can be disposed while the action is awaited, so the button is enabled again
            // only if it still exists.
            if (!IsDisposed)
            {
                submit.Enabled = true;
            }
        }
    }

    private async Task LoadRequests()
    {
        var rows = await api.Renewals();
        // Rows are cleared only after Renewals returns, so a failed load leaves the previous list
        // in place.
        grid.Rows.Clear();
        foreach (var item in rows)
        {
            // Known status codes map to Turkish labels, and unknown codes are shown as received.
            // Missing update or expiry dates are shown as "—". Dates are converted from UTC to
            // local time.
            grid.Rows[grid.Rows.Add(item.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), item.Status switch { "pending" => "Bekliyor", "reviewing" => "İnceleniyor", "approved" => "Onaylandı", "rejected" => "Reddedildi", _ => item.Status }, item.UpdatedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—", item.ValidUntilUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—")].Tag = item;
        }
        if (grid.Rows.Count > 0)
        {
            // Setting CurrentCell selects the first row. Its details are also filled directly, so
            // the details box is updated even if SelectionChanged does not fire.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            if (grid.Rows[0].Tag is LicenseRenewal first)
            {
                details.Text = "Talebiniz: " + first.Message + "\r\nAdmin yanıtı: " + first.AdminReply;
            }
        }
        // The status text depends only on whether the list is empty.
        status.Text = rows.Length == 0 ? "Henüz talebiniz yok. Aşağıdan yenileme talebi gönderebilirsiniz." : "Bekleyen talep varken ikinci bir talep oluşturulmaz. Yenile ile güncel durumu görebilirsiniz.";
    }
}
