/*
 * Places rectangular parts onto one or more identical beds using MaxRectsBin. Parts are sorted
 * largest first, and each part goes into the first existing bin that accepts either orientation.
 * If none does, a new bed is opened, unless the part is too large or the bed limit is reached.
 * Spacing is added to each part's size before placement. It is removed again, and the margin
 * offset added, when the Placement is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoRix.Core;

/// <summary>
/// 직사각형 패킹 엔진. MaxRects로 여러 베드에 배치하고,
/// 안 들어가면 베드를 새로 연다. 회전은 90도 단위로만 허용한다.
/// </summary>
public static class Packer
{
    private const double Eps = 1e-9;

    private readonly record struct PartOrientation(double W, double H, bool Rotated);

    private static void Validate(
        IReadOnlyList<PartRect> parts, double bedWidth, double bedHeight,
        double spacing, double margin)
    {
        // A margin of half the smaller side or more is rejected. For a 100x50 bed with margin 25,
        // 50 >= 50 throws.
        if (bedWidth <= 0 || bedHeight <= 0)
        {
            throw new ArgumentException(
                $"베드 크기는 양수여야 한다: {bedWidth} x {bedHeight}");
        }

        if (spacing < 0)
        {
            throw new ArgumentException($"spacing은 음수가 될 수 없다: {spacing}");
        }

        if (margin < 0)
        {
            throw new ArgumentException($"margin은 음수가 될 수 없다: {margin}");
        }

        if (2 * margin >= Math.Min(bedWidth, bedHeight))
        {
            throw new ArgumentException(
                $"margin({margin})이 베드 크기의 절반 이상이다");
        }

        foreach (var p in parts)
        {
            if (p.Width <= 0 || p.Height <= 0)
            {
                throw new ArgumentException(
                    $"부품 {p.PartId}의 크기가 잘못됐다: {p.Width} x {p.Height}");
            }
        }
    }

    /// <summary>사용 가능한 방향 중 가장 좋은 자리를 고른다.</summary>
    private static bool TryPlace(
        MaxRectsBin bin, List<PartOrientation> orientations,
        out double x, out double y, out double w, out double h, out bool rot)
    {
        // Candidates are compared by Score, and a smaller value is better. MightFit is a cheap
        // pre-filter before Find.
        var found = false;
        var best = default(MaxRectsBin.Score);
        // The out values stay zero when no orientation fits.
        x = y = w = h = 0;
        rot = false;

        foreach (var o in orientations)
        {
            if (!bin.MightFit(o.W, o.H))
            {
                continue;
            }

            if (!bin.Find(o.W, o.H, out var score, out var bx, out var by))
            {
                continue;
            }

            if (!found || score.CompareTo(best) < 0)
            {
                found = true;
                best = score;
                x = bx;
                y = by;
                w = o.W;
                h = o.H;
                rot = o.Rotated;
            }
        }

        return found;
    }

    /// <summary>
    /// 부품을 베드에 배치한다.
    ///
    /// 배치 순서는 면적과 긴 변으로 정렬한다(FFD).
    /// </summary>
    public static PackResult Pack(
        IEnumerable<PartRect> partsInput, double bedWidth, double bedHeight,
        double spacing = 0, double margin = 0, bool allowRotation = true,
        int? maxBeds = null)
    {
        var parts = partsInput.ToList();
        Validate(parts, bedWidth, bedHeight, spacing, margin);

        // Every part carries trailing spacing, so the usable area is widened by one spacing. For a
        // bed of 200, margin 5 and spacing 2, effW is 192. Two 94-wide parts pad to 96 each and
        // fill 192, and their real extent ends at 5+94+2+94=195, which is 200-5.
        var effW = bedWidth - 2 * margin + spacing;
        var effH = bedHeight - 2 * margin + spacing;

        // Sorting by area descending, then longer side, then PartId keeps the order deterministic
        // for equal sizes.
        var sorted = parts
            .OrderByDescending(p => p.Width * p.Height)
            .ThenByDescending(p => Math.Max(p.Width, p.Height))
            .ThenBy(p => p.PartId)
            .ToList();

        var bins = new List<MaxRectsBin>();
        var result = new PackResult();

        foreach (var p in sorted)
        {
            // 간격은 부품 크기에 포함시킨다. 배치 크기는 다시 간격을 뺀 값이 된다.
            var w = p.Width + spacing;
            var h = p.Height + spacing;

            var orients = new List<PartOrientation> { new(w, h, false) };
            // A square part gets no rotated candidate, because it would be identical to the
            // unrotated one.
            if (allowRotation && Math.Abs(p.Width - p.Height) > Eps)
            {
                orients.Add(new(h, w, true));
            }

            var placed = false;

            // This is first fit across beds: the lowest-index bed that accepts the part wins, even
            // if a later bed would score better.
            for (var i = 0; i < bins.Count; i++)
            {
                if (!TryPlace(bins[i], orients, out var x, out var y,
                              out var rw, out var rh, out var rot))
                {
                    continue;
                }

                bins[i].Place(x, y, rw, rh);
                // The recorded position is shifted by the margin, and the recorded size has the
                // spacing removed, giving the part's real footprint.
                result.Beds[i].Placements.Add(new Placement(
                    p.PartId, x + margin, y + margin,
                    rw - spacing, rh - spacing, rot, i));
                placed = true;
                break;
            }

            if (placed)
            {
                continue;
            }

            // 들어갈 방향이 하나도 없으면(너무 크면) 베드를 열어도 소용없다.
            if (!orients.Any(o => o.W <= effW + Eps && o.H <= effH + Eps))
            {
                result.Unplaced.Add(p.PartId);
                continue;
            }

            if (maxBeds.HasValue && bins.Count >= maxBeds.Value)
            {
                result.Unplaced.Add(p.PartId);
                continue;
            }

            var newBin = new MaxRectsBin(effW, effH);
            var newIdx = bins.Count;
            bins.Add(newBin);
            result.Beds.Add(new BedLayout
            {
                BedIndex = newIdx,
                Width = bedWidth,
                Height = bedHeight,
            });

            TryPlace(newBin, orients, out var nx, out var ny,
                     out var nw, out var nh, out var nrot);
            newBin.Place(nx, ny, nw, nh);
            result.Beds[newIdx].Placements.Add(new Placement(
                p.PartId, nx + margin, ny + margin,
                nw - spacing, nh - spacing, nrot, newIdx));
        }

        // Unplaced is sorted so its order does not depend on placement order.
        result.Unplaced.Sort();
        return result;
    }
}
