namespace DiskMap.Windows;

/// <summary>winget 列出的软件条目：名称、Id、版本。</summary>
public sealed record WingetApp(string Name, string Id, string Version);
