namespace DiskMap.Core;

/// <summary>杂物聚拢的一个落点：路径 + 落这盒里的专属占用。</summary>
public sealed record ScatterLocation(string Path, long Size);
