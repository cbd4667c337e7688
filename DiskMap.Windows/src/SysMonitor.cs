/*
 * Collects read-only system facts for display: CPU and GPU names, physical memory, CPU load, the
 * processes using the most memory, and startup entries. A separate parser pulls a list of file
 * operations out of an agent's text reply. Each query swallows its own failures and returns a
 * placeholder or a partial list instead of throwing. GPU name lookups are cached in memory and on
 * disk. CPU load needs two calls, since it keeps the previous sample in static fields.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace DiskMap.Windows;

/// <summary>
/// 进程级硬件信息：任务管理器风格的 总内存 / 可用 / CPU 使用率 / Top 内存进程。
/// 均可失败（返回 —/(未知)），不抛。
/// </summary>
public record ProcInfo(string Name, int Pid, long WorkingSetMb);

/// <summary>启动项：注册表自启 / 启动文件夹，只读盘点。</summary>
public record StartupItem(string Name, string Command, string Source);

public static class SysMonitor
{
    /// <summary>
    /// Field order and types must match the native layout: two uints and seven ulongs, 64 bytes in
    /// all with sequential layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// Each out value is a cumulative time count; only differences between two calls are
    /// meaningful.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// The memory text reads like "3.2 GB 可用 / 15.9 GB". CPU load is -1 on the first call in a
    /// process, because CpuLoad has no earlier sample yet.
    /// </summary>
    public static HardwareInfo Hardware()
    {
        // CPU 名
        var cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "(未知 CPU)";
        // GPU 名
        var gpu = GpuName();
        // 整机内存
        string mem;
        if (GlobalMemoryStatusEx(out var total, out var avail) && total > 0)
            mem = $"{FmtMb(avail)} 可用 / {FmtMb(total)}";
        else
            mem = "(未知内存)";
        // CPU 使用率：两次采样之间的差值
        int load = CpuLoad();
        return new(cpu.Trim(), load, mem, gpu);
    }

    /// <summary>
    /// Returns null when the key is missing, the value is missing or not a string, or opening
    /// throws.
    /// </summary>
    private static string? Reg(string key, string value)
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(key); return k?.GetValue(value) as string; }
        catch { return null; }
    }

    /// <summary>GPU 名的磁盘缓存（一台机器的显卡不变 → 只算一次，后续启动瞬取）。
    /// %LOCALAPPDATA%\DiskMap\hw-gpu.txt</summary>
    private static string GpuCachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "hw-gpu.txt");

    /// <summary>
    /// In-memory copy of the GPU name, so the file, registry and PowerShell are consulted at most
    /// once per process after a success.
    /// </summary>
    private static string? _gpuCache;

    /// <summary>显卡型号 —— 三级回退。
    /// ① 缓存文件（瞬发）② 注册表显示适配器类（瞬发，不启进程）③ PowerShell CIM（兜底，仅首启一次）。</summary>
    private static string GpuName()
    {
        if (_gpuCache != null) return _gpuCache;
        try
        {
            // An empty or whitespace-only cache file is ignored and the lookup falls through to
            // the registry.
            if (File.Exists(GpuCachePath))
            {
                var t = File.ReadAllText(GpuCachePath).Trim();
                if (t.Length > 0) { _gpuCache = t; return t; }
            }
        }
        catch { }

        // 2. 显示适配器注册表（Win 自身记录，不启进程）
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (k != null)
            {
                // Only adapter subkeys 0000 to 0007 are probed, and the first one with a non-empty
                // DriverDesc wins.
                for (int i = 0; i < 8; i++)
                {
                    using var sub = k.OpenSubKey($"{i:0000}");
                    var d = sub?.GetValue("DriverDesc") as string;
                    if (!string.IsNullOrEmpty(d)) { SaveGpu(d); return d; }
                }
            }
        }
        catch { }

        // 3. PowerShell CIM 兜底（取最准，含核显+独显多个）
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -Command \"(Get-CimInstance Win32_VideoController).Name\"",
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            using var pr = Process.Start(psi)!;
            var outp = pr.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end before waiting, so the child never blocks on a full pipe.
            // The 8-second wait only bounds how long to wait for exit after output has closed.
            pr.WaitForExit(8000);
            // Splitting on '\n' and trimming also drops the '\r' of CRLF output, so "A\r\nB\r\n"
            // gives ["A", "B"].
            var names = outp.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // 优先独显/核显（名里有 NVIDIA/Radeon/GeForce/Arc/Graphics 且非 Virtual）
            var pick = names.FirstOrDefault(n =>
                (n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                 || n.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                 || n.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
                 || n.Contains("Arc", StringComparison.OrdinalIgnoreCase)
                 || n.Contains("Graphics", StringComparison.OrdinalIgnoreCase))  // Intel/AMD 核显
                && !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase));
            // pick is only used to check that some name was found. What is returned and cached is
            // every name joined, so ["A", "B"] becomes "A + B".
            pick ??= names.FirstOrDefault(n => !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase)) ?? names.FirstOrDefault();
            if (!string.IsNullOrEmpty(pick))
            {
                var all = string.Join(" + ", names);
                SaveGpu(all);
                return all;
            }
        }
        catch { }
        // A failed lookup is not cached, so the next call tries all three tiers again, including
        // starting PowerShell.
        return "(未知显卡)";
    }

    private static void SaveGpu(string value)
    {
        // The memory cache is set before the file write, so it still holds if the directory or
        // file cannot be written.
        _gpuCache = value;
        try { Directory.CreateDirectory(Path.GetDirectoryName(GpuCachePath)!); File.WriteAllText(GpuCachePath, value); }
        catch { }
    }

    /// <summary>
    /// Below 1 GiB the value is shown as whole MB, truncated; otherwise as GB with one decimal. So
    /// 536870912 bytes gives "512 MB" and 17179869184 gives "16.0 GB".
    /// </summary>
    private static string FmtMb(ulong bytes) =>
        bytes < 1024UL * 1024 * 1024 ? $"{bytes / 1024 / 1024} MB" : $"{bytes / 1024.0 / 1024 / 1024:F1} GB";

    private static bool GlobalMemoryStatusEx(out ulong total, out ulong avail)
    {
        // dwLength has to be set to the struct size before the call, or the native function
        // rejects the buffer.
        var s = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        bool ok = GlobalMemoryStatusEx(ref s);
        total = s.ullTotalPhys; avail = s.ullAvailPhys; return ok;
    }

    /// <summary>
    /// _lastAt only marks whether a baseline sample exists; its time value is never read otherwise.
    /// </summary>
    private static DateTime _lastAt = DateTime.MinValue;
    private static long _lastIdle, _lastKernel, _lastUser;

    /// <summary>CPU 使用率（两次采样 GetSystemTimes 差值）。首次 -1（待下一拍）。内部自管间隔。</summary>
    public static int CpuLoad()
    {
        GetSystemTimes(out var idle, out var kernel, out var user);
        // Also returns -1 when no busy time has passed since the last sample, for example two
        // calls in quick succession. The baseline is just refreshed.
        if (_lastAt == DateTime.MinValue || kernel + user == _lastKernel + _lastUser)
        {
            _lastIdle = idle; _lastKernel = kernel; _lastUser = user; _lastAt = DateTime.Now;
            return -1;
        }
        // Kernel time from GetSystemTimes includes idle time, so idle is subtracted from the
        // kernel+user total. Example: total grew 400, idle grew 100, giving (400-100)*100/400 =
        // 75.
        var sysTotal = (kernel + user) - (_lastKernel + _lastUser);
        var idleDelta = idle - _lastIdle;
        // usage% = (sysTotal - idleDelta) / sysTotal
        int pct = sysTotal > 0 ? (int)Math.Round((sysTotal - idleDelta) * 100.0 / sysTotal) : 0;
        _lastIdle = idle; _lastKernel = kernel; _lastUser = user; _lastAt = DateTime.Now;
        // Clamped so rounding or odd counter values never leave 0 to 100.
        return Math.Clamp(pct, 0, 100);
    }

    /// <summary>Top N 内存进程（tasklist /fo csv /nh）→ Name, Pid, WorkingSet MB。失败空。</summary>
    public static List<ProcInfo> TopProcesses(int n = 10)
    {
        // If anything throws partway, the entries parsed so far are still sorted and returned, so
        // the result may be partial or empty.
        var list = new List<ProcInfo>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Environment.SystemDirectory + @"\tasklist.exe",
                Arguments = "/fo csv /nh",
                RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = System.Text.Encoding.UTF8,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi)!;
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            foreach (var ln in outp.Split('\n'))
            {
                // A row like "app.exe","1234","Console","1","12,345 K" loses its outer quotes
                // here. Splitting on "," then yields five parts.
                var line = ln.Trim().Trim('"');
                if (line.Length == 0) continue;
                // 列: Name","PID","Session Name","Session#","Memory Usage"  →  split 在 `","`
                var parts = line.Split("\",\"");
                if (parts.Length < 5) continue;
                // Strips both ASCII and full-width thousands separators and the " K" suffix.
                // "12,345 K" becomes 12345 KB, which integer division turns into 12 MB.
                var memStr = parts[4].Trim('"').Replace(",", "").Replace(" K", "").Replace("，", "");
                if (!long.TryParse(memStr, out var kb)) continue;
                if (!int.TryParse(parts[1], out var pid)) continue;
                list.Add(new ProcInfo(parts[0].Trim('"'), pid, kb / 1024));
            }
        }
        catch { }
        // Sorting happens after parsing, so n limits only the result, not how many rows are read.
        return list.OrderByDescending(x => x.WorkingSetMb).Take(n).ToList();
    }

    /// <summary>启动项盘点（只读）：HKCU/HKLM Run + 启动文件夹。</summary>
    public static List<StartupItem> StartupItems()
    {
        // Items are appended in a fixed order: HKLM Run, then HKCU Run, then files in the user's
        // Startup folder. Each source fails on its own without affecting the others.
        var items = new List<StartupItem>();
        // ReadCu reads HKCU, and ReadLm reads HKLM. Values that are not strings, or are empty, are
        // skipped.
        void ReadCu(string sub, string source)
        {
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(sub);
                if (rk == null) return;
                foreach (var name in rk.GetValueNames())
                {
                    var cmd = rk.GetValue(name) as string;
                    if (!string.IsNullOrEmpty(cmd)) items.Add(new StartupItem(name, cmd, source));
                }
            }
            catch { }
        }
        void ReadLm(string sub, string source)
        {
            try
            {
                using var rk = Registry.LocalMachine.OpenSubKey(sub);
                if (rk == null) return;
                foreach (var name in rk.GetValueNames())
                {
                    var cmd = rk.GetValue(name) as string;
                    if (!string.IsNullOrEmpty(cmd)) items.Add(new StartupItem(name, cmd, source));
                }
            }
            catch { }
        }
        ReadLm(@"Software\Microsoft\Windows\CurrentVersion\Run", "HKLM Run");
        ReadCu(@"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU Run");
        // 启动文件夹
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        // Folder entries use the file name as Name and the full path as Command. Subfolders are
        // not listed.
        try { foreach (var f in Directory.EnumerateFiles(folder)) items.Add(new StartupItem(Path.GetFileName(f), f, "启动文件夹")); }
        catch { }
        return items;
    }
}

/// <summary>
/// Paths is never null: Parse gives an empty list when "paths" is absent.
/// </summary>
public record AgentAction(string Op, string? Parent, string? TargetName, List<string> Paths);

public static class AgentPlan
{
    /// <summary>从 agent 回复里抽「ACTIONS: { …json… }」JSON。花括号深度计数找完整 JSON 体（不能用正则 \{…\} —— 会截错嵌套对象）。</summary>
    public static List<AgentAction> Parse(string reply)
    {
        var list = new List<AgentAction>();
        // Only the last "ACTIONS:" marker counts, matched case-insensitively. With no marker the
        // result is empty.
        var idx = reply.LastIndexOf("ACTIONS:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return list;
        var rest = reply[(idx + "ACTIONS:".Length)..].Trim();
        // depth counts open braces. start marks the first top-level '{' so the complete outermost
        // object can be sliced once depth returns to zero.
        int depth = 0, start = -1;
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '{') { if (depth == 0) start = i; depth++; }
            else if (rest[i] == '}')
            {
                depth--;
                if (depth == 0 && start >= 0)
                {
                    try
                    {
                        // The slice runs from the opening brace through the matching closing brace
                        // inclusive. Example: {"ops":[{"op":"move","paths":["a"]}]} gives one
                        // action with Op "move", Parent and TargetName null, and Paths ["a"].
                        using var doc = JsonDocument.Parse(rest[start..(i + 1)]);
                        if (doc.RootElement.TryGetProperty("ops", out var ops))
                            foreach (var op in ops.EnumerateArray())
                            {
                                var kind = op.TryGetProperty("op", out var k) ? k.GetString() : null;
                                // Entries without a non-empty "op" are skipped. Empty path strings
                                // are dropped too.
                                if (string.IsNullOrEmpty(kind)) continue;
                                var parent = op.TryGetProperty("parent", out var pt) ? pt.GetString() : null;
                                var target = op.TryGetProperty("targetName", out var tn) ? tn.GetString() : null;
                                var paths = new List<string>();
                                if (op.TryGetProperty("paths", out var ps))
                                    foreach (var p in ps.EnumerateArray()) { var s = p.GetString(); if (!string.IsNullOrEmpty(s)) paths.Add(s); }
                                list.Add(new AgentAction(kind, parent, target, paths));
                            }
                    }
                    catch { }
                    // The method returns after the first balanced block whether or not it parsed.
                    // If parsing throws partway through "ops", the actions added before the error
                    // are kept.
                    return list; // 只解析最后一个 ACTIONS: 之后的第一个 JSON 块
                }
            }
        }
        return list;
    }
}
