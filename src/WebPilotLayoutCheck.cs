/*
 * Runs a one-shot self-check of the viewer, helper and workspace windows. A synthetic JPEG is
 * decoded into a viewer, then the chat panel, file menu and control title are checked, followed by
 * the helper's consent box and the workspace's tab closing. Each check throws, so the first
 * failure skips everything after it. The catch then writes that exception to result.txt with exit
 * code 1; only a complete run writes the PASS text.
 */
namespace JaldaRio;
internal static class WebPilotLayoutCheck
{
    public static void Run()
    {
        // The path is relative to the current directory. It is created before the try so the catch
        // can always write its report there.
        string dir = Path.Combine(Environment.CurrentDirectory, "Test", "webpilot-desktop-layout");
        Directory.CreateDirectory(dir);
        try
        {
            using ViewerForm viewer = new(false, _ => Task.CompletedTask, () => Task.CompletedTask, "123456789", browserHost: true, webPilotV2: true);
            using Bitmap bitmap = new(960, 540);
            using (Graphics g = Graphics.FromImage(bitmap)) { g.Clear(Color.FromArgb(238, 248, 243)); using Font heading = new("Segoe UI", 24, FontStyle.Bold); g.DrawString("WebPilot test görüntüsü", heading, Brushes.DarkGreen, 60, 150); using Font body = new("Segoe UI", 14); g.DrawString("Canlı müşteri bağlantısı değildir.\nJPEG çözme ve masaüstü görüntüleme testi.", body, Brushes.Black, 60, 225); }
            using MemoryStream ms = new(); bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            // The frame goes through a real JPEG encode and DecodeFrame. The chat is toggled, then
            // layout and DoEvents run, so its bounds are settled before they are read.
            viewer.SetFrame(ViewerForm.DecodeFrame(ms.ToArray()), (int)ms.Length); viewer.Show(); viewer.Chat.Toggle(); viewer.PerformLayout(); Application.DoEvents();
            if (!viewer.Chat.Visible || !viewer.ClientRectangle.Contains(viewer.Chat.Bounds)) throw new Exception("Chat not visible or outside viewer");
            // Single throws unless exactly one "Dosyalar" drop-down exists across all tool strips.
            var files = viewer.Controls.OfType<ToolStrip>().SelectMany(x => x.Items.OfType<ToolStripDropDownButton>()).Single(x => x.Text == "Dosyalar").DropDownItems.Cast<ToolStripItem>();
            if (!files.Any(x => x.Text == "Dosya gönder" && x.Enabled)) throw new Exception("WebPilot file sender unavailable");
            // Passes when "Dosya al" is absent or disabled.
            if (files.Any(x => x.Text == "Dosya al" && x.Enabled)) throw new Exception("Browser file system must not be browsable");
            if (!viewer.Text.Contains("WebPilot")) throw new Exception("Browser label missing");
            using Bitmap image = new(viewer.Width, viewer.Height); viewer.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.Combine(dir, "WebPilot-Masaustu-Test.png"));
            // Control is reset to false before closing.
            viewer.SetControl(true); if (!viewer.Text.Contains("sizde")) throw new Exception("Control label not updated"); viewer.SetControl(false); viewer.Close();
            using WebPilotHelperForm helperForm = new("wss://remote-support.example:4877/ws"); helperForm.Show(); Application.DoEvents();
            // Single throws unless there is exactly one FlowLayoutPanel holding exactly one
            // CheckBox.
            var consent = helperForm.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<CheckBox>().Single();
            if (consent.Checked) throw new Exception("Helper consent must default off");
            using Bitmap helper = new(helperForm.Width, helperForm.Height); helperForm.DrawToBitmap(helper, new Rectangle(Point.Empty, helper.Size)); helper.Save(Path.Combine(dir, "WebPilot-Yardimci-Test.png")); helperForm.Close();
            using SupportWorkspace workspace = new();
            using MainForm first = new(true, false); using MainForm second = new(true, false);
            workspace.Add(first, "123456789"); workspace.Add(second, "987654321"); workspace.Show(); Application.DoEvents();
            if (workspace.Controls.OfType<TabControl>().Single().TabCount != 2) throw new Exception("Two support tabs missing");
            // Closing one hosted form must remove only its tab. The next line checks the count
            // drops from 2 to 1 and the second form survives.
            first.Close();
            if (workspace.Controls.OfType<TabControl>().Single().TabCount != 1 || second.IsDisposed) throw new Exception("Closing one tab affected another");
            workspace.Close();
            // The text is fixed, not built from the checks.
            File.WriteAllText(Path.Combine(dir, "result.txt"), "PASS: native JPEG rendering, chat bounds, file sender enabled, browser file browsing disabled, live control labels, helper consent defaults off, two tabs, isolated tab closure. Synthetic image; no live customer or real input injection.");
        }
        catch (Exception exception) { Environment.ExitCode = 1; File.WriteAllText(Path.Combine(dir, "result.txt"), exception.ToString()); }
    }
}
