/*
 * Builds a size tree of every ready drive. Scan makes one node per drive and counts the files at
 * the drive root. It then walks each top-level subdirectory in parallel through Walk, which
 * recurses sequentially and sums sizes and file counts. A single Ctx is shared by all workers: it
 * accumulates totals with Interlocked, throttles progress and preview callbacks, and surfaces
 * cancellation. Workers lock each drive node while attaching results, and the preview snapshot
 * copies children under the same lock. After all walks finish, Prune sorts children and folds them
 * to TopN, and Semantics.Paint runs on the final tree.
 */
using System.Collections.Concurrent;

namespace DiskMap.Core;

/// <summary>实时扫描进度：已枚举文件数 / 累计字节 / 当前正在看的目录。</summary>
public readonly record struct ScanProgress(long Files, long Bytes, string Current);

/// <summary>扫描参数。MaxDepth = 子树物化深度（只影响显示，统计走全树）；TopN = 每目录保留前 N 个孩子。</summary>
public sealed class ScanOptions {
    public int MaxDepth { get; init; } = 7;
    public int TopN { get; init; } = 12;
    public int DegreeOfParallelism { get; init; } = 8;
}

/// <summary>
/// 扫描引擎：遍历每个卷的目录树，统计体积与文件数，再补上"语义种类"。
///
/// 关键性能点：
/// ① 物化上限 MaxDepth=7 —— 超过 7 层只统计大小、不建节点，把几百万节点压回可控范围；
/// ② TopN=12 —— 非前 12 的孩子折叠成一个「其余 N 项」，每节点至多 13 个孩子；
/// ③ 顶层（盘符下的子目录）并行扫描、各子树彼此独立，子树内顺序递归。
///
/// 扫描途中按节流把已完成的顶层子树做成快照交给预览回调。
/// </summary>
public static class Scanner {

