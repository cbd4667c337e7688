namespace DiskMap.Windows;

/// <summary>强删记录：Registry 查不到、卸不掉的软件被强删时留下的记录。</summary>
public sealed record ForceRemoveRecord(DateTime At, string App, string OriginalPath, string QuarantinePath, string RegistryKey, bool RegistryDeleted);
