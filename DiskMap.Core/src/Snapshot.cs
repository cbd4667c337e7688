namespace DiskMap.Core;

// ─── Results ──────────────────────────────────────────────────────────────
/// <summary>一处上涨：某节点比上期多了多少。</summary>
public sealed record Change(string Path, string Name, ChangeKind Kind, long Delta, long Size);

/// <summary>单个节点在某期的尺寸（展示用）。</summary>
public sealed record NodeStat(long Size, long Files);

/// <summary>某次扫描的快照：每个节点在 taken 时刻的累计大小。</summary>
public sealed record Snapshot(DateTime Taken, Dictionary<string, NodeStat> Entries);
