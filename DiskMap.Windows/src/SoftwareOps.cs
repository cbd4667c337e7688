using System.Diagnostics;
using System.Text.Json;
using DiskMap.Core;

namespace DiskMap.Windows;

/// <summary>
/// 软件管理的动作：winget 重装、强制卸载（目录进隔离区 + 卸载键先备份再删）及其撤销。
/// 每一步失败只记进返回的日志，不抛。记录在 %LOCALAPPDATA%\DiskMap\force-remove-log.json。
/// </summary>
public static class SoftwareOps
{
    static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap");
    static string LogPath => Path.Combine(DataDir, "force-remove-log.json");
    /// <summary>
    /// UndoForceRemove rebuilds this path from the record's At, so the file name must depend only
    /// on the timestamp, to the second.
    /// </summary>
    static string RegBackup(DateTime at) => Path.Combine(DataDir, "reg-backup", at.ToString("yyyyMMdd-HHmmss") + ".reg");

    public static string BuildReinstallCommand(WingetApp w, string target) =>
        $"winget install --id {w.Id} -e --location \"{target}\" --accept-package-agreements --accept-source-agreements";

    static string? InstallDir(InstalledApp app)
    {
        // Quotes and trailing separators are stripped so that later prefix checks add exactly one
        // separator and Path.GetFileName returns the last folder. For example, "C:\Apps\Foo\" with
        // quotes becomes C:\Apps\Foo.
        var dir = app.InstallLocation?.Trim().Trim('"').TrimEnd('\\', '/');
        return string.IsNullOrWhiteSpace(dir) ? null : dir;
    }

    /// <summary>卸载键的完整路径（reg.exe 的写法）；没有键名 → null。</summary>
    static string? UninstallKey(InstalledApp app)
    {
        if (string.IsNullOrEmpty(app.KeyName)) return null;
        // HKLM32 maps to the WOW6432Node branch. Every hive other than HKCU is written as HKLM.
        var sub = app.Hive == "HKLM32" ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                                       : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        return $@"{(app.Hive == "HKCU" ? "HKCU" : "HKLM")}\{sub}\{app.KeyName}";
    }

    /// <summary>强制卸载会做的事，按执行顺序，一行一步。</summary>
    public static List<string> ForceRemoveSteps(InstalledApp app, List<string> serviceImagePaths)
    {
        var dir = InstallDir(app);
        if (dir is null)
            return new() { $"{app.Name} 没有登记安装位置：找不到它的目录，无法强制卸载。请用它自带的卸载程序，或在地图上定位后手动处理。" };
        var steps = new List<string>();
        // The trailing separator keeps a sibling such as C:\Apps\Foo2 from matching C:\Apps\Foo.
        foreach (var svc in serviceImagePaths.Where(p => p.Contains(dir + "\\", StringComparison.OrdinalIgnoreCase)))
            steps.Add($"结束服务进程：{svc}");
        steps.Add($"结束从 {dir} 运行的进程");
        steps.Add($"把 {dir} 移入隔离区 {Ops.QuarantineRoot}（可撤销）");
        var key = UninstallKey(app);
        steps.Add(key is null ? "没有卸载键可删" : $"备份并删除卸载键 {key}");
        steps.Add("共享运行库（VC++ / .NET 等）不动");
        return steps;
    }

