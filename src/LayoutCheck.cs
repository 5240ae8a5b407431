/*
 * Drives the app's real windows and helper classes through a scripted self-check that stops at the
 * first broken expectation. Run is the only entry point. It creates the output folder and then
 * either runs just the chat and session checks or walks the full, fixed sequence of window,
 * viewer, screenshot, credential, certificate, encoding and support-artifact checks. Each check
 * throws on a mismatch. Run catches any exception, writes FAIL with it to result.txt and rethrows
 * it. Forms are shown and pumped with Application.DoEvents so layout and events settle before
 * their state is read, and several PNG renders are saved beside the results.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JaldaRio;

static class LayoutCheck
{
    /// <summary>
    /// Only AssertHomeFits uses this import, to hand a system command straight to the home window's
    /// handle instead of going through the form's WindowState property.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern nint SendMessage(nint window, uint message, nuint wParam, nint lParam);
    /// <summary>
    /// checkClipboard adds the clipboard round trip at the end of CheckScreenshots. chatOnly skips
    /// everything except the chat and remembered-session checks.
    /// </summary>
    public static void Run(bool checkClipboard = false, bool chatOnly = false)
    {
        // All output lands under the current working directory, so where the process is started
        // decides where result.txt and the images go. CreateDirectory does nothing when the folder
        // already exists.
        var directory = Path.Combine(Environment.CurrentDirectory, ".test-output", "layout");
        Directory.CreateDirectory(directory);
        try
        {
            // The chat-only path skips the native layout validation and every window check, and it
            // writes its PASS text to the same result.txt that a full run uses.
            if (chatOnly)
            {
                CheckChat(directory);
                CheckSessionDefaults();
                File.WriteAllText(Path.Combine(directory, "result.txt"),
                    "PASS: incoming chat, clipboard control transitions, remembered session and latest-frame rendering.");
                return;
            }
            ServiceAgentHost.ValidateNativeLayouts();
            // Pressing the accept button on an empty registration form must show the phone
            // validation label. The label has to be visible, not merely present, for the check to
            // pass.
            using (var registration = new MemberRegistrationForm("ws://localhost:4876/ws"))
            {
                registration.Show();
                registration.AcceptButton.PerformClick();
                Application.DoEvents();
                if (!Descendants(registration).OfType<Label>().Any(label =>
                    label.Visible && label.Text == "Geçerli bir telefon numarası girin.")) throw new IOException(
                    "Registration did not show the phone validation error.");
                registration.Close();
            }
            CheckSupportArtifacts(directory);
            // The event is set by the first instance's activation callback, which is how this
            // thread learns that a second start reached the running one.
            using (var activated = new ManualResetEventSlim())
            {
                // A fresh GUID suffix keeps this name apart from any real instance running on the
                // same machine, so the two objects below only see each other.
                var name = "ws://localhost:4876/test-" + Guid.NewGuid().ToString("N");
                using (var first = new BackgroundInstance(name, activated.Set))
                {
                    if (first.AlreadyRunning)
                        throw new IOException("Isolated background instance was already running.");
                    // The duplicate uses the same name with an empty callback. It must report
                    // AlreadyRunning, and its ShowExisting must reach the first instance's
                    // callback rather than its own.
                    using var duplicate = new BackgroundInstance(name, () => { });
                    if (!duplicate.AlreadyRunning)
                        throw new IOException("Duplicate background instance was allowed.");
                    duplicate.ShowExisting();
                    // Waits at most two seconds, pumping messages every 10 ms, so that an
                    // activation delivered through this thread's message loop still gets a chance
                    // to run.
                    var deadline = Environment.TickCount64 + 2000;
                    while (!activated.IsSet && Environment.TickCount64 < deadline)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    if (!activated.IsSet)
                        throw new IOException("Background instance activation was not delivered.");
                }
            }
            // The customer home window (false) and the staff home window (true) are built in turn.
            // ConnectCustomer must exist on both, ReceiveSupport and UserLogin only for customers,
            // and NewCustomer only for staff.
            foreach (var staff in new[] { false, true })
            {
                using var form = new MainForm(staff);
                form.Show();
                form.PerformLayout(); Application.DoEvents();
                if (form.Controls.Find("ConnectCustomer", true).Length != 1 ||
                    form.Controls.Find("ReceiveSupport", true).Length != (staff ? 0 : 1) ||
                    form.Controls.Find("NewCustomer", true).Length != (staff ? 1 : 0) ||
                    form.Controls.Find("UserLogin", true).Length != (staff ? 0 : 1))
                    throw new InvalidOperationException("Customer/staff controls are mixed.");
                if (!staff && Descendants(form).OfType<CheckBox>().Any(c => c.Visible &&
                        c.Text.Contains("klavye")))
                    throw new InvalidOperationException("Keyboard/mouse consent must not be a separate checkbox.");
                // A visible button counts as clipped when its bottom or right edge passes its
                // parent's client area minus the parent's padding. Buttons without a parent are
                // skipped.
                foreach (var button in Descendants(form).OfType<Button>().Where(b => b.Visible))
                {
                    if (button.Parent is not { } parent) continue;
                    if (button.Bottom <= parent.ClientSize.Height - parent.Padding.Bottom &&
                        button.Right <= parent.ClientSize.Width - parent.Padding.Right) continue;
                    throw new InvalidOperationException("Clipped action: " + button.Text);
                }
                // DrawToBitmap renders the whole window at its current size, so each PNG shows
                // what the size checks just measured.
                using var bitmap = new Bitmap(form.Width, form.Height); form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, staff ? "staff.png" : "customer.png"));
                if (!staff)
                {
                    var id = (TextBox)form.Controls.Find("TargetId", true).Single();
                    var password = (TextBox)form.Controls.Find("TargetPassword", true).Single();
                    // Eight digits must leave focus in the ID box. Appending the ninth digit
                    // (12345678 plus 9) must move focus to the password box once pending messages
                    // are processed.
                    form.ActiveControl = id; id.Text = "12345678";
                    if (form.ActiveControl != id) throw new Exception("ID input moved before ninth digit.");
                    id.AppendText("9"); Application.DoEvents();
                    if (form.ActiveControl != password) throw new Exception("Nine-digit ID did not focus password.");
                    if (form.AcceptButton != (Button)form.Controls.Find("ConnectCustomer", true).Single())
                        throw new Exception("Enter must activate the connect action.");
                    // The invite text carries both values back to back with no separator. The
                    // parse must put 123456789 in the ID box and 0042, leading zeros kept, in the
                    // password box.
                    if (!form.PasteInviteText("id:123456789parola:0042", false) || id.Text != "123456789" || password.Text != "0042")
                        throw new IOException("Invite paste did not populate both fields.");
                    if (form.Controls.Find("ShareWhatsApp", true).Length != 1 ||
                        form.Controls.Find("PasteInvite", true).Length != 1)
                        throw new IOException("Sharing buttons are missing.");
                    // These checks reuse the same customer window in this order.
                    // CheckHostSharingWindow ends by showing it again, because
                    // CheckEndSessionNotes then uses it as the dialog owner.
                    AssertHomeFits(form);
                    CheckAdvancedSettings(form);
                    CheckHostSharingWindow(form);
                    CheckEndSessionNotes(form);
                    // Each factor builds a fresh window, scales it and reruns FitOpeningLayout on
                    // its only top-level FlowLayoutPanel before the fit checks. The file name
                    // comes from the factor, so 1.25 gives customer-125.png and 1.5 gives
                    // customer-150.png.
                    foreach (var scale in new float[] { 1.25f, 1.5f })
                    {
                        using var scaled = new MainForm(false);
                        scaled.Show(); Application.DoEvents(); scaled.Scale(new SizeF(scale, scale));
                        scaled.FitOpeningLayout(scaled.Controls.OfType<FlowLayoutPanel>().Single(), true);
                        Application.DoEvents(); AssertHomeFits(scaled);
                        using var scaledBitmap = new Bitmap(scaled.Width, scaled.Height);
                        scaled.DrawToBitmap(scaledBitmap, new Rectangle(Point.Empty, scaledBitmap.Size));
                        scaledBitmap.Save(Path.Combine(directory, $"customer-{scale * 100:0}.png"));
                        scaled.Close();
                    }
                }
                form.Close();
            }
            CheckViewer(directory);
            CheckChat(directory);
            CheckScreenshots(directory, checkClipboard);
            try
            {
                // The constructor must refuse with an InvalidOperationException carrying exactly
                // that message. If it returns instead, the plain Exception thrown next does not
                // match the catch filter and ends the run, and any other type or message escapes
                // the same way.
                using var unauthenticated = new MainForm(true, false, null, false);
                throw new Exception("Unauthenticated staff window was allowed.");
            }
            catch (InvalidOperationException exception) when (exception.Message == "Personel girişi gerekli.") { }

            using (var login = new StaffLoginForm("ws://localhost:4876/ws"))
            {
                Render(login, "login.png");
                if (Descendants(login).OfType<CheckBox>().Any(box => box.Name != "RememberStaffSession")) throw new Exception("Unexpected setup checkbox.");
                login.Close();
            }
            using (var dashboard = new StaffDashboard(null, true))
            {
                var now = DateTime.UtcNow;
                // The offline record is listed first, so the grid has to reorder. Row 0 must hold
                // the online record in its Tag, in Brand.Green, and row 1 must be grey.
                SavedCustomer[] records =
                [
                    new("off", "Kapalı müşteri", "İzmir", "123456789", "wss://remote.example:4877/ws", "", true, true,
                        new DevicePresence(false, true, now.AddDays(-5), now.AddHours(-1), null, 7200, 3600), null, null, null),
                    new("on", "Açık müşteri", "İzmir", "987654321", "wss://remote.example:4877/ws", "", false, true,
                        new DevicePresence(true, true, now.AddDays(-3), now, now.AddMinutes(-10), 36000, 18000), null, null, null)
                ];
                // records is private, so it is overwritten by reflection before the dashboard is
                // shown and laid out. The grid therefore shows these two rows instead of anything
                // it would fetch itself.
                typeof(StaffDashboard).GetField("records", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.SetValue(dashboard, records);
                Render(dashboard, "dashboard.png");
                var view = Descendants(dashboard).OfType<DataGridView>().Single();
                if (view.Rows[0].Tag is not SavedCustomer first || first.Id != "on" ||
                    view.Rows[0].DefaultCellStyle.ForeColor != Brand.Green ||
                    view.Rows[1].DefaultCellStyle.ForeColor != Color.Gray)
                    throw new Exception("Online customers must sort first and render green; offline customers must render grey.");
                // An em dash in Seen or Access counts as a missing value, so the online record's
                // presence times must appear as real dates.
                if (view.Rows[0].Cells["Seen"].Value?.ToString() == "—" || view.Rows[0].Cells["Access"].Value?.ToString() == "—")
                    throw new Exception("Presence dates are missing from the personnel grid.");
                dashboard.Close();
            }
            using (var api = new StaffApiClient("ws://localhost:4876/ws"))
            using (var renewal = new LicenseRenewalForm(api, true))
                Render(renewal, "license-renewal.png");
            using (var editor = new CustomerEditor(null, "ws://localhost:4876/ws", null,
                new[] { new CompanyView("11111111111111111111111111111111", "Örnek Teknoloji") }, null))
            {
                // The same invite text used on the home window must fill the editor's DeviceId and
                // Password, again keeping the leading zeros.
                if (!editor.ApplyInvite("id:123456789parola:0042") || editor.Value.DeviceId != "123456789" ||
                    editor.Value.Password != "0042") throw new IOException("Customer editor paste failed.");
                Render(editor, "customer-editor.png"); editor.Close();
            }
            using (var membership = new MemberRegistrationForm("ws://localhost:4876/ws"))
            {
                Render(membership, "membership.png");
                membership.Close();
            }
            // An identity with PersistentAccess set must pass validation. The same record with
            // only that flag cleared must raise IOException; if that call returns, the
            // InvalidOperationException thrown next is not caught and fails the run.
            var identity = new DeviceSettings("123456789", "0042", new string('A', 64),
                "wss://203.0.113.10:4877/ws", true, true, null);
            ServiceAgentHost.ValidateInstallIdentity(identity);
            try { ServiceAgentHost.ValidateInstallIdentity(identity with { PersistentAccess = false }); throw new InvalidOperationException("Non-consented service identity accepted."); }
            catch (IOException) { }
            // The identity is serialized, protected with the true flag, then unprotected and
            // deserialized. The != comparison then requires every member to survive the round
            // trip.
            var protectedHandoff = WindowsSecrets.Protect(JsonSerializer.SerializeToUtf8Bytes(identity), true);
            if (JsonSerializer.Deserialize<DeviceSettings>(WindowsSecrets.Unprotect(protectedHandoff)) != identity)
                throw new IOException("Machine protected service handoff lost identity.");
            // The target is opened with FileShare.None, so the copy, started on a worker thread,
            // meets a locked file. The lock is released after 300 ms and the target must still end
            // with the new content, so the copy has to outlast a short lock instead of failing at
            // once.
            var serviceSource = Path.Combine(directory, "service-source.bin");
            var serviceTarget = Path.Combine(directory, "service-target.bin");
            File.WriteAllText(serviceSource, "new-service"); File.WriteAllText(serviceTarget, "old-service");
            using (var locked = new FileStream(serviceTarget, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var replacement = Task.Run(() => ServiceAgentHost.CopyInstallationFile(serviceSource, serviceTarget));
                Thread.Sleep(300); locked.Dispose(); replacement.GetAwaiter().GetResult();
            }
            if (File.ReadAllText(serviceTarget) != "new-service")
                throw new IOException("Service replacement did not recover from a temporary file lock.");

            var encoder = new ScreenEncoder();
            // The test certificate is read from a resource embedded in the same assembly as
            // ServerTrust. The null-forgiving operator means a missing resource surfaces as an
            // exception at CopyTo.
            using (var stream = typeof(ServerTrust).Assembly.GetManifestResourceStream("JaldaRio.Assets.server-test.cer")!)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(memory.ToArray());
                var serverUri = new Uri("wss://remote.example:4877/ws");
                // Every call reports at least a chain error, as an untrusted certificate would.
                // All of them must return false: the embedded certificate for the expected host,
                // for a different host, with a name mismatch added, no certificate at all, and a
                // freshly made self-signed one.
                const SslPolicyErrors defaultErrors = SslPolicyErrors.RemoteCertificateChainErrors;
                if (ServerTrust.Validate(serverUri, certificate, defaultErrors)) throw new Exception("Untrusted test certificate accepted.");
                if (ServerTrust.Validate(new Uri("https://other.example:4877/"), certificate, defaultErrors) ||
                    ServerTrust.Validate(serverUri, certificate, defaultErrors | SslPolicyErrors.RemoteCertificateNameMismatch) ||
                    ServerTrust.Validate(serverUri, null, SslPolicyErrors.RemoteCertificateNotAvailable))
                    throw new Exception("Certificate validation accepted the wrong host or a missing certificate.");
                // The self-signed certificate is valid from one day back to one day ahead, so its
                // rejection cannot come from it being expired or not yet valid.
                using var key = System.Security.Cryptography.RSA.Create(2048);
                var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                    "CN=203.0.113.10", key, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                if (ServerTrust.Validate(serverUri, selfSigned, defaultErrors)) throw new Exception("Unrelated self-signed certificate was accepted.");
            }
            // A 1440 by 900 white frame with one line of text gives the encoder fixed content for
            // the change-detection checks below.
            using var frame = new Bitmap(1440, 900, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Heh Süper ekran aktarım testi", SystemFonts.DefaultFont, Brushes.Black, 30, 30);
            }
            // The first encode must return data and the next nine identical ones must return null;
            // that is the 1 of 10 reported in performance.txt. Refresh must then make the next
            // unchanged frame go out again, as a newly joined viewer needs.
            if (encoder.Encode(frame, 55L, false) is null) throw new Exception("Initial frame missing.");
            for (var index = 0; index < 9; index++) if (encoder.Encode(frame, 55L, false) is not null)
                throw new Exception("Unchanged screen was unnecessarily re-encoded.");
            encoder.Refresh();
            if (encoder.Encode(frame, 55L, false) is null) throw new Exception("New viewer must receive unchanged screen.");
            // Changing a single pixel at (12, 12) must be enough for the encoder to send again.
            frame.SetPixel(12, 12, Color.Red);
            if (encoder.Encode(frame, 55L, false) is null) throw new Exception("Changed screen was skipped.");
            // After Refresh the 96L, true encode is decoded back. The size must match, and the
            // pixel at (12, 12) must still be exact red when compared by ARGB value.
            encoder.Refresh(); using (var decoded = ViewerForm.DecodeFrame(encoder.Encode(frame, 96L, true)!))
                if (decoded.Size != frame.Size || decoded.GetPixel(12, 12).ToArgb() != Color.Red.ToArgb())
                    throw new IOException("Lossless screen profile changed original pixels.");
            // Profile must leave the Target size unchanged at 3840 by 2160 under sharp and at 1920
            // by 1080 under balanced.
            if (ScreenEncoder.Profile(new Size(3840, 2160), "sharp").size != new Size(3840, 2160) ||
                ScreenEncoder.Profile(new Size(1920, 1080), "balanced").size != new Size(1920, 1080))
                throw new IOException("Native FHD/4K resolution was reduced.");
            // Only the fast capture of the primary screen is timed. Its duration and byte count go
            // into performance.txt, and its decoded width must stay at or below 1024.
            var sample = Stopwatch.StartNew();
            var capture = encoder.Capture(Screen.PrimaryScreen!.Bounds, Cursor.Position, "fast")
                ?? throw new Exception("Capture missing.");
            sample.Stop();
            using (var decoded = ViewerForm.DecodeFrame(capture))
            {
                if (decoded.Width > 1024) throw new Exception("Fast profile width exceeded.");
                decoded.Save(Path.Combine(directory, "capture-fast.png"));
            }
            // Refresh is called before the sharp capture, as before each forced encode above. The
            // centre pixel of that capture must be fully opaque, and a null capture fails when it
            // is decoded.
            encoder.Refresh(); using (var native = ViewerForm.DecodeFrame(encoder.Capture(
                Screen.PrimaryScreen.Bounds, Cursor.Position, "sharp")!))
            {
                if (native.GetPixel(native.Width / 2, native.Height / 2).A != 255)
                    throw new IOException("Native GDI capture is transparent.");
                native.Save(Path.Combine(directory, "capture-native.png"));
            }
            // Both PASS files are written only after every check above has returned without
            // throwing.
            File.WriteAllText(Path.Combine(directory, "performance.txt"), $"PASS: static sample sent 1 of 10 identical " +
                $"frames; forced refresh and changed pixels delivered. Fast GDI capture+JPEG {sample.ElapsedMilliseconds} ms, {capture.Length} bytes.");
            File.WriteAllText(Path.Combine(directory, "result.txt"), "PASS: home includes own credentials, quick connect and login without a keyboard/mouse checkbox; authenticated panel and separate connection windows rendered.");
        }
        catch (Exception exception)
        {
            // Any failure from any check, helpers included, is written with its full exception
            // text and then rethrown, so the caller also sees it.
            File.WriteAllText(Path.Combine(directory, "result.txt"), "FAIL: " + exception);
            throw;
        }

        // This local helper captures directory. It shows the form, forces layout and a message
        // pump so controls reach their final bounds, then saves a full-window PNG under the given
        // name.
        void Render(Form form, string name)
        {
            form.Show(); form.PerformLayout(); Application.DoEvents();
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(directory, name));
        }
    }

    /// <summary>
    /// Covers the PDF report, the AVI recording and the process list with its stop rules, then
    /// writes its own PASS file. It runs inside Run's try block, so a throw here marks the whole
    /// run failed.
    /// </summary>
    private static void CheckSupportArtifacts(string directory)
    {
        var path = Path.Combine(directory, "service-report.pdf");
        // A heading plus 140 numbered lines must overflow one page, so the parsed /Count must come
        // out at 2 or more.
        ReportPdf.Save(path, "Türkçe servis formu: ŞİĞÜÖÇ ı\n" +
            string.Join('\n', Enumerable.Range(0, 140).Select(i => "İşlem satırı " + i)));
        // Reading the bytes as ASCII keeps one character per byte, so string indexes equal file
        // offsets. That lets the startxref number be used directly as an index, which must land on
        // the xref keyword.
        var pdf = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path));
        var pages = Regex.Match(pdf, "/Count (\\d+)");
        var xref = Regex.Match(pdf, "startxref\\s+(\\d+)");
        if (!pdf.StartsWith("%PDF-1.4") || !pages.Success || int.Parse(pages.Groups[1].Value) < 2 || !xref.Success ||
            !pdf[(int)long.Parse(xref.Groups[1].Value)..].StartsWith("xref"))
            throw new IOException("Multi-page report PDF is invalid.");

        // Two captures of the same green 64 by 48 image, 550 ms apart, are written before the
        // recording is disposed. Only the closed file is inspected.
        var video = Path.Combine(directory, "session-recording.avi");
        using (var first = new Bitmap(64, 48))
        {
            using (var graphics = Graphics.FromImage(first))
                graphics.Clear(Color.Green);
            using (var recording = new SessionRecording(video, 64, 48))
            {
                recording.Capture(first);
                Thread.Sleep(550);
                recording.Capture(first);
            }
        }
        // Fixed offsets are read from the finished file: RIFF at 0, a size at 4 equal to the file
        // length minus 8, the value 2 at 48 to match the two captures, the 00dc chunk id at 224,
        // its length at 228 and the first frame's bytes from 232.
        var recorded = File.ReadAllBytes(video);
        if (System.Text.Encoding.ASCII.GetString(recorded, 0, 4) != "RIFF" ||
            BitConverter.ToInt32(recorded, 4) != recorded.Length - 8 ||
            BitConverter.ToInt32(recorded, 48) != 2 ||
            System.Text.Encoding.ASCII.GetString(recorded, 224, 4) != "00dc")
            throw new IOException("Recorded AVI header/frame count is invalid.");
        // The first frame's bytes, sliced by the length read at 228, must load as an image of
        // exactly 64 by 48.
        using var jpeg = new MemoryStream(recorded, 232, BitConverter.ToInt32(recorded, 228));
        using var decoded = Image.FromStream(jpeg);
        if (decoded.Width != 64 || decoded.Height != 48)
            throw new IOException("Recorded video frame cannot be decoded.");

        // Pages are read by index, and the loop runs from 0 to Total / 60 inclusive, so a Total of
        // 130 reads pages 0, 1 and 2. The current process must appear on one of them with Memory
        // above zero.
        var catalog = new RemoteProcessCatalog();
        var firstPage = catalog.Read(0);
        var returnedSelf = false;
        for (var page = 0; page <= firstPage.Total / 60; page++)
            returnedSelf |= catalog.Read(page).Items.Any(item => item.Pid == Environment.ProcessId && item.Memory > 0);
        if (!returnedSelf) throw new IOException("Remote task list cannot see its own process.");

        // Stopping this running process, given its true start time in UTC ticks, must be refused
        // with IOException. If Stop returns, the InvalidOperationException that follows is not
        // caught.
        using var self = Process.GetCurrentProcess();
        try
        {
            RemoteProcessCatalog.Stop(new ProcessStopRequest(self.Id, self.StartTime.ToUniversalTime().Ticks));
            throw new InvalidOperationException("Agent process termination was allowed.");
        }
        catch (IOException) { }
        // This part runs only outside session 0. A child PowerShell that just sleeps for 30
        // seconds is started directly, without a window, so the stop rules are tried on a process
        // this check owns.
        if (self.SessionId != 0)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
                @"WindowsPowerShell\v1.0\powershell.exe"))
            { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", "Start-Sleep -Seconds 30" })
                startInfo.ArgumentList.Add(argument);
            using var child = Process.Start(startInfo)!;
            try
            {
                // The identity is the child's start time in UTC ticks. Adding one tick gives the
                // same PID with a different start time, which must be refused with IOException and
                // leave the child running.
                var identity = child.StartTime.ToUniversalTime().Ticks;
                try
                {
                    RemoteProcessCatalog.Stop(new ProcessStopRequest(child.Id, identity + 1));
                    throw new InvalidOperationException("Reused process identity was accepted.");
                }
                catch (IOException) { }
                if (child.HasExited) throw new IOException("Invalid process identity terminated a process.");
                // With the matching identity the stop must succeed and the child must exit within
                // 5 seconds. The finally block kills it if it is still alive, so a failure never
                // leaves it sleeping.
                RemoteProcessCatalog.Stop(new ProcessStopRequest(child.Id, identity));
                if (!child.WaitForExit(5000)) throw new IOException("Controlled test process did not terminate.");
            }
            finally { if (!child.HasExited) child.Kill(); }
        }

        File.WriteAllText(Path.Combine(directory, "support-artifacts-result.txt"),
            "PASS: multi-page Turkish PDF and valid xref; two-frame MJPEG AVI with decodable frame; " +
            "live paged process list; agent self-termination and wrong process identity refused; " +
            "isolated test child terminated. No user's application was killed and no SAS/UAC/reboot was invoked.");
    }

    /// <summary>
    /// Builds a viewer whose send callback keeps only the latest packet and feeds it a blank 1440
    /// by 900 frame. It then checks the toolbars, the duration format, the free-license label, each
    /// zoom button and how a click maps back to the remote screen.
    /// </summary>
    private static void CheckViewer(string directory)
    {
        Packet? click = null;
        using var viewer = new ViewerForm(true, packet =>
        {
            click = packet; return Task.CompletedTask;
        }, () => Task.CompletedTask, "test");
        // After SetFreeLimit(300, 5), the feature row must show a label containing both 5/6 and
        // Ücretsiz.
        viewer.SetFreeLimit(300, 5);
        viewer.Show(); Application.DoEvents();
        viewer.SetFrame(new Bitmap(1440, 900), 0);
        var picture = Descendants(viewer).OfType<PictureBox>().Single();
        var scroll = (Panel)picture.Parent!;
        // The zoom toolbar is the only ToolStrip holding a ZoomIn item, and the feature row is
        // found by its name. No feature item may be pushed into the overflow menu.
        var toolbar = Descendants(viewer).OfType<ToolStrip>()
            .Single(t => t.Items["ZoomIn"] is not null);
        var features = Descendants(viewer).OfType<ToolStrip>().Single(t => t.Name == "SessionFeatures");
        if (features.Items.Cast<ToolStripItem>().Any(item => item.IsOnOverflow))
            throw new Exception("Session tools must be visible on their own row.");
        // The connection clock must be a right-aligned label that never moves into the overflow
        // menu.
        var connectionTime = features.Items["ConnectionDuration"];
        if (connectionTime is not ToolStripLabel || connectionTime.Alignment != ToolStripItemAlignment.Right ||
            connectionTime.Overflow != ToolStripItemOverflow.Never)
            throw new Exception("Connection clock must stay at the top right.");
        // 49 hours plus 62 seconds is 49 h 1 min 2 s, so the expected text is 49:01:02 with the
        // hours not reduced modulo 24.
        if (ViewerForm.FormatDuration(TimeSpan.FromHours(49).Add(TimeSpan.FromSeconds(62))) != "49:01:02")
            throw new Exception("Connection duration wrapped after a day.");
        if (!features.Items.OfType<ToolStripLabel>().Any(label =>
            label.Text?.Contains("5/6") == true && label.Text.Contains("Ücretsiz")))
            throw new IOException("Free license countdown and daily slots are not visible.");
        // ZoomIn must make the picture wider than before. ZoomActual must then set it to exactly
        // 1440 by 900 and show a horizontal scrollbar in the panel that hosts it.
        var originalWidth = picture.Width;
        toolbar.Items["ZoomIn"]!.PerformClick(); Application.DoEvents();
        if (picture.Width <= originalWidth) throw new Exception("Zoom-in did not enlarge the image.");
        toolbar.Items["ZoomActual"]!.PerformClick(); Application.DoEvents();
        if (picture.Size != new Size(1440, 900) || !scroll.HorizontalScroll.Visible)
            throw new Exception("Actual-size view needs scrolling.");
        // The panel is scrolled to (150, 90), then OnMouseDown is invoked directly on the picture
        // at (720, 450). Those are picture coordinates, so at actual size the click is 720 / 1440
        // and 450 / 900, both 0.5. The packet must say down, with X and Y within 0.001 of that, so
        // the scroll offset must not be added again.
        scroll.AutoScrollPosition = new Point(150, 90); Application.DoEvents();
        typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)!.Invoke(picture, [new MouseEventArgs(
                MouseButtons.Left, 1, 720, 450, 0)]);
        if (click is null || click.Action != "down" || Math.Abs(click.X - .5) > .001 ||
            Math.Abs(click.Y - .5) > .001)
            throw new Exception("Scrolled/zoomed clicks do not map to the remote position.");
        // ZoomOut must shrink the picture below 1440 wide, and the view is saved at that zoom
        // before ZoomFit is tried.
        toolbar.Items["ZoomOut"]!.PerformClick(); Application.DoEvents();
        if (picture.Width >= 1440) throw new Exception("Zoom-out did not shrink the image.");
        using (var bitmap = new Bitmap(viewer.Width, viewer.Height))
        {
            viewer.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(directory, "viewer-zoom.png"));
        }
        // Fit must remove both scrollbars and keep the picture inside the panel's client area in
        // both directions.
        toolbar.Items["ZoomFit"]!.PerformClick(); Application.DoEvents();
        if (scroll.HorizontalScroll.Visible || scroll.VerticalScroll.Visible ||
            picture.Width > scroll.ClientSize.Width || picture.Height > scroll.ClientSize.Height)
            throw new Exception("Fit view did not restore the entire screen.");
        viewer.Close();
    }

    /// <summary>
    /// Builds an 800 by 500 screenshot and adds a red rectangle, a blue arrow and a dark green
    /// caption. It then samples pixels of the rendered document, saves it, crops, undoes twice and,
    /// when asked, round-trips the image through the clipboard while keeping the previous clipboard
    /// contents.
    /// </summary>
    private static void CheckScreenshots(string directory, bool checkClipboard)
    {
        var baseImage = new Bitmap(800, 500);
        using (var graphics = Graphics.FromImage(baseImage))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("Heh Süper ekran görüntüsü", SystemFonts.DefaultFont, Brushes.Black, 30, 25);
        }
        using var editor = new ScreenshotEditor(baseImage, false);
        editor.Document.Marks.Add(new(ScreenshotTool.Rectangle, new(50, 80), new(350, 220), Color.Red, 4, "", 20));
        editor.Document.Marks.Add(new(ScreenshotTool.Arrow, new(500, 100), new(350, 150), Color.Blue, 5, "", 20));
        editor.Document.Marks.Add(new(ScreenshotTool.Text, new(100, 270), Point.Empty, Color.DarkGreen, 4, "Kontrol edilecek alan", 32));
        using (var rendered = editor.Document.Render())
        {
            // (50, 120) lies on the rectangle's left edge, which runs from y 80 to 220, so it must
            // read strongly red with little green.
            if (rendered.GetPixel(50, 120).R < 200 || rendered.GetPixel(50, 120).G > 60)
                throw new Exception("Rectangle missing from exported image.");
            // (425, 125) is the midpoint of the arrow from (500, 100) to (350, 150), so it must
            // read strongly blue.
            if (rendered.GetPixel(425, 125).B < 200 || rendered.GetPixel(425, 125).R > 60)
                throw new Exception("Arrow missing from exported image.");
            // The caption is found by scanning the box from (100, 270) to (439, 319) for any pixel
            // with G below 180 and R below 100, stopping at the first hit. The black heading drawn
            // at y 25 lies outside this box, so it cannot satisfy the check.
            var hasText = false;
            for (var y = 270; y < 320 && !hasText; y++) for (var x = 100; x < 440; x++)
                if (rendered.GetPixel(x, y).G < 180 && rendered.GetPixel(x, y).R < 100)
                { hasText = true; break; }
            if (!hasText) throw new Exception("Text missing from exported image.");
        }
        // The saved PNG is loaded back and must keep the original 800 by 500 size.
        var exportPath = Path.Combine(directory, "screenshot-annotations.png");
        editor.Document.Save(exportPath, ImageFormat.Png);
        using (var saved = new Bitmap(exportPath))
            if (saved.Size != new Size(800, 500))
                throw new Exception("Saved screenshot size changed.");
        editor.Show(); Application.DoEvents();
        using (var bitmap = new Bitmap(editor.Width, editor.Height))
        {
            editor.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(directory, "screenshot-editor.png"));
        }

        // Cropping at (40, 70) shifts every mark by that offset. The rectangle edge at (50, 120)
        // must therefore show at (10, 50), so green there must stay at or below 60.
        editor.Document.Crop(new Rectangle(40, 70, 400, 280));
        if (editor.Document.Image.Size != new Size(400, 280))
            throw new Exception("Partial screenshot dimensions wrong.");
        using (var rendered = editor.Document.Render())
            if (rendered.GetPixel(10, 50).G > 60) throw new Exception("Crop lost annotation coordinates.");
        // The first Undo must restore the 800 by 500 image with all three marks. The second must
        // remove the last mark added, leaving two.
        editor.Document.Undo();
        if (editor.Document.Image.Size != new Size(800, 500) || editor.Document.Marks.Count != 3)
            throw new Exception("Crop undo failed.");
        editor.Document.Undo();
        if (editor.Document.Marks.Count != 2) throw new Exception("Annotation undo failed.");
        // Without checkClipboard the clipboard is never read or changed.
        if (!checkClipboard)
        {
            editor.Close();
            return;
        }

        // Every format on the current clipboard is copied into a new DataObject. Images are
        // redrawn into a new Bitmap, and streams are copied from position 0 into a MemoryStream,
        // so the snapshot holds its own copies rather than the objects the clipboard returned.
        var previousClipboard = new DataObject();
        var existing = Clipboard.GetDataObject();
        if (existing is not null) foreach (var format in existing.GetFormats(false))
        {
            var data = existing.GetData(format, false);
            if (data is Image image) data = new Bitmap(image);
            else if (data is Stream stream)
            {
                var copy = new MemoryStream();
                if (stream.CanSeek) stream.Position = 0;
                stream.CopyTo(copy); copy.Position = 0;
                data = copy;
            }
            if (data is not null) previousClipboard.SetData(format, false, data);
        }
        try
        {
            // CopyImage must put an 800 by 500 image on the clipboard. The finally block then puts
            // the snapshot back with copy set to true, so it stays after the process exits, or
            // clears the clipboard when the snapshot has no formats.
            editor.CopyImage();
            using var clipboard = Clipboard.GetImage();
            if (clipboard?.Size != new Size(800, 500))
                throw new Exception("Clipboard does not contain a pasteable image.");
        }
        finally
        {
            if (previousClipboard.GetFormats(false).Length > 0)
                Clipboard.SetDataObject(previousClipboard, true);
            else Clipboard.Clear();
        }
        editor.Close();
    }

    /// <summary>
    /// Checks the corner chat window: its placement at the bottom right of the working area,
    /// opening on an incoming message, sending by Enter and by file drop, per-peer history, hiding
    /// when deactivated, and a viewer-owned variant that follows its owner's minimized state.
    /// </summary>
    private static void CheckChat(string directory)
    {
        // The send and upload callbacks only record their arguments in these locals, so the checks
        // below can see what would have been sent.
        string recipient = null, message = null;
        string[] sentFiles = null;
        // corner is not declared with using because it is assigned before the try. That way the
        // local helper can read it and the finally block disposes it even when a check throws.
        CornerChatWindow corner = null;
        Rectangle workArea = default;
        using var host = new Form { ClientSize = new Size(500, 420) };
        using var chat = new ChatDock((id, text) => { recipient = id; message = text; return Task.CompletedTask; },
            (id, paths) => { recipient = id; sentFiles = paths; return Task.CompletedTask; });
        corner = new CornerChatWindow(host, chat, false);
        try
        {
            chat.SetPeers([("one", "Personel 1"), ("two", "Personel 2")]);
            host.Show(); Application.DoEvents();
            // The working area is read after the host is shown, from the screen the host sits on,
            // and every placement check is measured against it.
            workArea = Screen.FromControl(host).WorkingArea;
            corner.SetActive(true);
            // The collapsed bounds are kept for later comparison. Minimizing the host must not
            // move the window, and the window must stay top-most and out of the taskbar.
            var collapsed = AssertBottomRightChatArea();

            host.WindowState = FormWindowState.Minimized; Application.DoEvents();
            if (AssertBottomRightChatArea() != collapsed || !corner.TopMost || corner.ShowInTaskbar)
                throw new Exception("The host chat should stay at the screen corner while the main window is minimized.");

            chat.Receive("one", "Personel 1", "Birinci özel mesaj");
            if (!chat.Expanded) throw new Exception("Incoming text did not open the chat.");
            // An incoming message must expand the window, and it may only grow up and to the left,
            // keeping the same right and bottom edges it had collapsed.
            var expanded = AssertBottomRightChatArea();
            if (expanded.Width <= collapsed.Width || expanded.Height <= collapsed.Height ||
                expanded.Right != collapsed.Right || expanded.Bottom != collapsed.Bottom)
                throw new Exception("The expanded chat should grow up and left from the screen corner.");
            var history = (TextBox)chat.Controls.Find("ChatHistory", true).Single();
            if (!history.Text.Contains("Birinci özel mesaj")) throw new Exception("Received chat missing.");
            var input = (TextBox)chat.Controls.Find("ChatInput", true).Single();
            input.Text = "Yerel yanıt";
            // OnKeyDown is protected, so Enter is delivered through reflection. The text must go
            // to peer one and the input box must be emptied.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)!.Invoke(input, [new KeyEventArgs(Keys.Enter)]);
            if (recipient != "one" || message != "Yerel yanıt" || input.TextLength != 0)
                throw new Exception("Enter did not send chat.");

            var dropped = Path.Combine(directory, "chat-drop.txt");
            File.WriteAllText(dropped, "drag-drop test");
            // OnDragDrop is invoked on the dock with a FileDrop holding one temporary file. The
            // upload callback must receive exactly that one path for peer one.
            typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)!.Invoke(chat, [new DragEventArgs(
                    new DataObject(DataFormats.FileDrop, new[] { dropped }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);
            if (recipient != "one" || sentFiles == null || sentFiles.Length != 1 || sentFiles[0] != dropped)
                throw new Exception("Dropping a file did not start the upload callback.");

            // Switching the peer selector to index 1 must replace the shown history, so the first
            // peer's message may not remain in the box.
            Descendants(chat).OfType<ComboBox>().Single().SelectedIndex = 1;
            if (history.Text.Contains("Birinci özel mesaj")) throw new Exception("Chat history leaked between technicians.");
            chat.Receive("two", "Personel 2", "İkinci görüşme");
            using (var bitmap = new Bitmap(corner.Width, corner.Height))
            {
                corner.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, "chat.png"));
            }
            // SetActive(false) must hide the corner window, as happens when the last connection
            // ends.
            corner.SetActive(false);
            if (corner.Visible) throw new Exception("Host chat stayed open after the last connection ended.");

            // The viewer variant, created with true, must be owned by the host and appear inside
            // the same working area. It must hide once its host is minimized.
            host.WindowState = FormWindowState.Normal;
            using var viewerChat = new ChatDock((_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);
            using var viewerCorner = new CornerChatWindow(host, viewerChat, true);
            viewerCorner.SetActive(true);
            if (!viewerCorner.Visible || viewerCorner.Owner != host || !workArea.Contains(viewerCorner.Bounds))
                throw new Exception("Viewer chat did not appear inside its screen's working area.");
            host.WindowState = FormWindowState.Minimized; Application.DoEvents();
            if (viewerCorner.Visible) throw new Exception("Viewer chat stayed open while its viewer was minimized.");
            host.Close();
        }
        finally { corner?.Dispose(); }

        // This local helper requires the window to be visible, inside the working area, and
        // exactly 12 logical units from its right and bottom edges, converted to device pixels for
        // the current DPI. It returns the bounds for the comparisons above.
        Rectangle AssertBottomRightChatArea()
        {
            var bounds = corner.Bounds;
            var edgeMargin = corner.LogicalToDeviceUnits(12);
            if (!corner.Visible || !workArea.Contains(bounds) || bounds.Right != workArea.Right - edgeMargin ||
                bounds.Bottom != workArea.Bottom - edgeMargin)
                throw new Exception("Chat did not stay above the taskbar at the bottom right of the screen.");
            return bounds;
        }
    }

    /// <summary>
    /// Checks that remembering a staff login is opt-in and stored per server in protected form. It
    /// also checks that clipboard watching follows control approval and that the viewer paints the
    /// newest frame of a burst.
    /// </summary>
    private static void CheckSessionDefaults()
    {
        using (var login = new StaffLoginForm("ws://localhost:4876/ws"))
        {
            var remember = (CheckBox)login.Controls.Find("RememberStaffSession", true).Single();
            if (remember.Checked || login.Remember) throw new IOException("Remembering a user must be opt-in.");
            remember.Checked = true;
            if (!login.Remember) throw new IOException("The login form did not record the preference.");
        }

        using (var api = new StaffApiClient("ws://localhost:4876/ws"))
        {
            var token = new string('A', 64);
            // SetSession is private, so a five-minute login is placed on the client through
            // reflection. Save must succeed, and Load must return the token for the same server
            // URL and nothing for a different port.
            typeof(StaffApiClient).GetMethod("SetSession", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)!.Invoke(api, [new StaffLogin(token, "test-personeli",
                    DateTime.UtcNow.AddMinutes(5))]);
            if (!RememberedStaffSession.Save(api) || RememberedStaffSession.Load("ws://localhost:4876/ws")?.Token != token ||
                RememberedStaffSession.Load("ws://localhost:4878/ws") is not null)
                throw new IOException("The DPAPI-protected session was not isolated to its server.");
            // The stored file is read raw and must not contain the token as UTF-8 text. Clear must
            // succeed and leave nothing to load for the same server.
            var saved = Path.Combine(DeviceSettings.DirectoryPath, "staff-session.dat");
            if (System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(saved)).Contains(token) ||
                !RememberedStaffSession.Clear() || RememberedStaffSession.Load("ws://localhost:4876/ws") is not null)
                throw new IOException("The remembered session was not protected or cleared.");
        }

        var sent = new List<Packet>();
        using var viewer = new ViewerForm(false, packet => { sent.Add(packet); return Task.CompletedTask; },
            () => Task.CompletedTask, "123456789");
        viewer.Show();
        // Describing the session alone must send no clipboard-watch packet. Granting and then
        // revoking control must send exactly changes followed by off, in that order.
        viewer.SetDescription(new SessionDescription([], new ComputerDescription("Test", "Windows", "", 0, []),
            false, false, Features: SessionClipboard.Capability));
        if (sent.Any(packet => packet.Action == "clipboard-watch"))
            throw new IOException("View-only sessions must not watch the clipboard.");
        viewer.SetControl(true); viewer.SetControl(false);
        if (!sent.Where(packet => packet.Action == "clipboard-watch").Select(packet => packet.Data)
                .SequenceEqual(["changes", "off"]))
            throw new IOException("The default clipboard must watch new copies only during an approved control session.");

        // Each frame is an 8-pixel-high PNG whose width tags it, so the width on screen shows
        // which frame was painted last.
        static byte[] Frame(int width)
        {
            using var image = new Bitmap(width, 8);
            using var memory = new MemoryStream();
            image.Save(memory, ImageFormat.Png);
            return memory.ToArray();
        }
        // 21 frames, widths 10 to 30, are pushed back to back, and messages are pumped for up to 4
        // seconds until the width-30 frame is shown. ReceivedFrameCount must then be below 21, so
        // at least one older frame was passed over.
        for (var width = 10; width <= 30; width++) viewer.AcceptFrame(Frame(width), CancellationToken.None);
        var picture = (PictureBox)viewer.Controls.Find("RemotePicture", true).Single();
        var deadline = Environment.TickCount64 + 4000;
        while (picture.Image?.Width != 30 && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        if (picture.Image?.Width != 30 || viewer.ReceivedFrameCount >= 21)
            throw new IOException("Viewer decoded a backlog instead of painting the newest frame.");
        viewer.Close();
    }

    /// <summary>
    /// Checks the home window's border and title-bar buttons, that a system maximize command leaves
    /// it unchanged, and that the two connection cards and the login control sit side by side and
    /// fully inside the client area.
    /// </summary>
    private static void AssertHomeFits(Form form)
    {
        if (form.FormBorderStyle != FormBorderStyle.FixedSingle || form.MaximizeBox || !form.MinimizeBox)
            throw new InvalidOperationException("The home window must have a fixed border and retain minimizing.");
        var originalBounds = form.Bounds;
        const uint SC_MAXIMIZE = 0xf030;
        // The maximize command is sent to the handle through SendMessage, bypassing WindowState.
        // The window must keep its Normal state and exact bounds afterwards.
        SendMessage(form.Handle, 0x112, SC_MAXIMIZE, 0);
        if (form.WindowState != FormWindowState.Normal || form.Bounds != originalBounds)
            throw new InvalidOperationException("A Windows system command maximized the home window.");
        var own = form.Controls.Find("OwnConnectionCard", true).Single();
        var outgoing = form.Controls.Find("OutgoingConnectionCard", true).Single();
        // Side by side means equal tops and the own card ending at or before the point where the
        // outgoing card starts.
        if (own.Top != outgoing.Top || own.Right > outgoing.Left)
            throw new InvalidOperationException("Connection cards must open side by side.");
        foreach (var control in new[] { own, outgoing, form.Controls.Find("UserLogin", true).Single() })
        {
            // Each control's client rectangle is converted to screen coordinates and back into the
            // form's client coordinates, so nested controls are measured in one system.
            var bounds = form.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
            if (!form.ClientRectangle.Contains(bounds))
                throw new InvalidOperationException("Initial window clips " + control.Name);
        }
    }

    /// <summary>
    /// Uses the live customer home window and leaves it shown. The title is saved so the restored
    /// title can be compared with it.
    /// </summary>
    private static void CheckHostSharingWindow(MainForm home)
    {
        var title = home.Text;
        // Turning sharing on must minimize the window into the taskbar and add the sharing notice
        // to its title. Turning it off must restore the Normal state and the exact old title.
        home.SetSharingWindow(true);
        Application.DoEvents();
        if (!home.Visible || !home.ShowInTaskbar || home.WindowState != FormWindowState.Minimized ||
            !home.Text.Contains("Paylaşım açık"))
            throw new InvalidOperationException("A sharing host must minimize to the taskbar and show its sharing state.");
        home.SetSharingWindow(false);
        Application.DoEvents();
        if (!home.Visible || home.WindowState != FormWindowState.Normal || home.Text != title)
            throw new InvalidOperationException("The host did not restore when sharing ended.");

        // A second approved connection must not repeatedly steal a window the
        // local user has already brought back.
        home.SetSharingWindow(true);
        home.WindowState = FormWindowState.Normal;
        home.SetSharingWindow(true);
        if (home.WindowState != FormWindowState.Normal)
            throw new InvalidOperationException("A subsequent connection must respect a locally reopened host window.");
        // A window hidden before sharing starts must still be hidden after sharing ends. Show at
        // the end makes it visible again for the next check, which uses it as a dialog owner.
        home.SetSharingWindow(false);
        home.Hide();
        home.SetSharingWindow(true);
        home.SetSharingWindow(false);
        if (home.Visible) throw new InvalidOperationException("An already hidden host must remain hidden.");
        home.Show();
    }

    /// <summary>
    /// Drives EndSessionDialog modally from its own Shown handler, then checks that an
    /// EndSessionNote survives the host being minimized and restored.
    /// </summary>
    private static void CheckEndSessionNotes(MainForm home)
    {
        Exception? failure = null;
        using (var dialog = new EndSessionDialog())
        {
            // The handler runs after the dialog appears, inside ShowDialog. The first click
            // happens while the text box is still empty and the second after two lines are typed;
            // the dialog must still end with OK and the typed note.
            dialog.Shown += (_, _) =>
            {
                try
                {
                    var leave = Descendants(dialog).OfType<Button>().Single(button => button.Text == "Not bırak ve kapat");
                    leave.PerformClick();
                    Descendants(dialog).OfType<TextBox>().Single().Text = "İlk satır\r\nİkinci satır";
                    leave.PerformClick();
                }
                catch (Exception exception)
                {
                    // On any exception the error is kept and the dialog is closed with Cancel.
                    // ShowDialog then returns, and the stored error becomes the inner exception of
                    // the failure.
                    failure = exception;
                    dialog.DialogResult = DialogResult.Cancel;
                }
            };
            if (dialog.ShowDialog(home) != DialogResult.OK || failure is not null || dialog.Visible ||
                dialog.Note != "İlk satır\r\nİkinci satır")
                throw new InvalidOperationException("End-session note was lost after closing the compose dialog.", failure);
        }

        // Simulate the customer/remote-control case: the host is minimized or
        // restored while the recipient-owned note remains visible and usable.
        home.SetSharingWindow(true);
        // The note is shown while sharing is on. After sharing ends it must stay visible, top-most
        // and without an owner, with its text box still holding both lines.
        using var note = new EndSessionNote("Test personeli", "İlk satır\r\nİkinci satır");
        note.Show();
        home.SetSharingWindow(false);
        Application.DoEvents();
        if (!note.Visible || !note.TopMost || note.Owner is not null ||
            note.Controls.Find("EndNoteText", true).Single().Text != "İlk satır\r\nİkinci satır")
            throw new InvalidOperationException("The recipient note must remain visible when the host window is restored.");
        note.Close();
    }

    /// <summary>
    /// Checks that advanced settings live in a separate window owned by home and fit it without
    /// scrollbars, and that opening it twice leaves the home size unchanged.
    /// </summary>
    private static void CheckAdvancedSettings(MainForm home)
    {
        var root = (FlowLayoutPanel)home.Controls.Find("MainContent", true).Single();
        var button = (Button)home.Controls.Find("AdvancedSettings", true).Single();
        var originalSize = home.Size;
        // The home content panel must not scroll and must not contain the update control, which
        // belongs only to the separate dialog.
        if (root.AutoScroll || home.Controls.Find("CheckForUpdates", true).Length != 0)
            throw new InvalidOperationException("Advanced settings are still part of the home layout.");
        for (var attempt = 0; attempt < 2; attempt++)
        {
            Exception? failure = null;
            // The check is queued before the click and runs the next time messages are pumped. It
            // finds the dialog by name and checks ownership, visibility and fit, and its finally
            // block closes any open dialog of that name.
            home.BeginInvoke(new Action(() =>
            {
                try
                {
                    var dialog = Application.OpenForms.Cast<Form>().Single(form =>
                        form.Name == "AdvancedSettingsDialog");
                    var scroll = dialog.Controls.OfType<FlowLayoutPanel>().Single();
                    var update = dialog.Controls.Find("CheckForUpdates", true).Single();
                    if (!ReferenceEquals(dialog.Owner, home) || !update.Visible ||
                        !dialog.ClientRectangle.Contains(scroll.Bounds) || scroll.VerticalScroll.Visible ||
                        scroll.HorizontalScroll.Visible || root.VerticalScroll.Visible || root.HorizontalScroll.Visible)
                        throw new InvalidOperationException("Advanced settings do not fit their separate window.");
                }
                catch (Exception exception) { failure = exception; }
                finally { Application.OpenForms.Cast<Form>()
                    .FirstOrDefault(form => form.Name == "AdvancedSettingsDialog")?.Close(); }
            }));
            button.PerformClick();
            // Two rounds show that the dialog can be opened again. The home size must be unchanged
            // after each, and any captured failure is attached as the inner exception.
            if (failure is not null || home.Size != originalSize)
                throw new InvalidOperationException("Opening advanced settings changed the home layout.", failure);
        }
    }
    /// <summary>
    /// Walks the control tree depth first, yielding each child before that child's own descendants,
    /// so callers see every nested control. The parent itself is never yielded.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
}
