namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// Squarified treemap layout (Bruls et al. 2000). The pure layout pass is in
/// <see cref="Layout{TNode}"/>; each <see cref="Tile{T}"/> carries the item, its
/// scaled weight and its rectangle.
/// </summary>
public static class Squarify
{
    public readonly record struct Rect(double X, double Y, double W, double H);

    public sealed record Tile<T>(T Item, double Value, Rect Rect);

    /// <summary>
    /// Items with non-positive weight are silently skipped.
    /// </summary>
    public static List<Tile<T>> Layout<T>(IReadOnlyList<T> items, Func<T, double> weight, Rect bounds)
    {
        var result = new List<Tile<T>>();

        var pool = new List<(T Item, double Value)>(items.Count);
        double sum = 0;
        foreach (var item in items)
        {
            double w = weight(item);
            if (w <= 0) continue;
            pool.Add((item, w));
            sum += w;
        }
        if (pool.Count == 0 || sum <= 0) return result;

        // Normalise weights onto the target area so each tile's area equals its weight.
        double scale = bounds.W * bounds.H / sum;
        for (int i = 0; i < pool.Count; i++)
            pool[i] = (pool[i].Item, pool[i].Value * scale);

        SquarifyCore(pool, 0, bounds, result);
        return result;
    }

    private static void SquarifyCore<T>(List<(T Item, double Value)> values, int start, Rect rect, List<Tile<T>> output)
    {
        if (start >= values.Count) return;
        if (rect.W <= 0 || rect.H <= 0) return;

        var row = new List<(T Item, double Value)>();
        int i = start;
        double shorter = Math.Min(rect.W, rect.H);

        // Greedily add items to the current row as long as the worst aspect ratio improves.
        for (; i < values.Count; i++)
        {
            row.Add(values[i]);
            double r1 = WorstRatio(row, shorter);
            if (i + 1 >= values.Count) break;
            row.Add(values[i + 1]);
            double r2 = WorstRatio(row, shorter);
            row.RemoveAt(row.Count - 1);
            if (r2 > r1) { EmitRow(row, rect, output, out var remaining); SquarifyCore(values, i + 1, remaining, output); return; }
        }
        EmitRow(row, rect, output, out _);
    }

    /// <summary>
    /// Worst aspect ratio of a row laid along the shorter side of the remaining
    /// rectangle, following Bruls' formulation.
    /// </summary>
    private static double WorstRatio<T>(List<(T Item, double Value)> row, double shorter)
    {
        double sum = 0, mx = double.MinValue, mn = double.MaxValue;
        foreach (var (_, value) in row)
        {
            sum += value;
            if (value > mx) mx = value;
            if (value < mn) mn = value;
        }
        if (sum <= 0) return double.MaxValue;
        double s2 = shorter * shorter;
        double s = sum * sum;
        return Math.Max((s2 * mx) / s, s / (s2 * mn));
    }

    private static void EmitRow<T>(List<(T Item, double Value)> row, Rect rect, List<Tile<T>> output, out Rect remaining)
    {
        double sum = 0;
        foreach (var (_, v) in row) sum += v;

        if (rect.W >= rect.H)
        {
            // Lay the row along the left edge; subsequent rows split off horizontally.
            double width = sum / rect.H;
            double y = rect.Y;
            foreach (var (item, value) in row)
            {
                double h = value / width;
                output.Add(new Tile<T>(item, value, new Rect(rect.X, y, width, h)));
                y += h;
            }
            remaining = new Rect(rect.X + width, rect.Y, rect.W - width, rect.H);
        }
        else
        {
            // Lay the row along the top; subsequent rows split off vertically.
            double height = sum / rect.W;
            double x = rect.X;
            foreach (var (item, value) in row)
            {
                double w = value / height;
                output.Add(new Tile<T>(item, value, new Rect(x, rect.Y, w, height)));
                x += w;
            }
            remaining = new Rect(rect.X, rect.Y + height, rect.W, rect.H - height);
        }
    }
}
