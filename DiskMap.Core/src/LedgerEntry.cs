/*
 * Immutable ledger record of one path change; Dir gives its parent directory, keeping paths of
 * three characters or fewer whole.
 */
namespace DiskMap.Core;

public sealed record LedgerEntry(DateTime At, string Path, long Delta, int Files, string Kind, string Source, string Status)
{
    public string Dir { get { return Path.Length > 3 ? System.IO.Path.GetDirectoryName(Path) ?? Path : Path; } }
    public string Top => Path.Split('\\', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
}
