/*
 * Runs an update across two processes. Check runs in the app: it fetches and verifies the manifest
 * for this component and CPU architecture, compares versions and asks the user. It then streams
 * the package into a fresh temp folder, verifies it again, copies the running executable there as
 * a helper, writes an ApplyRequest JSON, starts the helper on it and exits. The helper enters
 * through ApplyIfRequested, and ApplyUpdate repeats every check, waits for the old process to
 * release the target, swaps the file with a backup and restarts the app or service. Both sides
 * save a short status line through Record.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace JaldaRio;

public static class UpdateUi
{
    /// <summary>
    /// Stops overlapping checks; it is set on entry and cleared in the finally block whatever the
    /// outcome.
    /// </summary>
    private static bool busy;
    private sealed record ApplyRequest(string Target, string Package, ReleaseManifest Manifest, int Pid, bool Service, bool Restart = true);
    /// <summary>
    /// There is one status file per component under local app data, e.g. update-client.txt.
    /// </summary>
    private static string LastPath(string part) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HehSuper", $"update-{part}.txt");
    /// <summary>
    /// Returns the last saved status line, or an empty string when the file is missing or
    /// unreadable.
    /// </summary>
    internal static string LastCheck(string part)
    {
        try { return File.ReadAllText(LastPath(part)); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
    private static void Record(string part, string text)
    {
        try
        {
            string path = LastPath(part);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text goes to a uniquely named temp file that is then moved over the status file,
            // so the status file is replaced only after the new text is fully written.
            string temp = path + Guid.NewGuid().ToString("N");
            // The timestamp is UTC shifted by a fixed +3 hour offset, not the machine's local time
            // zone.
            File.WriteAllText(temp, DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yyyy HH:mm") + " · " + text);
            File.Move(temp, path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// When trust is given it replaces certificate validation for both requests. Quiet hides every
    /// message box except the yes/no prompt. Service sends the helper to the fixed Program Files
    /// path and restarts through the service.
    /// </summary>
    public static async Task Check(Form owner, string server, string component, Func<Task> exit,
        Func<Uri, X509Certificate2, System.Net.Security.SslPolicyErrors, bool>? trust = null,
        bool quiet = false, bool service = false)
    {
        // A second call made while one is running returns at once and shows a notice only when
        // quiet is false.
        if (busy) { if (!quiet) MessageBox.Show(owner, "Heh Süper zaten güncelleme denetliyor.", "Heh Süper güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        busy = true;
        try
        {
            using HttpClientHandler handler = new();
            // The callback passes the request URI, certificate and policy errors to trust; the
            // chain argument is ignored.
            if (trust is not null) handler.ServerCertificateCustomValidationCallback = (r, c, _, e) => trust(r.RequestUri!, c!, e);
            using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("HehSuper/" + component);
            // HttpClient takes only http(s); the ws(s) relay address maps to it as in StaffApiClient.
            Uri baseUri = new UriBuilder(server.Trim()) { Scheme = server.Trim().StartsWith("wss:") ? "https" : "http" }.Uri;
            // Any architecture other than Arm64 gets the x64 package.
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            string manifestPath = $"api/release/{component}/{arch}/manifest";
            ReleaseManifest m = await http.GetFromJsonAsync<ReleaseManifest>(new Uri(baseUri, manifestPath))
                ?? throw new InvalidDataException("Güncelleme bilgisi okunamadı.");
            ReleaseSecurity.Verify(m, component);
            // Build metadata after '+' is removed before parsing. For example, ProductVersion
            // 2.1.0+abc parses as 2.1.0, so a manifest of 2.1.0 counts as current and 2.1.1 as
            // newer.
            if (Version.Parse(m.Version) <= Version.Parse(Application.ProductVersion.Split('+')[0]))
            {
                Record(component, "Sürüm: " + Application.ProductVersion);
                if (!quiet) MessageBox.Show(owner, "Heh Süper güncel.", "Heh Süper güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(owner, m.Version + " sürümü var. Şimdi indirip kurmak istiyor musunuz?", "Heh Süper güncellemesi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The using block disposes the window on every exception path out of the download.
            UpdateProgressWindow progress = new("Güncelleme indiriliyor…");
            using (progress)
            {
                progress.ShowInTaskbar = true; progress.StartPosition = FormStartPosition.CenterScreen; progress.Shown += (_, _) => progress.Focus();
                progress.Show(owner);
                // Each attempt gets its own GUID folder, so CreateNew at the package path never
                // meets an earlier download.
                string folder = Path.Combine(Path.GetTempPath(), "HehSuperUpdate", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string package = Path.Combine(folder, m.Component + ".exe");
                // ResponseHeadersRead lets the body be streamed to disk instead of buffered in
                // memory.
                using (HttpResponseMessage response = await http.GetAsync(new Uri(baseUri, $"api/release/{component}/{arch}/package"), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header the manifest size is the total;
                    // ReportDownload divides by it, hence the total > 0 test below.
                    long total = response.Content.Headers.ContentLength ?? m.Size;
                    using Stream input = await response.Content.ReadAsStreamAsync();
                    using FileStream output = new(package, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    byte[] buffer = new byte[81920];
                    long bytes = 0, reported = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read)); bytes += read;
                        // Reports are throttled to every 64 KiB plus the final chunk. With full
                        // 81,920-byte reads, a 200,000-byte package reports at 81,920, 163,840 and
                        // 200,000.
                        if (total > 0 && (bytes == total || bytes - reported >= 65536))
                        { reported = bytes; progress.ReportDownload(bytes, total); }
                    }
                }
                progress.ReportStage("Dijital imza ve bütünlük doğrulanıyor…");
                // Size and hash are checked against the already verified manifest before the
                // helper is prepared.
                await ReleaseSecurity.VerifyFile(package, m);
                progress.ReportStage("Kurulum hazırlanıyor…");
                string helper = Path.Combine(folder, "HehSuperUpdateHelper.exe");
                // The helper is a copy of the running executable, because the running file itself
                // is the one being replaced.
                await Task.Run(() => File.Copy(Environment.ProcessPath!, helper));
                string target = service
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HehSuper", "HehSuper.exe")
                    : Environment.ProcessPath!;
                string request = Path.Combine(folder, "update.json");
                // The request carries this process id so the helper can wait for it to exit;
                // Restart keeps its default of true.
                await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new ApplyRequest(target, package, m, Environment.ProcessId, service)));
                System.Diagnostics.ProcessStartInfo info = new(helper) { UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                info.ArgumentList.Add("--apply-update-with-progress"); info.ArgumentList.Add(request);
                // The helper sits alone in the temp folder; under Mono it finds the program's
                // libraries beside the running executable through MONO_PATH.
                info.EnvironmentVariables["MONO_PATH"] = AppContext.BaseDirectory;
                // The helper starts first, then the caller's exit callback runs, then the process
                // ends so the target file can be released.
                System.Diagnostics.Process.Start(info); await exit(); Environment.Exit(0);
            }
        }
        catch (Exception ex) { if (!quiet) MessageBox.Show(owner, "Güncelleme yapılamadı: " + ex.Message, "Heh Süper güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { busy = false; }
    }

    /// <summary>
    /// Returns false unless the args are exactly one apply switch plus a request path, so normal
    /// startup goes on; otherwise it applies the update and returns true.
    /// </summary>
    public static bool ApplyIfRequested(string[] args)
    {
        if (args.Length != 2 || args[0] is not ("--apply-update" or "--apply-update-with-progress")) return false;
        UpdateProgressWindow? progress = null;
        // A window appears only for the progress switch in an interactive session; otherwise the
        // update is applied silently on the calling thread.
        if (args[0] == "--apply-update-with-progress" && Environment.UserInteractive)
        {
            progress = new("Güncelleme kuruluma hazırlanıyor…");
            try
            {
                progress.ShowInTaskbar = true; progress.StartPosition = FormStartPosition.CenterScreen;
                progress.Shown += async (_, _) =>
                {
                    IProgress<string> stages = new Progress<string>(progress.ReportStage);
                    // ApplyUpdate runs on a worker thread. The Progress created on the UI thread
                    // passes stage text back to the window, and a failure comes back as a return
                    // value.
                    Exception? error = await Task.Run(() => ApplyUpdate(args[1], stages.Report));
                    if (error is not null) MessageBox.Show(progress, "Güncelleme yapılamadı: " + error.Message, "Heh Süper güncellemesi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    progress.Complete();
                };
                // Blocks in the message loop until Complete closes the window.
                Application.Run(progress);
            }
            finally { progress?.Dispose(); }
        }
        else ApplyUpdate(args[1]);
        return true;
    }

    /// <summary>
    /// A small fixed dialog with a stage label, a bar and a detail line. It shows a marquee, except
    /// while download bytes are being counted.
    /// </summary>
    private sealed class UpdateProgressWindow : Form
    {
        private bool completed;
        private readonly Label stage = new() { AutoSize = true, Location = new(16, 18) };
        private readonly Label detail = new() { AutoSize = true, Location = new(16, 81) };
        private readonly ProgressBar bar = new() { Location = new(16, 48), Size = new(368, 21), Style = ProgressBarStyle.Marquee };
        internal UpdateProgressWindow(string initialStage)
        {
            Text = "Heh Süper güncellemesi"; AutoScaleMode = AutoScaleMode.Font; ClientSize = new(400, 115);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; ControlBox = false;
            stage.Text = initialStage; Controls.AddRange([stage, bar, detail]);
        }
        internal void ReportDownload(long bytes, long total)
        {
            // The percentage rounds down: 163,840 of 200,000 bytes gives 81.
            if (IsDisposed) return; bar.Style = ProgressBarStyle.Continuous; bar.Value = (int)(bytes * 100 / total);
            var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // Sizes are decimal megabytes in Turkish number format, e.g. "0,2 / 0,2 MB · %81".
            detail.Text = $"{(bytes / 1_000_000.0).ToString("0.0", culture)} / {(total / 1_000_000.0).ToString("0.0", culture)} MB · %{bar.Value}";
        }
        internal void ReportStage(string message)
        {
            if (IsDisposed) return;
            // A new stage clears the detail line and returns to the marquee, since its length is
            // unknown.
            stage.Text = message; detail.Text = ""; bar.Style = ProgressBarStyle.Marquee;
        }
        internal void Complete() { completed = true; Close(); }
        /// <summary>
        /// The user cannot close the window until Complete has run; other close reasons still go
        /// through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (!completed && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; base.OnFormClosing(e); }
    }

    /// <summary>
    /// Reports failure by returning the caught exception instead of throwing, and returns null on
    /// success.
    /// </summary>
    private static Exception? ApplyUpdate(string requestPath, Action<string>? report = null)
    {
        // target and backup stay null until they are set, which tells the catch block whether
        // there is anything to roll back.
        string? target = null, backup = null;
        bool wasRunning = false;
        try
        {
            report?.Invoke("Güncelleme paketi doğrulanıyor…");
            string text = File.ReadAllText(requestPath);
            // The request file is capped at 20,000 characters before deserializing.
            if (text.Length > 20000) throw new InvalidDataException();
            ApplyRequest r = JsonSerializer.Deserialize<ApplyRequest>(text) ?? throw new InvalidDataException();
            // The helper repeats the manifest and file checks itself instead of relying on the
            // launching process.
            ReleaseSecurity.Verify(r.Manifest, r.Manifest.Component);
            ReleaseSecurity.VerifyFile(r.Package, r.Manifest).GetAwaiter().GetResult();
            target = Path.GetFullPath(r.Target);
            string product = r.Manifest.Component == "client" ? "Heh Süper Uzak Masaüstü Bağlantısı" : "Heh Süper Sunucu";
            // Both the package and the current target must carry the product name expected for the
            // component.
            if (System.Diagnostics.FileVersionInfo.GetVersionInfo(r.Package).ProductName != product || System.Diagnostics.FileVersionInfo.GetVersionInfo(target).ProductName != product)
                throw new InvalidDataException("Güncelleme ürün türü uyuşmuyor.");
            // Service mode is accepted only for the client component at the fixed Program Files
            // path, compared without regard to case.
            if (r.Service && (r.Manifest.Component != "client"
                || !target.Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HehSuper", "HehSuper.exe"), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Servis güncelleme yolu geçersiz.");
            // The target must be a fully qualified path to an existing file that is not a reparse
            // point, with the same product name as this helper.
            if (!Path.IsPathFullyQualified(r.Target) || !File.Exists(target) || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0
                || System.Diagnostics.FileVersionInfo.GetVersionInfo(target).ProductName != System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductName)
                throw new InvalidDataException("Güncelleme hedefi doğrulanamadı.");
            // Reinstalls and downgrades are refused: the manifest version must be strictly newer
            // than the target's version, with '+' metadata removed here too.
            Version installed = Version.Parse(System.Diagnostics.FileVersionInfo.GetVersionInfo(target).ProductVersion!.Split('+')[0]);
            if (Version.Parse(r.Manifest.Version) <= installed) throw new InvalidDataException("Eski sürüm kurulamaz.");
            // wasRunning is set before the stop, so the catch block restarts the service if any
            // later step fails.
            wasRunning = r.Service; if (wasRunning) RunSc("stop");
            report?.Invoke("Uygulamanın kapanması bekleniyor…");
            // Waits up to 30 s for the launching process. An ArgumentException from GetProcessById
            // means that process has already exited. HasExited is polled because Mono's WaitForExit
            // returns false at once for a process this one did not start.
            try { using System.Diagnostics.Process old = System.Diagnostics.Process.GetProcessById(r.Pid); if (!SpinWait.SpinUntil(() => old.HasExited, 30000)) throw new IOException("Uygulama kapanmadı; güncelleme iptal edildi."); }
            catch (ArgumentException) { }
            // The file can stay locked briefly after exit, so an exclusive open is retried every
            // 200 ms for 30 s before the last IOException is rethrown.
            long deadline = Environment.TickCount64 + 30000;
            while (true)
            {
                try { using FileStream probe = new(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None); break; }
                catch (IOException) { if (Environment.TickCount64 > deadline) throw; Thread.Sleep(200); }
            }
            report?.Invoke(r.Manifest.Version + " yükleniyor…");
            // The package is first copied into the target's folder so the last step is a
            // same-folder move, and that copy is verified again, since the package may have
            // changed during the wait. The old file is kept as .previous, and only once that copy
            // is whole does the catch block copy it back if the move fails.
            string staging = target + ".updating";
            File.Copy(r.Package, staging, true);
            ReleaseSecurity.VerifyFile(staging, r.Manifest).GetAwaiter().GetResult();
            File.Copy(target, target + ".previous", true); backup = target + ".previous";
            File.Move(staging, target, true);
            Record(r.Manifest.Component, "Kuruldu: " + r.Manifest.Version);
            // Restarts only when requested: through the service in service mode, otherwise by
            // shell-launching the new target.
            if (r.Restart) { report?.Invoke("Uygulama yeniden açılıyor…"); if (r.Service) RunSc("start"); else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
            return null;
        }
        catch (Exception ex)
        {
            // Rolls back only when this update made a backup. Errors during rollback are swallowed
            // so that the original exception is the one returned.
            if (target is not null && backup is not null && File.Exists(backup))
                try { File.Copy(backup, target, true); } catch { }
            if (wasRunning) try { RunSc("start"); } catch { }
            Environment.ExitCode = 1;
            // Full error details go next to the request file, in the update's temp folder.
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(requestPath))!, "update-error.txt"), ex.ToString()); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
            return ex;
        }
    }

    /// <summary>
    /// Runs sc.exe from the system directory with the given verb and the fixed service name, waits
    /// up to 20 s and does not check the exit code.
    /// </summary>
    private static void RunSc(string verb)
    {
        System.Diagnostics.ProcessStartInfo info = new(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add(verb); info.ArgumentList.Add("HehSuperAgent");
        using System.Diagnostics.Process p = System.Diagnostics.Process.Start(info)!; p.WaitForExit(20000);
    }
}