    public static List<string> ForceRemove(InstalledApp app, bool dryRun)
    {
        if (dryRun) return ForceRemoveSteps(app, Inventory.ServiceImagePaths());
        var log = new List<string>();
        var dir = InstallDir(app);
        if (dir is null) { log.Add($"{app.Name} 没有登记安装位置，无法强制卸载"); return log; }

        var killed = 0;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var exe = p.MainModule?.FileName;
                // The separator is appended for the same reason as above. Processes whose module
                // cannot be read throw and are skipped by the catch.
                if (exe != null && exe.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill(entireProcessTree: true);
                    killed++;
                    log.Add($"已结束进程 {p.ProcessName} ({p.Id})");
                }
            }
            catch { /* 别的用户/系统进程读不到模块，跳过 */ }
            finally { p.Dispose(); }
        }
        if (killed > 0) Thread.Sleep(500); // 让句柄释放

        var at = DateTime.Now;
        var quarantined = Path.Combine(Ops.QuarantineRoot, "force-removed", at.ToString("yyyyMMdd-HHmmss"), Path.GetFileName(dir));
        // The directory moves first, and a failure returns before the key is touched. The
        // uninstall entry is therefore only removed once the files are already in quarantine.
        if (!Ops.Move(dir, quarantined, out var err)) { log.Add($"目录移入隔离区失败：{err}（卸载键未动）"); return log; }
        log.Add($"已把 {dir} 移入隔离区（可撤销）：{quarantined}");

        var key = UninstallKey(app);
        var keyDeleted = false;
        if (key is null) log.Add("没有卸载键可删");
        else
        {
            // The export must succeed before the delete runs. This keeps a backup file in place
            // whenever keyDeleted is true, and Undo depends on it.
            Directory.CreateDirectory(Path.GetDirectoryName(RegBackup(at))!);
            var (code, outp) = Run("reg", $"export \"{key}\" \"{RegBackup(at)}\" /y");
            if (code != 0) log.Add($"卸载键备份失败，未删除：{outp}");
            else
            {
                (code, outp) = Run("reg", $"delete \"{key}\" /f");
                keyDeleted = code == 0;
                log.Add(keyDeleted ? $"已删除卸载键（备份：{RegBackup(at)}）" : $"卸载键删除失败（可用“补删残留键”提权重试）：{outp}");
            }
        }

        try
        {
            var records = LoadLog();
            // The key is recorded even when its delete failed, so the elevated retry has it. It is
            // an empty string when there was no key.
            records.Add(new ForceRemoveRecord(at, app.Name ?? "", dir, quarantined, key ?? "", keyDeleted));
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(LogPath, JsonSerializer.Serialize(records));
        }
        catch (Exception ex) { log.Add("强删记录没写进去（撤销需手动）：" + ex.Message); }
        return log;
    }

    static List<ForceRemoveRecord> LoadLog()
    {
        // A missing, unreadable or unparsable log gives an empty list.
        try { return File.Exists(LogPath) ? JsonSerializer.Deserialize<List<ForceRemoveRecord>>(File.ReadAllText(LogPath)) ?? new() : new(); }
        catch { return new(); }
    }

    public static ForceRemoveRecord? LastForceRemove() => LoadLog().LastOrDefault();

    /// <summary>目录从隔离区归位；卸载键被删过就从备份导回。</summary>
    public static (bool Ok, string Message) UndoForceRemove(ForceRemoveRecord r)
    {
        // The registry is only restored after the directory is back. If the move fails, nothing
        // else is attempted.
        if (!Ops.Move(r.QuarantinePath, r.OriginalPath, out var err))
            return (false, $"目录没能归位：{err}");
        if (!r.RegistryDeleted) return (true, $"已把 {r.App} 的目录放回 {r.OriginalPath}");
        var (code, outp) = Run("reg", $"import \"{RegBackup(r.At)}\"");
        return code == 0
            ? (true, $"已把 {r.App} 的目录放回 {r.OriginalPath}，卸载键已还原")
            : (false, $"目录已放回 {r.OriginalPath}，但卸载键没能还原：{outp}（备份：{RegBackup(r.At)}）");
    }

    /// <summary>以管理员身份 reg delete（会弹 UAC）。</summary>
    public static (bool Ok, string Message) DeleteRegistryKeyElevated(string key)
    {
        if (string.IsNullOrEmpty(key)) return (false, "没有记录卸载键");
        try
        {
            using var p = Process.Start(new ProcessStartInfo("reg", $"delete \"{key}\" /f")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
            // Shell execution with runas cannot redirect output, so the result is judged only by
            // the exit code within 60 seconds.
            p.WaitForExit(60000);
            return p.HasExited && p.ExitCode == 0 ? (true, "已删除残留卸载键") : (false, "删除失败或超时");
        }
        catch (Exception ex) { return (false, "没能以管理员身份运行 reg：" + ex.Message); }
    }

    /// <summary>AppData 的 Roaming / Local / LocalLow 下直接以该软件命名（规范化后相同）的目录。</summary>
    public static List<string> FindDataDirs(string appName)
    {
        var list = new List<string>();
        var key = AttributionIndex.Normalize(appName);
        if (key.Length == 0) return list;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), local,
                                     Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow") })
        {
            try
            {
                foreach (var d in Directory.EnumerateDirectories(root))
                    if (AttributionIndex.Normalize(Path.GetFileName(d)) == key) list.Add(d);
            }
            catch { }
        }
        return list;
    }

    /// <summary>重装：（半自动先把数据目录挪去备份）→ 跑卸载串 → winget 装到 target →（半自动把数据放回）。</summary>
    public static List<string> RunReinstall(InstalledApp app, WingetApp w, string target, bool semiAuto)
    {
        var log = new List<string>();
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backups = new List<(string Dir, string Backup)>();
        if (semiAuto)
        {
            foreach (var d in FindDataDirs(app.Name ?? ""))
            {
                // The parent folder name is prefixed so that Roaming\Foo and Local\Foo back up to
                // Roaming_Foo and Local_Foo and do not collide.
                var bak = Path.Combine(DataDir, "reinstall-backup", stamp, Path.GetFileName(Path.GetDirectoryName(d)) + "_" + Path.GetFileName(d));
                if (Ops.Move(d, bak, out var err)) { backups.Add((d, bak)); log.Add($"已备份数据：{d} → {bak}"); }
                else log.Add($"数据备份失败：{d}：{err}");
            }
        }

        if (string.IsNullOrWhiteSpace(app.UninstallString)) log.Add("没有卸载串，跳过卸载");
        else
        {
            // With /s, cmd strips only the outer quote pair, so the uninstall string runs with its
            // own quoting intact.
            var (code, outp) = Run("cmd.exe", $"/s /c \"{app.UninstallString}\"", 180000);
            log.Add(code == 0 ? "卸载完成" : $"卸载未正常结束（{code}）：{outp}");
        }

        // The leading "winget " (7 characters) is cut from the shared command text, so the run
        // arguments match the command shown to the user.
        var (installCode, installOutput) = Run("winget", BuildReinstallCommand(w, target)["winget ".Length..] + " --disable-interactivity", 300000);
        log.Add(installCode == 0 ? $"已用 winget 装到 {target}" : $"winget 安装失败（{installCode}）：{installOutput}");

        foreach (var (dir, bak) in backups)
        {
            // A fresh install may already have made an empty data folder; it is kept aside, not deleted.
            if (Directory.Exists(dir) && !Ops.Move(dir, dir + ".fresh-" + stamp, out var aside))
            { log.Add($"数据没能放回（{aside}），备份在：{bak}"); continue; }
            log.Add(Ops.Move(bak, dir, out var err) ? $"已还原数据：{dir}" : $"数据还原失败：{err}，备份在：{bak}");
        }
        return log;
    }

    static (int Code, string Output) Run(string file, string args, int timeoutMs = 60000)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Both streams are drained asynchronously before waiting, so neither pipe can fill and
            // block the child. A timeout returns -1.
            var outp = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) return (-1, "超时");
            return (p.ExitCode, (outp.Result + err.Result).Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
