/*
 * Collects installed-software facts from the registry and from the system's scheduled task folder.
 * InstalledApps lists uninstall entries from the 64-bit and 32-bit machine keys and the current
 * user's key, tagging each entry with its source. ServiceImagePaths and ScheduledTaskCommands
 * gather raw executable strings from service entries and scheduled task definitions.
 * ProgramFilesRoots lists the folder names directly under both Program Files roots. Each method
 * swallows failures and returns whatever it collected up to that point.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DiskMap.Windows;

/// <summary>
/// Hive is HKLM, HKLM32 or HKCU as assigned by InstalledApps, and KeyName is the uninstall subkey's
/// name.
/// </summary>
public sealed record InstalledApp(
    string? Name, string? Publisher, string? InstallLocation,
    string? UninstallString, string? InstallDate, string Hive, string? KeyName = null);

/// <summary>
/// 事实清点：只记录一手事实。
/// 卸载项来自注册表枚举，无需自造。一键清理仍只依赖官方卸载器 + 文件夹移除 + 可撤回。
/// </summary>
public static class Inventory
{
    private const string UninstallSub = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Uninstall entries of 32-bit programs on 64-bit Windows are stored under WOW6432Node.
    /// </summary>
    private const string WowUninstallSub = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public static List<InstalledApp> InstalledApps()
    {
        var list = new List<InstalledApp>();
        // A failure while reading one key stops only that key, and entries added before the
        // failure stay in the list.
        void Read(RegistryHive hive, string sub, string label)
        {
            try
            {
                // Opening the 64-bit view stops a 32-bit process from being redirected so that
                // both machine paths resolve to the same 32-bit key.
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var k = baseKey.OpenSubKey(sub);
                if (k == null) return;
                foreach (var name in k.GetSubKeyNames())
                {
                    using var app = k.OpenSubKey(name);
                    if (app == null) continue;
                    var displayName = app.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(displayName)) continue;
                    var systemComponent = app.GetValue("SystemComponent");
                    if (systemComponent is int v && v == 1) continue; // 系统组件不算普通软件
                    list.Add(new InstalledApp(displayName, app.GetValue("Publisher") as string,
                        app.GetValue("InstallLocation") as string,
                        app.GetValue("UninstallString") as string,
                        app.GetValue("InstallDate") as string, label, name));
                }
            }
            catch { }
        }
        Read(RegistryHive.LocalMachine, UninstallSub, "HKLM");
        Read(RegistryHive.LocalMachine, WowUninstallSub, "HKLM32");
        Read(RegistryHive.CurrentUser, UninstallSub, "HKCU");
        // Entries are not merged, so a product registered under several keys appears once per key.
        return list;
    }

    // HKLM 系统服务的可执行文件路径
    public static List<string> ServiceImagePaths()
    {
        var list = new List<string>();
        try
        {
            using var sys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (sys == null) return list;
            foreach (var name in sys.GetSubKeyNames())
            {
                using var svc = sys.OpenSubKey(name);
                // ImagePath strings are added unparsed, and services with no ImagePath or whose
                // key cannot be opened are skipped.
                var p = svc?.GetValue("ImagePath") as string;
                if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
            }
        }
        catch { }
        return list;
    }

    // 计划任务的 Command 字段
    public static List<string> ScheduledTaskCommands()
    {
        var list = new List<string>();
        try
        {
            // Task definitions are XML files under the Tasks folder of the system directory,
            // searched recursively.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            if (!Directory.Exists(root)) return list;
            // Files are enumerated lazily, so an access error partway through ends the scan and
            // returns the commands found so far.
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // A file that cannot be read or parsed as XML is skipped, and elements are
                    // matched by local name so the task schema namespace does not matter.
                    var doc = XDocument.Load(f);
                    foreach (var el in doc.Descendants())
                        if (el.Name.LocalName == "Command" && !string.IsNullOrWhiteSpace(el.Value))
                            list.Add(el.Value);
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    // 两个标准安装根下已存在的顶层文件夹名（用现有文件夹判定，杜绝缓存陈旧导致路径解析失真）
    public static List<string> ProgramFilesRoots()
    {
        var list = new List<string>();
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            // Only folder names are kept, not full paths, and a name present under both roots is
            // listed twice.
            try { foreach (var d in Directory.EnumerateDirectories(root)) list.Add(Path.GetFileName(d)); }
            catch { }
        }
        return list;
    }
}
