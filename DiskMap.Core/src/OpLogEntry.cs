namespace DiskMap.Core;

/// <summary>执行期的逐条清单（NDJSON 追加）。</summary>
public sealed record OpLogEntry(OpKind Kind, string Source, string Target, long Size, DateTime At, string? Batch = null);
