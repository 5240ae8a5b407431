/*
 * Hosts several MainForm sessions as borderless child forms, each on its own tab of a single
 * window. The pages map links each session form to its tab. It is used to close the selected
 * session, to find hidden tabs whose viewers must release input, and to locate where a viewer
 * belongs. Add must have run for a MainForm before AttachViewer can place its ViewerForm in that
 * tab.
 */
namespace JaldaRio;

internal sealed class SupportWorkspace : Form
{
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Entries are removed by the FormClosed handler registered in Add.
    /// </summary>
    private readonly Dictionary<MainForm, TabPage> pages = [];
    public SupportWorkspace()
    {
        Text = "Heh Süper · Destek oturumları " + Brand.VersionLabel; Icon = Brand.CreateIcon(); Size = new Size(1250, 850);
        var close = new Button { Text = "Seçili oturumu kapat", Dock = DockStyle.Top, Height = 38 };
        // If no session owns the selected tab, Key is null and the click does nothing.
        close.Click += (_, _) => pages.FirstOrDefault(p => p.Value == tabs.SelectedTab).Key?.Close();
        Controls.Add(tabs); Controls.Add(close);
        tabs.SelectedIndexChanged += async (_, _) =>
        {
            // On every tab switch, each ViewerForm hosted in a non-selected tab is awaited in turn
            // via ReleaseHeldInput.
            foreach (var hidden in pages.Values.Where(p => p != tabs.SelectedTab))
                foreach (var viewer in hidden.Controls.OfType<ViewerForm>())
                    await viewer.ReleaseHeldInput();
        };
        // ToArray snapshots the keys because each Close fires FormClosed, which removes entries
        // from pages during the loop.
        FormClosing += (_, _) => { foreach (var child in pages.Keys.ToArray()) child.Close(); };
    }
    internal void Add(MainForm form, string id)
    {
        // A blank id falls back to a generic title. The page is registered before the form is
        // embedded.
        var page = new TabPage(string.IsNullOrWhiteSpace(id) ? "Yeni bağlantı" : id) { AutoScroll = true }; pages[form] = page; tabs.TabPages.Add(page);
        form.TopLevel = false; form.FormBorderStyle = FormBorderStyle.None; form.Dock = DockStyle.Fill; page.Controls.Add(form);
        form.FormClosed += (_, _) => { pages.Remove(form); tabs.TabPages.Remove(page); page.Dispose(); };
        tabs.SelectedTab = page; form.Show();
        // Show gives the form its handle on Windows, and Close raises FormClosed only for a form
        // that has one; Mono leaves a form on a tab not yet shown without it, so it is made here.
        _ = form.Handle;
    }
    internal bool AttachViewer(ViewerForm viewer, MainForm owner)
    {
        // Returns false, leaving the viewer untouched, when the owner was never added here or has
        // already closed.
        if (!pages.TryGetValue(owner, out var page)) return false;
        viewer.TopLevel = false;
        viewer.FormBorderStyle = FormBorderStyle.None;
        viewer.WindowState = FormWindowState.Normal;
        viewer.Dock = DockStyle.Fill;
        // The owner is hidden so the viewer fills the tab. It is shown again when the viewer
        // closes, unless the owner is already disposed.
        owner.Hide(); page.Controls.Add(viewer); viewer.BringToFront();
        viewer.FormClosed += (_, _) => { if (!owner.IsDisposed) owner.Show(); };
        tabs.SelectedTab = page; viewer.Show(); return true;
    }
}
