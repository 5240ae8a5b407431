/*
 * The host's side of the remote task manager: its processes in pages of 60, sorted by name, with
 * CPU and I/O rates measured since this catalog last read the same process, and ending one of them
 * on request. A process is named by PID and start time together, because Windows reuses PIDs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JaldaRio;

internal sealed class RemoteProcessCatalog
{
    private const int PageSize = 60;
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    /// <summary>
    /// CPU time, bytes moved and the tick they were read at, per PID and start time.
    /// </summary>
    private Dictionary<(int Pid, long Started), (TimeSpan Cpu, ulong Io, long At)> samples = [];

    /// <summary>
    /// A page past the end reads the last page, and the reply names the page it holds. Processes
    /// whose start time this account may not read are left out, since they could not be stopped
    /// either.
    /// </summary>
    internal RemoteProcessPage Read(int page)
    {
        var processes = Process.GetProcesses();
        try
        {
            var readable = new List<(Process Process, long Started, string Name)>();
            foreach (var process in processes)
            {
                try { readable.Add((process, process.StartTime.ToUniversalTime().Ticks, process.ProcessName)); }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
            var listed = readable.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Process.Id).ToList();
            page = Math.Max(0, Math.Min(page, (listed.Count - 1) / PageSize));
            var now = Environment.TickCount64;
            var current = new Dictionary<(int, long), (TimeSpan, ulong, long)>();
            var items = new List<RemoteProcessItem>();
            foreach (var (process, started, name) in listed.Skip(page * PageSize).Take(PageSize))
            {
                try
                {
                    var cpu = process.TotalProcessorTime; var io = IoBytes(process.Id); var key = (process.Id, started);
                    // The first sight of a process has nothing to compare with, so it shows 0.
                    double cpuRate = 0, ioRate = 0;
                    if (samples.TryGetValue(key, out var last) && now > last.At)
                    {
                        cpuRate = Math.Round((cpu - last.Cpu).TotalMilliseconds * 100 / (now - last.At) / Environment.ProcessorCount, 1);
                        ioRate = io >= last.Io ? (io - last.Io) * 1000d / (now - last.At) : 0;
                    }
                    current[key] = (cpu, io, now);
                    items.Add(new(process.Id, started, name, cpuRate, process.WorkingSet64, (long)ioRate));
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
            samples = current;
            return new(listed.Count, page, items.ToArray());
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Read plus written bytes; 0 when the process may not be queried.
    /// </summary>
    private static ulong IoBytes(int pid)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION, the least access GetProcessIoCounters accepts.
        var handle = OpenProcess(0x1000, false, pid);
        if (handle == 0) return 0;
        try { return GetProcessIoCounters(handle, out var counters) ? counters.ReadBytes + counters.WriteBytes : 0; }
        finally { CloseHandle(handle); }
    }

    /// <summary>
    /// Refuses the agent's own process, which would end the support session, and a PID whose
    /// start time differs from the listed one, which is another process that reused the PID.
    /// </summary>
    internal static void Stop(ProcessStopRequest request)
    {
        if (request.Pid == Environment.ProcessId) throw new IOException("Destek uygulamasının kendi işlemi sonlandırılamaz.");
        using var process = Process.GetProcessById(request.Pid);
        if (process.StartTime.ToUniversalTime().Ticks != request.Started) throw new IOException("İşlem listesi eskimiş; listeyi yenileyip tekrar deneyin.");
        process.Kill();
    }
}
