/*
 * Computes a convex hull by monotone chain and, from it, a minimum-area enclosing rectangle of 2D
 * points. MinAreaRect runs ConvexHull first, then tries each hull edge as one side of the
 * rectangle and keeps the smallest area. Cross is the orientation test both hull chains use. All
 * angles are in radians.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoRix.Core;

/// <summary>최소 면적 직사각형. (각도 rad, 폭, 높이, 중심x, 중심y)</summary>
public readonly record struct MinRect(
    double Angle, double Width, double Height, double CenterX, double CenterY)
{
    public double Area => Width * Height;
}

/// <summary>2D 점을 다루는 기하 함수.</summary>
public static class Orientation
{
    /// <summary>
    /// Z component of (a-o)×(b-o). It is positive for a counterclockwise turn: o(0,0), a(1,0),
    /// b(0,1) gives 1.
    /// </summary>
    internal static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>모노톤 체인 컨벡스 헐. 점이 3개 이상이면 반시계방향으로 돌려준다.</summary>
    public static List<(double X, double Y)> ConvexHull(
        IEnumerable<(double X, double Y)> points)
    {
        // Sorting by X, then Y, lets the lower chain sweep left to right and the upper chain sweep
        // right to left. Distinct removes exact duplicates, so a repeated point cannot add a
        // zero-length edge.
        var p = points.Distinct().OrderBy(t => t.X).ThenBy(t => t.Y).ToList();
        if (p.Count <= 2)
        {
            return p;
        }

        var lower = new List<(double X, double Y)>();
        foreach (var pt in p)
        {
            // The `<= 0` test also pops collinear points. For example, (0,0),(1,0),(2,0) collapses
            // to the hull [(0,0),(2,0)].
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], pt) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(pt);
        }

        var upper = new List<(double X, double Y)>();
        for (var i = p.Count - 1; i >= 0; i--)
        {
            var pt = p[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], pt) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(pt);
        }

        // Each chain ends on the other chain's start point, so the last point of each is dropped
        // to avoid duplicate endpoints.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// 최소 면적 직사각형. 각도는 부품 윤곽의 각 면에 맞추어 회전하는 식으로
    /// 푼다.
    /// </summary>
    public static MinRect MinAreaRect(IReadOnlyCollection<(double X, double Y)> points)
    {
        if (points.Count < 2)
        {
            throw new ArgumentException("최소 2개 이상의 점이 필요하다");
        }

        var hull = ConvexHull(points);
        if (hull.Count == 1)
        {
            throw new ArgumentException("서로 다른 점이 2개 이상 필요하다");
        }

        // This branch handles collinear input. For (0,0),(1,0),(2,0) it gives Angle 0, Width 2,
        // Height 0 and centre (1,0).
        if (hull.Count == 2)
        {
            var (x0, y0) = hull[0];
            var (x1, y1) = hull[1];
            var a = Math.Atan2(y1 - y0, x1 - x0);
            var len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            return new MinRect(a, len, 0, (x0 + x1) / 2, (y0 + y1) / 2);
        }

        var n = hull.Count;
        var best = double.MaxValue;
        var found = false;
        var result = default(MinRect);

        for (var i = 0; i < n; i++)
        {
            var (x0, y0) = hull[i];
            var (x1, y1) = hull[(i + 1) % n];
            var len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (len < 1e-12)
            {
                continue;
            }

            // u is the unit vector along the edge and v is u rotated +90°. Projecting every hull
            // point onto them gives the extents of a box aligned to this edge.
            var ux = (x1 - x0) / len;
            var uy = (y1 - y0) / len;
            var vx = -uy;
            var vy = ux;

            var minU = double.MaxValue;
            var maxU = double.MinValue;
            var minV = double.MaxValue;
            var maxV = double.MinValue;
            foreach (var (px, py) in hull)
            {
                var pu = px * ux + py * uy;
                var pv = px * vx + py * vy;
                if (pu < minU) minU = pu;
                if (pu > maxU) maxU = pu;
                if (pv < minV) minV = pv;
                if (pv > maxV) maxV = pv;
            }

            var width = maxU - minU;
            var height = maxV - minV;
            var area = width * height;
            // The tolerance means an equal area found on a later edge does not replace the earlier
            // one, so the first edge wins ties.
            if (area < best - 1e-12)
            {
                best = area;
                var cu = (minU + maxU) / 2;
                var cv = (minV + maxV) / 2;
                // The centre is mapped back from (u,v) to x,y. For the square
                // (0,0),(2,0),(2,1),(0,1), the first edge gives width 2, height 1 and centre
                // (1,0.5).
                result = new MinRect(
                    Math.Atan2(uy, ux), width, height,
                    cu * ux + cv * vx, cu * uy + cv * vy);
                found = true;
            }
        }

        if (!found)
        {
            throw new ArgumentException("유효한 컨벡스 헐 변이 없다");
        }

        return result;
    }
}
