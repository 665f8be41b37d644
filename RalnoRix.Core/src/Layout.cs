/*
 * Converts packing results, whose positions are relative to each bed, into one shared frame where
 * beds sit in a row along X. It also gives a scale ratio. WorldLayout calls BedOrigin once per bed
 * and shifts each of that bed's placements by the returned origin.
 */
using System;
using System.Collections.Generic;

namespace RalnoRix.Core;

public static class Layout
{
    public const double DefaultBedGap = 100.0;

    /// <summary>
    /// Returns the ratio of current to target scale, so now 200 and goal 100 give 2. A zero or
    /// negative value throws before any division.
    /// </summary>
    public static double ScaleFactor(double nowScale, double goalScale)
    {
        if (nowScale <= 0 || goalScale <= 0)
            throw new ArgumentException($"축척 값은 양수여야 한다: now={nowScale}, goal={goalScale}");
        return nowScale / goalScale;
    }

    public static (double X0, double Y0) BedOrigin(int bedIndex, double bedWidth, double gap = DefaultBedGap, double startX = 0.0, double startY = 0.0)
    {
        // X grows with the index times (width + gap), so bed 2 of width 1000 with gap 100 starts
        // at 2 × 1100 = 2200. Y always stays at startY.
        return (startX + bedIndex * (bedWidth + gap), startY);
    }

    public static WorldLayoutResult WorldLayout(PackResult result, double gap = DefaultBedGap, double startX = 0.0, double startY = 0.0)
    {
        var world = new WorldLayoutResult();
        foreach (var bed in result.Beds)
        {
            // The origin uses the bed's own BedIndex, not its position in the list.
            var (x0, y0) = BedOrigin(bed.BedIndex, bed.Width, gap, startX, startY);
            world.Beds.Add(new WorldBed(bed.BedIndex, x0, y0, bed.Width, bed.Height));
            foreach (var p in bed.Placements)
            {
                double wx = x0 + p.X;
                double wy = y0 + p.Y;
                // The center is the world corner plus half the stored width and height.
                world.Placements.Add(new WorldPlacement(
                    p.PartId, wx, wy, p.Width, p.Height, p.Rotated, p.BedIndex,
                    wx + p.Width / 2.0, wy + p.Height / 2.0));
            }
        }
        // Unplaced ids are copied through unchanged.
        world.Unplaced.AddRange(result.Unplaced);
        return world;
    }
}

public readonly record struct WorldBed(int BedIndex, double OriginX, double OriginY, double Width, double Height);

public readonly record struct WorldPlacement(
    int PartId, double X, double Y, double Width, double Height, bool Rotated, int BedIndex,
    double CenterX, double CenterY);

public sealed class WorldLayoutResult
{
    public List<WorldBed> Beds { get; } = new();
    public List<WorldPlacement> Placements { get; } = new();
    public List<int> Unplaced { get; } = new();
}
