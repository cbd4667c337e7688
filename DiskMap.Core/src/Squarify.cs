/*
 * Lays out tree nodes as rectangles inside a frame so that each area is proportional to its size.
 * Rows are built greedily: a row keeps taking the next largest item while its worst aspect ratio
 * does not get worse. The row is then placed as a strip along one side of the remaining frame, and
 * the frame shrinks by that strip. Worst scores a candidate row against the current frame area and
 * the remaining total, both of which Layout updates after each strip.
 */
namespace DiskMap.Core;

public readonly record struct CoreRect(double X, double Y, double W, double H);
/// <summary>一个已摆好位置的节点。</summary>
public sealed record LaidNode(TreeNode Node, CoreRect Rect);

/// <summary>Bruls/Huijzer/van Wijk 的 squarify (2000)。
/// 往 strip 里再加一个矩形前先算最差纵横比;若会变差就把当前 strip 定下来、转向下一条。
/// 纯函数,框架无关,可单测。入口内部按 Size 降序排列。</summary>
public static class Squarify
{
    public static List<LaidNode> Layout(IEnumerable<TreeNode> items, CoreRect frame)
    {
        var result = new List<LaidNode>();
        // Zero or negative sizes are dropped, so they get no rectangle.
        var remaining = items.Where(i => i.Size > 0).OrderByDescending(i => i.Size).ToList();
        double x = frame.X, y = frame.Y, w = frame.W, h = frame.H;
        double total = remaining.Sum(i => (double)i.Size);

        while (remaining.Count > 0)
        {
            double shortSide = Math.Min(w, h);
            // A frame already reduced to zero width or height stops the loop, and any items still
            // remaining get no rectangle.
            if (shortSide <= 0) break;

            var row = new List<TreeNode> { remaining[0] };
            double rowSum = remaining[0].Size;
            // Example with a 6 by 4 frame and sizes 6, 6, 4, 3, 2, 2, 1 (total 24): row [6] scores
            // 2.67, [6, 6] scores 1.5, and adding 4 would score 2.67, so the first strip is [6,
            // 6].
            double worst = Worst(row, rowSum, shortSide, w * h, total);

            for (int i = 1; i < remaining.Count; i++)
            {
                var candidate = remaining[i];
                double candSum = rowSum + candidate.Size;
                row.Add(candidate);
                double w2 = Worst(row, candSum, shortSide, w * h, total);
                if (w2 > worst)
                {
                    row.RemoveAt(row.Count - 1); // 加了会变差,这一条先定下来
                    break;
                }
                rowSum = candSum;
                worst = w2;
            }

            // 把 strip 摆进框里,沿短边方向铺开
            // 这一排占剩余总量的比例
            double frac = rowSum / total;

            // Cells are always stacked along the short side, which matches the shortSide that
            // Worst used to score the row.
            if (w >= h)
            {
                // 长边是宽度:strip 是个竖条
                double stripW = w * frac;
                double cy = y;
                foreach (var it in row)
                {
                    double cellH = h * (it.Size / rowSum);
                    result.Add(new LaidNode(it, new CoreRect(x, cy, stripW, cellH)));
                    cy += cellH;
                }
                x += stripW;
                w -= stripW;
            }
            else
            {
                // 长边是高度:strip 是个横条
                double stripH = h * frac;
                double cx = x;
                foreach (var it in row)
                {
                    double cellW = w * (it.Size / rowSum);
                    result.Add(new LaidNode(it, new CoreRect(cx, y, cellW, stripH)));
                    cx += cellW;
                }
                y += stripH;
                h -= stripH;
            }

            remaining.RemoveRange(0, row.Count);
            total -= rowSum;
        }
        return result;
    }

    /// <summary>strip 里最差纵横比。shortSide 是当前框的短边长度。
    /// 这个公式量的是"方不方"——长条纵横比高,方块低。</summary>
    static double Worst(List<TreeNode> row, double rowSum, double shortSide, double area, double total)
    {
        if (rowSum <= 0 || total <= 0) return double.PositiveInfinity;
        // Thickness is the row's share of the area divided by the short side, for example 24 *
        // 12/24 / 4 = 3 for the row [6, 6].
        double thickness = area * (rowSum / total) / shortSide; // strip 占掉的厚度
        if (thickness <= 0) return double.PositiveInfinity;
        double worst = 1;
        foreach (var r in row)
        {
            double cellArea = area * (r.Size / total);
            double cellLen = cellArea / thickness; // 格子沿 strip 长边的长度
            if (cellLen <= 0) continue;
            // The ratio is taken as long over short so it is never below 1, which is also the
            // starting value of worst.
            double ratio = Math.Max(thickness / cellLen, cellLen / thickness);
            if (ratio > worst) worst = ratio;
        }
        return worst;
    }
}
