/*
 * The Windows service side of persistent access. --install-service (run elevated) copies the
 * program to the fixed Program Files folder the updater also uses, hands the saved device identity
 * to the service in a machine-protected file and registers the HehSuperAgent service;
 * --remove-service stops and deletes it. The service (--service-host) runs as LocalSystem and keeps
 * one --service-agent process alive in the active console session, started with the service's own
 * token so the agent can follow the input desktop onto the sign-in and UAC screens. The agent
 * exits when the input desktop changes and the service starts it again. Ctrl+Alt+Del travels from
 * the agent to the service through a pipe, because SendSAS works only from a service.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldaRio;

internal static class ServiceAgentHost
{
    /// <summary>The service name and install path that UpdateUi's service mode expects.</summary>
    private const string Name = "HehSuperAgent", SasPipe = "HehSuperAgent.sas";
    private static readonly string InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HehSuper", "HehSuper.exe");
    private static string HandoffPath => Path.Combine(Path.GetDirectoryName(InstallPath)!, "service-identity.dat");
    private static string LogPath => Path.Combine(DeviceSettings.DirectoryPath, "service.log");
    private const uint GenericAll = 0x10000000, DesktopReadObjects = 0x0001, ScmAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF, NoChange = 0xFFFFFFFF;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo { public int cb; public string? lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetUserObjectInformationW(IntPtr handle, int index, StringBuilder info, int length, out int needed);
    [DllImport("sas.dll")] private static extern void SendSAS(bool asUser);
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateProcessAsUserW(IntPtr token, string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInformation info);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateServiceW(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, string path, string? group, IntPtr tag, string? dependencies, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ChangeServiceConfigW(IntPtr service, uint type, uint start, uint error, string path, string? group, IntPtr tag, string? dependencies, string? account, string? password, string display);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);

    private static IntPtr Checked(IntPtr handle) => handle != IntPtr.Zero ? handle : throw new Win32Exception();
    private static void Checked(bool ok) { if (!ok) throw new Win32Exception(); }

    internal static bool IsAdmin { get { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }

    internal static void Run() => ServiceBase.Run(new AgentService());

    /// <summary>
    /// Returns false for every other start. A failed operation is logged and ends with exit code 1,
    /// which Elevated turns into an error for the window that asked.
    /// </summary>
    internal static bool ExecuteServiceOperation(string[] args)
    {
        bool install = args.Contains("--install-service");
        if (!install && !args.Contains("--remove-service")) return false;
        try { if (install) Install(args); else Remove(); }
        catch (Exception error) { RecordAgentFailure(error); Environment.ExitCode = 1; }
        return true;
    }

    /// <summary>
    /// Runs this program again with administrator rights through the UAC prompt and waits for it.
    /// The --server= switch of this run goes along, so the elevated copy finds the same identity.
    /// Declining the prompt surfaces as Win32Exception.
    /// </summary>
    internal static void Elevated(string args)
    {
        var server = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal));
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, server is null ? args : args + " " + server) { Verb = "runas", UseShellExecute = true })!;
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("Windows servisi işlemi tamamlanamadı. Ayrıntılar: " + LogPath);
    }

    /// <summary>
    /// The service reconnects without asking anyone, so it only takes a complete identity whose
    /// owner agreed to persistent access.
    /// </summary>
    internal static void ValidateInstallIdentity(DeviceSettings identity)
    {
        if (!identity.PersistentAccess || string.IsNullOrEmpty(identity.Id) || string.IsNullOrEmpty(identity.Token) || !Uri.TryCreate(identity.Server, UriKind.Absolute, out _))
            throw new IOException("Windows servisi için önce sabit erişimi açın.");
    }

    /// <summary>
    /// A stopping service or agent can hold the old file for a moment after it exits, so a sharing
    /// violation is retried every 200 ms for 30 s before the last IOException is rethrown.
    /// </summary>
    internal static void CopyInstallationFile(string source, string target)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try { File.Copy(source, target, true); return; }
            catch (IOException) when (File.Exists(source) && clock.Elapsed < TimeSpan.FromSeconds(30)) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Compares the declared structures with the Windows sizes for the running pointer size, so a
    /// wrong declaration fails here instead of inside CreateProcessAsUser.
    /// </summary>
    internal static void ValidateNativeLayouts()
    {
        bool wide = IntPtr.Size == 8;
        if (Marshal.SizeOf<StartupInfo>() != (wide ? 104 : 68) || Marshal.SizeOf<ProcessInformation>() != (wide ? 24 : 16))
            throw new InvalidOperationException($"Native layout mismatch: STARTUPINFO {Marshal.SizeOf<StartupInfo>()}, PROCESS_INFORMATION {Marshal.SizeOf<ProcessInformation>()}.");
    }

    /// <summary>
    /// Moves the calling (main) thread onto the current input desktop before any window exists and
    /// returns its name. The handle stays open for the life of the process.
    /// </summary>
    internal static string AttachDesktop()
    {
        var desktop = Checked(OpenInputDesktop(0, false, GenericAll));
        Checked(SetThreadDesktop(desktop));
        return DesktopName(desktop) ?? throw new Win32Exception();
    }

    [ThreadStatic] private static IntPtr captureDesktop;
    /// <summary>
    /// Puts the capturing thread on the input desktop. Best effort: when it fails the frame comes
    /// from the current desktop, and the agent restarts anyway once the input desktop changes.
    /// </summary>
    internal static void AttachCaptureDesktop()
    {
        var desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == IntPtr.Zero) return;
        if (!SetThreadDesktop(desktop)) { CloseDesktop(desktop); return; }
        // The previous handle can only be closed after the thread has left it.
        if (captureDesktop != IntPtr.Zero) CloseDesktop(captureDesktop);
        captureDesktop = desktop;
    }

    /// <summary>Name of the desktop receiving input ("Default", "Winlogon"), or null if it cannot be opened.</summary>
    internal static string? InputDesktop()
    {
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero) return null;
        try { return DesktopName(desktop); } finally { CloseDesktop(desktop); }
    }

    private static string? DesktopName(IntPtr desktop)
    {
        var name = new StringBuilder(256);
        return GetUserObjectInformationW(desktop, 2, name, name.Capacity * 2, out _) ? name.ToString() : null; // 2 = UOI_NAME
    }

    /// <summary>
    /// Appends the failure to the log beside the device settings. It runs inside failure handlers,
    /// so a log that cannot be written is given up silently.
    /// </summary>
    internal static void RecordAgentFailure(Exception error)
    {
        try { Directory.CreateDirectory(DeviceSettings.DirectoryPath); File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {error}{Environment.NewLine}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Asks the service for Ctrl+Alt+Del. The pipe's default security lets only LocalSystem and
    /// administrators write, which the agent started by the service is.
    /// </summary>
    internal static async Task RequestSas()
    {
        using var pipe = new NamedPipeClientStream(".", SasPipe, PipeDirection.Out, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(5000); }
        catch (System.TimeoutException) { throw new IOException("Windows servisine ulaşılamadı."); }
        await pipe.WriteAsync(new byte[] { 1 }, 0, 1);
        await pipe.FlushAsync();
    }

    private static void Install(string[] args)
    {
        // The identity comes from the same server choice Main makes for a normal start.
        var server = args.FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal))?[9..] ?? ConnectionPreferences.Load() ?? "wss://evronix.com:4877/ws";
        var identity = DeviceSettings.LoadFor(server) ?? throw new IOException("Önce sabit erişimi açın.");
        ValidateInstallIdentity(identity);
        StopService();
        var source = Environment.ProcessPath!; var folder = Path.GetDirectoryName(InstallPath)!;
        Directory.CreateDirectory(folder);
        if (!string.Equals(Path.GetFullPath(source), InstallPath, StringComparison.OrdinalIgnoreCase))
        {
            // Libraries and the config file travel with the program; the executable goes last.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(source)!, "*.dll")) CopyInstallationFile(file, Path.Combine(folder, Path.GetFileName(file)));
            if (File.Exists(source + ".config")) CopyInstallationFile(source + ".config", InstallPath + ".config");
            CopyInstallationFile(source, InstallPath);
        }
        // The service runs as LocalSystem and cannot read the user's own protected files, so the
        // identity goes over machine-protected; the service imports and deletes it on start.
        File.WriteAllBytes(HandoffPath, WindowsSecrets.Protect(JsonSerializer.SerializeToUtf8Bytes(identity), true));
        // SendSAS does nothing unless policy allows services to generate Ctrl+Alt+Del (1 = services).
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var policy = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) policy.SetValue("SoftwareSASGeneration", 1);
        var command = $"\"{InstallPath}\" --service-host --server={identity.Server}";
        var manager = Checked(OpenSCManagerW(null, null, ScmAllAccess));
        try
        {
            var service = OpenServiceW(manager, Name, ServiceAllAccess);
            // Own process (0x10), automatic start (2), normal error control (1), LocalSystem.
            if (service == IntPtr.Zero) service = Checked(CreateServiceW(manager, Name, Brand.Name, ServiceAllAccess, 0x10, 2, 1, command, null, IntPtr.Zero, null, null, null));
            else if (!ChangeServiceConfigW(service, NoChange, 2, NoChange, command, null, IntPtr.Zero, null, null, null, Brand.Name)) { var error = new Win32Exception(); CloseServiceHandle(service); throw error; }
            CloseServiceHandle(service);
        }
        finally { CloseServiceHandle(manager); }
        using var controller = new ServiceController(Name);
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    private static void Remove()
    {
        StopService();
        var manager = Checked(OpenSCManagerW(null, null, ScmAllAccess));
        try
        {
            var service = OpenServiceW(manager, Name, 0x10000); // DELETE
            // 1060: the service does not exist, so there is nothing left to remove.
            if (service == IntPtr.Zero) { if (Marshal.GetLastWin32Error() != 1060) throw new Win32Exception(); }
            else try { Checked(DeleteService(service)); } finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
        if (File.Exists(HandoffPath)) File.Delete(HandoffPath);
    }

    private static void StopService()
    {
        using var controller = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Name);
        if (controller is null || controller.Status == ServiceControllerStatus.Stopped) return;
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    private sealed class AgentService : ServiceBase
    {
        private readonly CancellationTokenSource stopping = new();
        private Task? watcher;
        private Process? agent;
        public AgentService() => ServiceName = Name;

        protected override void OnStart(string[] args)
        {
            if (File.Exists(HandoffPath))
            {
                JsonSerializer.Deserialize<DeviceSettings>(WindowsSecrets.Unprotect(File.ReadAllBytes(HandoffPath)))!.Save();
                File.Delete(HandoffPath);
            }
            watcher = Task.Run(Watch);
            _ = Task.Run(ServeSas);
        }

        protected override void OnStop()
        {
            stopping.Cancel();
            watcher?.Wait(5000);
            try { if (agent is { HasExited: false }) agent.Kill(); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Once a second: a console session without a live agent, or a new console session after a
        /// user switch, gets a fresh agent. 0xFFFFFFFF means no session is attached to the console.
        /// </summary>
        private void Watch()
        {
            var server = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal));
            uint session = NoChange;
            while (!stopping.IsCancellationRequested)
            {
                var active = WTSGetActiveConsoleSessionId();
                if (active != NoChange && (agent is null || agent.HasExited || active != session))
                {
                    try
                    {
                        if (agent is { HasExited: false }) agent.Kill();
                        agent?.Dispose(); agent = null;
                        agent = StartAgent(active, server); session = active;
                    }
                    catch (Exception error) { RecordAgentFailure(error); }
                }
                stopping.Token.WaitHandle.WaitOne(1000);
            }
        }

        private async Task ServeSas()
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(SasPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(stopping.Token);
                    if (pipe.ReadByte() == 1) SendSAS(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { RecordAgentFailure(error); }
            }
        }
    }

    /// <summary>
    /// Starts the agent in the given session with a copy of the service's LocalSystem token. It
    /// opens on winsta0\default; AttachDesktop then moves it to whichever desktop has input.
    /// </summary>
    private static Process StartAgent(uint session, string? server)
    {
        Checked(OpenProcessToken(Process.GetCurrentProcess().Handle, 0xF01FF, out var own)); // TOKEN_ALL_ACCESS
        try
        {
            Checked(DuplicateTokenEx(own, 0x02000000, IntPtr.Zero, 2, 1, out var token)); // MAXIMUM_ALLOWED, impersonation, primary
            try
            {
                Checked(SetTokenInformation(token, 12, ref session, sizeof(uint))); // TokenSessionId
                var executable = Environment.ProcessPath!;
                var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                Checked(CreateProcessAsUserW(token, null, new StringBuilder($"\"{executable}\" --service-agent {server}"), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(executable), ref startup, out var info));
                CloseHandle(info.hThread); CloseHandle(info.hProcess);
                return Process.GetProcessById(info.dwProcessId);
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(own); }
    }
}
