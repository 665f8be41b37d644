/*
 * Data shapes for packing: the input part rectangles, placements grouped per bed, and the ids of
 * parts that could not be placed.
 */
using System.Collections.Generic;

namespace RalnoRix.Core;

// 자르기에 사용하는 부품 직사각형.
public readonly record struct PartRect(double Width, double Height, int PartId);

/// <summary>
/// X and Y are relative to the bed's corner; WorldLayout adds the bed origin.
/// </summary>
public readonly record struct Placement(int PartId, double X, double Y, double Width, double Height, bool Rotated, int BedIndex);

public sealed class BedLayout
{
    public int BedIndex { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public List<Placement> Placements { get; } = new();
}

public sealed class PackResult
{
    public List<BedLayout> Beds { get; } = new();
    public List<int> Unplaced { get; } = new();
}
