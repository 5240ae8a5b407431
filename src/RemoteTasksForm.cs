/*
 * Shows the remote machine's processes one page at a time in a read-only grid and can ask for one
 * of them to be ended. Every request goes out through the injected send delegate. Replies are not
 * awaited here: they arrive later through UpdateProcesses. A pending flag links these two paths,
 * so timer ticks and button clicks cannot stack up requests while one is still unanswered.
 */
namespace JaldaRio;
using System.Text.Json;

internal sealed class RemoteTasksForm : Form
{
    /// <summary>
    /// Takes a command name, an optional JSON payload and a page number.
    /// </summary>
    private readonly Func<string, string, long, Task> send;
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false };
    private readonly Label state = new() { AutoSize = true, Padding = new Padding(8) };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 3000 };
    /// <summary>
    /// Zero-based, and shown as page + 1.
    /// </summary>
    private int page;
    private bool pending;
    /// <summary>
    /// Set to Environment.TickCount64 when a request goes out, so RefreshTasks can let a stale
    /// pending flag expire.
    /// </summary>
    private long requestedAt;

    public RemoteTasksForm(Func<string, string, long, Task> sender, bool control)
    {
        send = sender;
        Text = "Uzak görev yöneticisi";
        Size = new Size(850, 520);
        MinimumSize = new Size(650, 350);
        StartPosition = FormStartPosition.CenterParent;
        grid.Columns.Add("Name", "İşlem");
        grid.Columns.Add("Pid", "PID");
        grid.Columns.Add("Cpu", "CPU %");
        grid.Columns.Add("Memory", "RAM (MB)");
        grid.Columns.Add("Io", "G/Ç (KB/sn)");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var previous = new Button { Text = "Önceki" };
        previous.Click += async (_, _) => { page = Math.Max(0, page - 1); await RefreshTasks(); };
        var next = new Button { Text = "Sonraki" };
        // No upper limit is checked here, because UpdateProcesses overwrites page with the page
        // number the reply reports.
        next.Click += async (_, _) => { page++; await RefreshTasks(); };
        var refresh = new Button { Text = "Yenile" };
        refresh.Click += async (_, _) => await RefreshTasks();
        var stop = new Button { Text = "İşlemi sonlandır", AutoSize = true, Enabled = control };
        stop.Click += async (_, _) =>
        {
            // Tag holds the RemoteProcessItem that UpdateProcesses attached, so an empty grid or
            // no current row does nothing.
            if (grid.CurrentRow?.Tag is not RemoteProcessItem row)
                return;
            if (MessageBox.Show(this, $"{row.Name} ({row.Pid}) kapatılsın mı? Kaydedilmemiş veriler kaybolabilir.", "İşlemi sonlandır", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // The process's start time is sent together with its PID, and the page argument is
            // passed as 0.
            await send("process-stop", JsonSerializer.Serialize(new ProcessStopRequest(row.Pid, row.Started)), 0);
        };
        buttons.Controls.AddRange([previous, next, refresh, stop, state]);
        Controls.Add(grid);
        Controls.Add(buttons);
        timer.Tick += async (_, _) => await RefreshTasks();
        // The first refresh happens when the form is shown, so the first timer tick comes 3 s
        // after it.
        Shown += async (_, _) => { await RefreshTasks(); timer.Start(); };
        FormClosed += (_, _) => timer.Dispose();
    }

    private async Task RefreshTasks()
    {
        // While a reply is outstanding, further calls are dropped for 10 s. For example, a request
        // sent at 5000 ms blocks a call at 12000 ms, but a call at 15000 ms sends again even if no
        // reply came.
        if (pending && Environment.TickCount64 - requestedAt < 10_000)
            return;
        pending = true;
        requestedAt = Environment.TickCount64;
        // If sending throws, pending is cleared so the next tick can retry, and the error text is
        // shown in the label.
        try { await send("process-list", null, page); }
        catch (Exception error) { pending = false; state.Text = error.Message; }
    }

    /// <summary>
    /// Reply path: it clears pending and replaces every row with the received page.
    /// </summary>
    public void UpdateProcesses(RemoteProcessPage result)
    {
        if (IsDisposed)
            return;
        pending = false;
        page = result.Page;
        // The selected PID is remembered before the rows are cleared, so the same process stays
        // current and highlighted if it is still on the page.
        var selected = (grid.CurrentRow?.Tag as RemoteProcessItem)?.Pid;
        grid.Rows.Clear();
        foreach (var item in result.Items)
        {
            // Memory is divided by 1048576, so 52428800 bytes shows as "50.0". I/O is divided by
            // 1024, so 2048 bytes/s shows as "2".
            var index = grid.Rows.Add(item.Name, item.Pid, item.Cpu, (item.Memory / 1048576d).ToString("F1"), (item.IoBytesPerSecond / 1024.0).ToString("F0"));
            grid.Rows[index].Tag = item;
            if (item.Pid == selected)
                grid.CurrentCell = grid.Rows[index].Cells[0];
        }
        state.Text = $"{result.Total} işlem · Sayfa {page + 1} · 3 sn yenileme";
    }
}
