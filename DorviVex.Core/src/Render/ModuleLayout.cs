/*
 * Lays count modules out on a hexagonal grid of rings around a centre cell and returns their
 * offsets. The outermost cell edge reaches radius 1.
 */
namespace DorviVex.Core.Render;

public static class ModuleLayout
{
    public static (double X, double Y)[] Offsets(int count, out double cellRadius)
    {
        int n = Math.Max(1, count);
        int rings = 0;
        // Finds the fewest rings with 1 + 3r(r + 1) cells at least count. Example: 7 modules need
        // 1 ring, which gives cellRadius 1/3.
        while (true) { int total = rings == 0 ? 1 : 1 + 3 * rings * (rings + 1); if (total >= n) break; rings++; }
        cellRadius = 1.0 / (2 * rings + 1); // cell points span 2*rings+1 points
        double pitch = 2 * cellRadius;
        var list = new List<(double X, double Y)> { (0, 0) };
        for (int ring = 1; ring <= rings && list.Count < n; ring++)
            for (int k = 0; k < 6 * ring && list.Count < n; k++)
            { double a = 2 * Math.PI * k / (6 * ring); list.Add((ring * pitch * Math.Cos(a), ring * pitch * Math.Sin(a))); }
        return list.ToArray();
    }
}
