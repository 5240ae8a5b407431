/*
 * Builds a two-pane transfer window. Each pane lists a folder through its own listing delegate,
 * and its button queues the selected files toward the folder chosen in the opposite pane. Run
 * sends queued items one at a time through the send or receive delegate, stores each item's state
 * string and rebuilds the checked list of unfinished items, which the resume button feeds back
 * into Run. The refresh and destinations arrays, filled per side by Pane, let each pane reach the
 * other's folder and let Run reload both panes after a batch. Progress and MarkSkipped are called
 * from outside while a transfer runs.
 */
#pragma warning disable CS7022
namespace JaldaRio;

internal sealed class TransferWindow : Form
{
    /// <summary>
    /// Count of Run calls in progress; FormClosing refuses to close while it is above zero, unless
    /// the session token is cancelled.
    /// </summary>
    private int busy;
    /// <summary>
    /// Reset before each item and read after its transfer returns, so a MarkSkipped call during
    /// that transfer records the item as skipped rather than completed.
    /// </summary>
    private bool skipped;

    internal void MarkSkipped() => skipped = true;

    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 32, Text = "Gönder → sağdaki klasöre, Al ← soldaki klasöre aktarır." };
    private readonly ProgressBar bar = new() { Dock = DockStyle.Bottom, Height = 18 };

    public TransferWindow(TransferQueue queue, Func<string, Task<Packet>> remote, Func<string, string, Task<bool>> receive, Func<string, string, Task<bool>> send, CancellationToken session)
    {
        Text = "Dosya aktarımı";
        Size = new(970, 600);
        MinimumSize = new(640, 400);
        StartPosition = FormStartPosition.CenterParent;
        var split = new SplitContainer { Dock = DockStyle.Fill };
        Controls.Add(split); Controls.Add(status); Controls.Add(bar);
        CheckedListBox pending = new() { Dock = DockStyle.Bottom, Height = 92, CheckOnClick = true };
        Button retry = new() { Text = "İşaretli eksik dosyaları sürdür", Dock = DockStyle.Bottom, Height = 30 };
        // Indexed by side, 0 for this computer and 1 for the remote one; Pane fills each slot so
        // the opposite pane and Run can use it.
        var refresh = new Func<Task>[2];
        var destinations = new Func<string?>[2];
        split.Panel1.Controls.Add(Pane(0, "Bu bilgisayar", p => Task.Run(() => MainForm.ListFiles(p)), send, "Seçilenleri gönder"));
        // An error reply becomes an exception carrying the reply's Name, which the pane's Load
        // then shows in the status label.
        split.Panel2.Controls.Add(Pane(1, "Karşı bilgisayar", async p => { var reply = await remote(p); if (reply.Action == "error") throw new IOException(reply.Name); return reply.Entries ?? Array.Empty<RemoteFileEntry>(); }, receive, "Seçilenleri al"));
        Controls.Add(pending); Controls.Add(retry);
        async Task Run(TransferQueue.Item[] batch)
        {
            // queue.Busy is shared by both panes and the resume button, so a batch started while
            // another runs is dropped, not queued.
            if (queue.Busy || batch.Length == 0) return;
            queue.Busy = true;
            busy++;
            split.Enabled = retry.Enabled = pending.Enabled = false;
            try
            {
                foreach (var item in batch)
                {
                    // Items already finished in a resumed batch are passed over.
                    if (item.State == "Tamamlandı") continue;
                    session.ThrowIfCancellationRequested();
                    item.State = "Aktarılıyor";
                    Load();
                    bar.Value = 0;
                    try
                    {
                        skipped = false;
                        // A false result is turned into an exception so it follows the same path
                        // as a thrown failure.
                        if (!await (item.Upload ? send : receive)(item.Path, item.Destination)) throw new IOException("Aktarım tamamlanamadı.");
                        item.State = skipped ? "Atlandı" : "Tamamlandı";
                    }
                    catch
                    {
                        // Marking the item unfinished and rethrowing ends the whole batch; later
                        // items keep their prior state and the message lands in the status label.
                        item.State = "Yarım kaldı";
                        throw;
                    }
                }
                // Both panes reload their current folder so newly written files appear.
                await Task.WhenAll(refresh[0](), refresh[1]());
                status.Text = "Seçili dosyalar tamamlandı.";
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
            finally { busy--; queue.Busy = false; if (!IsDisposed) { split.Enabled = retry.Enabled = pending.Enabled = true; Load(); } }
        }
        void Load()
        {
            pending.Items.Clear();
            // Only completed or skipped items start unchecked, so pressing resume without changes
            // retries everything else.
            foreach (var item in queue.Items) pending.Items.Add(item, item.State is not "Tamamlandı" and not "Atlandı");
        }
        async void Retry(object? _, EventArgs __) => await Run(pending.CheckedItems.Cast<TransferQueue.Item>().Where(i => i.State is not "Tamamlandı" and not "Atlandı").ToArray());
        retry.Click += Retry;
        Load();
        Shown += (_, _) => split.SplitterDistance = split.Width / 2;
        FormClosing += (_, e) => { if (busy > 0 && !session.IsCancellationRequested) { e.Cancel = true; status.Text = "Aktarımın bitmesini bekleyin."; } };

        Control Pane(int side, string title, Func<string, Task<RemoteFileEntry[]>> list, Func<string, string, Task<bool>> transfer, string action)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new(6) };
            var files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true };
            files.Columns.Add("Ad", 235); files.Columns.Add("Boyut", 100);
            var header = new Label { Dock = DockStyle.Top, Height = 28, Text = title, AutoEllipsis = true };
            Button up = new() { Text = "Üst klasör", AutoSize = true }, drives = new() { Text = "Sürücüler", AutoSize = true };
            var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38 };
            nav.Controls.AddRange([up, drives]);
            var actionButton = new Button { Dock = DockStyle.Bottom, Height = 36, Text = action };
            panel.Controls.Add(files); panel.Controls.Add(actionButton); panel.Controls.Add(nav); panel.Controls.Add(header);
            string current = "";
            int generation = 0;
            // Null while this pane is loading or when a multi-selection contains a folder; one
            // selected folder wins over the open folder; with files or nothing selected the open
            // folder is used, and the drive list (empty path) gives null.
            destinations[side] = () => { if (!files.Enabled) return null; if (files.SelectedItems.Count == 1 && files.SelectedItems[0].Tag is RemoteFileEntry selected && selected.Directory) return selected.Path; if (files.SelectedItems.Cast<ListViewItem>().Any(i => i.Tag is RemoteFileEntry r && r.Directory)) return null; return current.Length > 0 ? current : null; };
            refresh[side] = () => Load(current);
            async Task Load(string dir)
            {
                // Each Load takes a new stamp, so a listing that returns after a newer Load began
                // is discarded, and only the latest call re-enables the list.
                var stamp = ++generation;
                files.Enabled = false;
                try { var entries = await list(dir); if (IsDisposed || stamp != generation) return; files.Items.Clear(); foreach (var e in entries) files.Items.Add(new ListViewItem(new[] { e.Name, e.Directory ? "Klasör" : $"{e.Size:N0} B" }) { Tag = e }); current = dir; header.Text = title + "  " + dir; }
                catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
                finally { if (!IsDisposed && stamp == generation) files.Enabled = true; }
            }
            Shown += async (_, _) => await Load("");
            drives.Click += async (_, _) => await Load("");
            // For a root such as C:\ GetParent returns null, so the pane falls back to the drive
            // list; C:\Users\a goes to C:\Users.
            up.Click += async (_, _) => await Load(string.IsNullOrEmpty(current) ? "" : Directory.GetParent(current)?.FullName ?? "");
            files.DoubleClick += async (_, _) => { if (files.SelectedItems.Count == 1 && files.SelectedItems[0].Tag is RemoteFileEntry e && e.Directory) await Load(e.Path); };
            actionButton.Click += async (_, _) =>
            {
                var selected = files.SelectedItems.Cast<ListViewItem>().Select(x => (RemoteFileEntry)x.Tag!).Where(x => !x.Directory).ToArray();
                if (selected.Length == 0 || queue.Busy) return;
                // Files from side 0 go to the folder chosen in side 1, and the reverse.
                var destination = destinations[1 - side]();
                if (string.IsNullOrWhiteSpace(destination)) { status.Text = side == 0 ? "Sağ panelde bir hedef klasör seçin veya açın." : "Sol panelde bir hedef klasör seçin veya açın."; return; }
                await Run(selected.Select(file => queue.Add(file.Path, side == 0, destination!)).ToArray());
            };
            return panel;
        }
    }
    public void Progress(string path, long bytes, long total)
    {
        if (IsDisposed) return;
        // An empty file counts as complete; for 250 of 1000 bytes the bar shows 25, clamped to
        // 0–100.
        bar.Value = total == 0 ? 100 : Math.Clamp((int)(100d * bytes / total), 0, 100);
        status.Text = $"{Path.GetFileName(path)}  ·  %{bar.Value}  ·  {bytes:N0} / {total:N0} bayt  ·  Kalan {Math.Max(0, total - bytes):N0} bayt";
    }
}
