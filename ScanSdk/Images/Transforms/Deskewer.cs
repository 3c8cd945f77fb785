using System.Drawing;
using NAPS2.Util;

namespace NAPS2.Images.Transforms;

/// <summary>Measures how far a page's text lines are tilted.</summary>
public static class Deskewer
{
    /// <summary>
    /// The tilt in degrees (clockwise positive, -10 to 10), found as the angle at which the bottom edges of dark
    /// strokes fall into the fewest rows; 0 when the page has too little to go by.
    /// </summary>
    public static double GetSkewAngle(Bitmap bitmap)
    {
        var (gray, width, height) = Pixels.Gray(bitmap, 800);
        var edges = new List<(int X, int Y)>();
        for (var y = 0; y < height - 1; y++)
        for (var x = 0; x < width; x++)
        {
            if (gray[y * width + x] < 128 && gray[(y + 1) * width + x] >= 128) edges.Add((x, y));
        }
        if (edges.Count < 50) return 0;
        double Sharpness(double degrees)
        {
            var slope = Math.Tan(degrees * Math.PI / 180);
            var rows = new Dictionary<int, int>();
            foreach (var (x, y) in edges)
            {
                var row = (int)Math.Round(y - slope * x);
                rows[row] = rows.GetValueOrDefault(row) + 1;
            }
            return rows.Values.Sum(n => (double)n * n);
        }
        var best = 0.0;
        var flat = Sharpness(0);
        var bestScore = flat;
        foreach (var step in new[] { 0.5, 0.1 })
        {
            var center = best;
            for (var i = -20; i <= 20; i++)
            {
                var angle = center + i * step;
                if (Math.Abs(angle) > 10) continue;
                var score = Sharpness(angle);
                if (score > bestScore) (best, bestScore) = (angle, score);
            }
        }
        return bestScore > flat * 1.1 ? best : 0;
    }
}