    /// <param name="ct">取消令牌（停止/重新扫描/退出时触发）。</param>
    /// <param name="options">并发度等；为 null 时走默认。</param>
    public static TreeNode Scan(Action<ScanProgress>? progress = null, Action<TreeNode>? preview = null,
                                CancellationToken ct = default, ScanOptions? options = null) {
        var opt = options ?? new ScanOptions();
        var machine = new TreeNode { Name = "这台电脑", Path = "" };
        // Preview snapshot. The drive nodes are fresh, but the child nodes are shared with the
        // live tree, and their Kind is set in place. A child falls back to its drive's kind when
        // Classify returns null.
        var ctx = new Ctx(progress, preview, () => {
            var snap = new TreeNode { Name = machine.Name, Path = "" };
            // Enumerated without a lock. All drive nodes are added before Parallel.ForEach starts,
            // so this list no longer changes while previews run.
            foreach (var drive in machine.Children) {
                List<TreeNode> kids;
                lock (drive) kids = new List<TreeNode>(drive.Children);
                var d = new TreeNode { Name = drive.Name, Path = drive.Path, Size = drive.Size,
                                       Files = drive.Files, Children = kids };
                d.Kind = Semantics.Classify(d.Name) ?? "other";
                foreach (var ch in kids) ch.Kind = Semantics.Classify(ch.Name) ?? d.Kind;
                snap.Children.Add(d);
            }
            snap.Size = snap.Children.Sum(c => c.Size);
            snap.Files = snap.Children.Sum(c => c.Files);
            return snap;
        }, ct);

        // 顶层：每个就绪盘的根目录本身也是一个目录（名如 "C:\"），它自己的体积计数因此不丢。
        var topLevel = new List<(string sub, TreeNode parent)>();
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady)) {
            var root = drive.RootDirectory.FullName;                       // "C:\"
            var driveNode = new TreeNode { Name = Leaf(root), Path = root };
            machine.Children.Add(driveNode);
            // The root itself is never passed to Walk, so its direct files are credited to the
            // drive node here.
            CountLooseFiles(driveNode, root, ctx);                          // 盘根下直属文件（不含子目录）
            foreach (var sub in SafeSubDirs(root))                          // 跳 reparse：junction 会算重叠两次
                topLevel.Add((sub, driveNode));
        }

        Parallel.ForEach(topLevel.Select(t => t.sub).ToArray(),
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = opt.DegreeOfParallelism }, dir => {
                var node = Walk(dir, 1, opt, ctx);
                // Each directory path maps back to its drive node through a linear search of
                // topLevel.
                var parent = topLevel.First(t => t.sub == dir).parent;
                // Locking the drive node serialises workers that append to the same drive, and
                // matches the lock taken in the snapshot closure.
                lock (parent) { parent.Children.Add(node); parent.Size += node.Size; parent.Files += node.Files; }
                ctx.MaybePreview();
            });

        // Stops before totals, pruning and painting run, so a cancelled scan returns no tree.
        ct.ThrowIfCancellationRequested();   // 点了停止就不落盘、不让界面跳「扫描完成」
        machine.Size = machine.Children.Sum(c => c.Size);
        machine.Files = machine.Children.Sum(c => c.Files);
        // Previews run before this point, so they show unsorted and unfolded children.
        Prune(machine, opt.TopN);
        Semantics.Paint(machine);
        return machine;
    }

    /// <summary>递归遍历。ct 在每个条目处检查。</summary>
    private static TreeNode Walk(string path, int depth, ScanOptions opt, Ctx ctx) {
        var node = new TreeNode { Name = Leaf(path), Path = path };
        var subdirs = new List<string>();
        long filesHere = 0, bytesHere = 0;   // 本层直属文件（不含子目录）
        try {
            foreach (var e in new DirectoryInfo(path).EnumerateFileSystemInfos()) {
                ctx.CheckCancel();                       // 深遍历路上即停
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;       // 跳 OneDrive/junction
                if (e is FileInfo fi) { bytesHere += fi.Length; filesHere++; }
                else subdirs.Add(e.FullName);
            }
        } catch { /* 访问被拒/连接被拒 */ }
        // Reports only this directory's own files. The Ctx totals therefore count each file once,
        // even though Walk sums subtree totals separately.
        ctx.Report(filesHere, bytesHere, path);          // 进度上报放在物化上限之前——上限只限结构物化
        node.Size = bytesHere; node.Files = filesHere;
        foreach (var sd in subdirs) {
            var child = Walk(sd, depth + 1, opt, ctx);
            node.Size += child.Size; node.Files += child.Files;
            // Top-level directories are depth 1, so with MaxDepth 7 a depth-7 node still sums its
            // children but attaches none. The tree therefore holds nodes down to depth 8.
            if (depth < opt.MaxDepth) node.Children.Add(child);   // 超过物化深度只计体积、不建节点
        }
        return node;
    }

    /// <summary>统计驱动器根目录下的直属文件（不含子目录 —— 子目录由顶层 Walk 各自统计）。</summary>
    private static void CountLooseFiles(TreeNode driveNode, string root, Ctx ctx) {
        long bytes = 0, files = 0;
        try {
            foreach (var fi in new DirectoryInfo(root).EnumerateFiles()) {
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                bytes += fi.Length; files++;
            }
        } catch { /* 根目录拒绝访问 */ }
        // Runs before any worker starts, so no lock is needed here. Workers later add their
        // subtree totals on top of these values.
        driveNode.Size += bytes; driveNode.Files += files;
        ctx.Report(files, bytes, root);
    }

    /// <summary>列出 root 下的一级子目录，跳过 reparse 点。</summary>
    private static IEnumerable<string> SafeSubDirs(string root) {
        try {
            return new DirectoryInfo(root)
                .EnumerateDirectories()
                .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
                .Select(d => d.FullName)
                .ToList();
        } catch { return Array.Empty<string>(); }
    }

    /// <summary>按体积降序保留 top N，其余折叠成一个「其余 N 项」节点，防止节点爆炸。</summary>
    private static void Prune(TreeNode node, int topN) {
        // Children are pruned before their parent sorts, so every level is folded on its own.
        foreach (var c in node.Children) Prune(c, topN);
        node.Children.Sort((a, b) => b.Size.CompareTo(a.Size));
        if (node.Children.Count <= topN) return;
        // With topN 12 and 20 children, the 12 largest are kept and the other 8 are summed into
        // "...other (8)" with an empty Path. The node ends up with 13 children.
        var rest = node.Children.Skip(topN).ToList();
        node.Children = node.Children.Take(topN).ToList();
        node.Children.Add(new TreeNode {
            Name = $"...other ({rest.Count})",
            Path = "",
            Size = rest.Sum(c => c.Size),
            Files = rest.Sum(c => c.Files),
        });
    }

    /// <summary>"C:\Windows\System32" -> "System32"；"D:\" -> "D:"。</summary>
    private static string Leaf(string path) {
        var trimmed = path.TrimEnd('\\');
        var i = trimmed.LastIndexOf('\\');
        return i < 0 ? trimmed : trimmed[(i + 1)..];
    }

    // ---------------------------------------------------------------------

    /// <summary>统一发射器：进度节流、取消检查、预览快照都集中在这里。</summary>
    private sealed class Ctx {
        private long _files, _bytes;                 // 由 Interlocked 读写
        private DateTime _last, _lastPreview;
        /// <summary>
        /// A single gate guards both timestamps, so the progress and preview throttles exclude each
        /// other briefly.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly Action<ScanProgress>? progress;
        private readonly Action<TreeNode>? preview;
        private readonly Func<TreeNode> snapshot;
        private readonly CancellationToken ct;

        public Ctx(Action<ScanProgress>? progress, Action<TreeNode>? preview,
                   Func<TreeNode> snapshot, CancellationToken ct) {
            this.progress = progress; this.preview = preview;
            this.snapshot = snapshot; this.ct = ct;
            // Both timestamps start at construction time, so the first progress report waits 300
            // ms and the first preview waits 400 ms.
            _last = DateTime.UtcNow; _lastPreview = DateTime.UtcNow;
        }

        public void CheckCancel() => ct.ThrowIfCancellationRequested();

        public void MaybePreview() {
            if (preview is null) return;
            var now = DateTime.UtcNow;
            lock (_gate) {
                // Only the first caller after each 400 ms window takes the snapshot. The others
                // return at once without blocking.
                if ((now - _lastPreview).TotalMilliseconds < 400) return;
                _lastPreview = now;
            }
            preview(snapshot());                        // 锁外快照+回调：可重入、不长占锁
        }

        /// <summary>增量累计并节流上报进度。</summary>
        public void Report(long files, long bytes, string current) {
            // Totals are added even when the report is throttled or progress is null, so the next
            // report that does go out includes them.
            Interlocked.Add(ref _files, files);
            Interlocked.Add(ref _bytes, bytes);
            if (progress is null) return;
            var now = DateTime.UtcNow;
            lock (_gate) {
                if ((now - _last).TotalMilliseconds < 300) return;
                _last = now;
                // The callback runs on whichever worker thread crossed the 300 ms threshold, and
                // it runs while _gate is held.
                progress(new ScanProgress(Interlocked.Read(in _files), Interlocked.Read(in _bytes), current));
            }
        }
    }
}
