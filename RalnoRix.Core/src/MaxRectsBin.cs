/*
 * Tracks free space on one rectangular sheet as a list of free rectangles that may overlap. A
 * caller screens a size with MightFit and picks a spot with Find. Find changes nothing, so the
 * caller must then pass the returned coordinates to Place to reserve the space. Place rewrites the
 * free list and recomputes the cached total area and largest width and height that MightFit reads.
 */
using System;
using System.Collections.Generic;

namespace RalnoRix.Core;

// 단일 표준판(빈) 위에서 MaxRects-BSSF로 자유공간 리스트를 관리한다.
// 배치 확정 시 겹치는 자유호를 네 방향으로 쪼개고, 남은 조각 중 다른 조각에 포함되는
// 것을 제거한다.
internal sealed class MaxRectsBin
{
    private const double Eps = 1e-9;

    /// <summary>
    /// Pieces can overlap, so FreeArea, summed over them, can exceed the real uncovered area; this
    /// only makes MightFit's area test looser.
    /// </summary>
    private List<FreeRect> _free;

    public double FreeArea { get; private set; }
    /// <summary>
    /// MaxFreeW and MaxFreeH may come from different pieces, so passing both does not mean any one
    /// piece fits.
    /// </summary>
    public double MaxFreeW { get; private set; }
    public double MaxFreeH { get; private set; }

    public MaxRectsBin(double width, double height)
    {
        _free = new List<FreeRect> { new FreeRect(0, 0, width, height) };
        FreeArea = width * height;
        MaxFreeW = width;
        MaxFreeH = height;
    }

    // 면적·최대 조각 크기로 가능성 없음을 즉시 판별한다(정확성: false면 실제로도 불가).
    public bool MightFit(double w, double h)
    {
        return w * h <= FreeArea + Eps && w <= MaxFreeW + Eps && h <= MaxFreeH + Eps;
    }

    // 모든 자유 조각을 평가해 BSSF 점수가 가장 낮은 자리를 반환한다.
    public bool Find(double w, double h, out Score score, out double x, out double y)
    {
        bool found = false;
        Score best = default;

        foreach (var f in _free)
        {
            // A piece qualifies only if it is at least as wide and as tall, within Eps. No rotated
            // orientation is tried here.
            if (f.W + Eps < w || f.H + Eps < h) continue;

            // For a 100×50 piece and an 80×40 part, the leftovers are 20 and 10, so the short side
            // is 10 and the long side is 20.
            double leftoverH = f.W - w;
            double leftoverV = f.H - h;
            double shortSide = Math.Min(leftoverH, leftoverV);
            double longSide = Math.Max(leftoverH, leftoverV);
            var s = new Score(shortSide, longSide, f.Y, f.X);

            if (!found || s.CompareTo(best) < 0)
            {
                best = s;
                found = true;
            }
        }

        // When no piece fits, score is default and x and y are 0, with false returned.
        score = best;
        x = best.X;
        y = best.Y;
        return found;
    }

    /// <summary>
    /// Tests whether b encloses a, allowing Eps slack on every edge.
    /// </summary>
    private static bool Contains(in FreeRect b, in FreeRect a)
    {
        return b.X <= a.X + Eps && b.Y <= a.Y + Eps &&
               b.X + b.W >= a.X + a.W - Eps && b.Y + b.H >= a.Y + a.H - Eps;
    }

    public void Place(double x, double y, double w, double h)
    {
        double px1 = x + w, py1 = y + h;
        var remaining = new List<FreeRect>();
        var pieces = new List<FreeRect>();

        foreach (var f in _free)
        {
            double f1x = f.X + f.W, f1y = f.Y + f.H;
            // A piece that only touches the placed rectangle along an edge counts as disjoint and
            // is kept whole.
            if (f.X >= px1 - Eps || f1x <= x + Eps || f.Y >= py1 - Eps || f1y <= y + Eps)
            {
                remaining.Add(f);
                continue;
            }

            // 겹침: 네 방향으로 쪼갠다.
            if (f.Y < y - Eps)
                pieces.Add(new FreeRect(f.X, f.Y, f.W, y - f.Y));                 // 아래
            if (f1y > py1 + Eps)
                pieces.Add(new FreeRect(f.X, py1, f.W, f1y - py1));              // 위
            if (f.X < x - Eps)
                pieces.Add(new FreeRect(f.X, f.Y, x - f.X, f.H));                // 왼쪽
            if (f1x > px1 + Eps)
                pieces.Add(new FreeRect(px1, f.Y, f1x - px1, f.H));              // 오른쪽
        }

        // 조각을 먼저 수집한 뒤 한 번만 삭제판정한다.
        var finalPieces = remaining;
        // finalPieces is the same list as remaining, so pieces accepted earlier in this loop also
        // screen later candidates.
        for (int i = 0; i < pieces.Count; i++)
        {
            var cand = pieces[i];
            bool contained = false;
            foreach (var r in remaining)
            {
                if (Contains(r, cand)) { contained = true; break; }
            }
            if (!contained)
            {
                for (int j = 0; j < pieces.Count; j++)
                {
                    if (i == j) continue;
                    var other = pieces[j];
                    if (Contains(other, cand))
                    {
                        // 같은 크기의 중복 조각은 먼저 온 것만 유지한다.
                        if (!Contains(cand, other) || j < i) { contained = true; break; }
                    }
                }
            }
            if (!contained)
                finalPieces.Add(cand);
        }

        _free = finalPieces;

        // The stats are rebuilt from scratch. An empty free list leaves all three at zero, so
        // MightFit then rejects any positive size.
        double area = 0, maxW = 0, maxH = 0;
        foreach (var f in finalPieces)
        {
            area += f.W * f.H;
            if (f.W > maxW) maxW = f.W;
            if (f.H > maxH) maxH = f.H;
        }
        FreeArea = area;
        MaxFreeW = maxW;
        MaxFreeH = maxH;
    }

    internal readonly struct FreeRect
    {
        public readonly double X, Y, W, H;
        public FreeRect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
    }

    // BSSF: 덜 남는 짧은 변 우선, 그다음 긴 변, 그다음 위(y), 그다음 왼쪽(x).
    internal readonly struct Score : IComparable<Score>
    {
        /// <summary>
        /// Y and X are the piece's corner, which Find also returns as the placement position. Ties
        /// therefore favor lower, then further-left spots.
        /// </summary>
        public readonly double ShortSide, LongSide, Y, X;
        public Score(double shortSide, double longSide, double y, double x)
        {
            ShortSide = shortSide; LongSide = longSide; Y = y; X = x;
        }

        public int CompareTo(Score other)
        {
            int c = ShortSide.CompareTo(other.ShortSide);
            if (c != 0) return c;
            c = LongSide.CompareTo(other.LongSide);
            if (c != 0) return c;
            c = Y.CompareTo(other.Y);
            if (c != 0) return c;
            return X.CompareTo(other.X);
        }
    }
}
