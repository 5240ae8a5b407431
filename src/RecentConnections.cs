/*
 * The customer connections the signed-in staff member opened in this run, newest first, behind a
 * dashboard button that reconnects to one. They belong to that account, so Program clears them on
 * every sign-in and sign-out, and nothing is written to disk.
 */
namespace JaldaRio;

internal static class RecentConnections
{
    private const int Limit = 10;
    private static readonly List<CustomerConnection> items = [];

    /// <summary>
    /// Recorded only while a staff member is signed in; a repeat moves the device to the top.
    /// </summary>
    internal static void Add(CustomerConnection connection)
    {
        if (!Program.Authenticated) return;
        items.RemoveAll(item => item.DeviceId == connection.DeviceId && item.Server.TrimEnd('/').Equals(connection.Server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        items.Insert(0, connection);
        if (items.Count > Limit) items.RemoveRange(Limit, items.Count - Limit);
    }

    internal static void Clear() => items.Clear();

    /// <summary>
    /// The menu is built on each click, so it always shows the current list.
    /// </summary>
    internal static Button Button(Form owner)
    {
        var button = new Button { Text = "Son bağlantılar", AutoSize = true, Name = "RecentConnections" };
        button.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip();
            foreach (var connection in items)
                menu.Items.Add($"{connection.DeviceId} · {new Uri(connection.Server).Host}", null, (_, _) => Program.OpenCustomer(connection));
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("Bu oturumda bağlantı yok") { Enabled = false });
            menu.Closed += (_, _) => owner.BeginInvoke(menu.Dispose);
            menu.Show(button, new Point(0, button.Height));
        };
        return button;
    }
}
