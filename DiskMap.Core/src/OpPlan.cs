namespace DiskMap.Core;

/// <summary>整理方案中的一步：挪走一个文件夹</summary>
public sealed record OpPlan(OpKind Kind, string Source, string Target,
                            long Size, string Reason, bool Reversible = true);
