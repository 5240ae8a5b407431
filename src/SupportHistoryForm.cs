/*
 * Shows one saved customer's support notes and connection history in two read-only tabs and lets
 * staff append a note. Every request goes through the shared StaffApiClient, keyed by the
 * customer's DeviceId, Server and TenantId. LoadData runs when the form is first shown and again
 * after each saved note. IO, HTTP and timeout failures are written to the status label instead of
 * propagating.
 */
using System.Text.Json;

namespace JaldaRio;

internal sealed class SupportHistoryForm : Form
{
    private readonly TextBox notes = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox history = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox input = new() { Dock = DockStyle.Bottom, Height = 90, Multiline = true, MaxLength = 4000 };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30 };
    /// <summary>
    /// Supplied by the caller. This form only calls it and never disposes it.
    /// </summary>
    private readonly StaffApiClient api;
    private readonly SavedCustomer customer;

    public SupportHistoryForm(StaffApiClient api, SavedCustomer customer)
    {
        this.api = api; this.customer = customer;
        Text = customer.Name + " - Destek notları ve geçmiş";
        Size = new Size(820, 620); Icon = Brand.CreateIcon(); StartPosition = FormStartPosition.CenterParent;
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var supportPage = new TabPage("Destek notları"); supportPage.Controls.Add(notes);
        var historyPage = new TabPage("Son 30 gün bağlantıları"); historyPage.Controls.Add(history);
        tabs.TabPages.AddRange([supportPage, historyPage]);
        var save = new Button { Text = "Notu kaydet", Dock = DockStyle.Bottom, Height = 38 };
        // The button stays disabled for the request, which prevents duplicate submits. Input is
        // cleared only after AddNote succeeds, so the text survives a failure. Empty input is not
        // checked here. IsDisposed guards the case where the form closes mid-await.
        save.Click += async (_, _) => { save.Enabled = false; try { await api.AddNote(new SupportNoteEdit(customer.DeviceId, customer.Server, input.Text, customer.TenantId)); input.Clear(); await LoadData(); } catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or TaskCanceledException) { status.Text = e.Message; } finally { if (!IsDisposed) save.Enabled = true; } };
        Controls.Add(tabs); Controls.Add(input); Controls.Add(save); Controls.Add(status);
        // Loading on Shown lets the window appear before the two awaited requests complete.
        Shown += async (_, _) => await LoadData();
    }

    private async Task LoadData()
    {
        try
        {
            var noteList = await api.Notes(customer.DeviceId, customer.Server, customer.TenantId);
            var historyList = await api.History(customer.DeviceId, customer.Server, customer.TenantId);
            // The form may close during either await, and writing to disposed text boxes must be
            // avoided.
            if (IsDisposed) return;
            // Each note becomes a header line with local time and author, followed by its text,
            // with a blank line between notes. For example, 09:00 UTC on a UTC+3 machine shows as
            // 12:00.
            notes.Text = string.Join("\r\n\r\n", noteList.Select(x => $"{x.CreatedUtc.ToLocalTime():dd.MM.yyyy HH:mm} - {x.Author}\r\n{x.Text}"));
            // Entries are raw JSON objects, and utc, event and user must be present for
            // GetProperty to succeed. Seconds is formatted only when it is a JSON number; for
            // example, 125 goes through FormatDuration, while null or a string shows a dash.
            history.Text = string.Join("\r\n", historyList.Select(x => $"{x.GetProperty("utc").GetDateTime().ToLocalTime():dd.MM.yyyy HH:mm} | {x.GetProperty("event").GetString()} | {x.GetProperty("user").GetString()} | {(x.GetProperty("seconds").ValueKind == JsonValueKind.Number ? ViewerForm.FormatDuration(TimeSpan.FromSeconds(x.GetProperty("seconds").GetDouble())) : "—")}"));
            status.Text = "Notlar sunucuda saklanır; yazar ve tarih otomatik eklenir.";
        }
        catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or TaskCanceledException) { if (!IsDisposed) status.Text = e.Message; }
    }

}
