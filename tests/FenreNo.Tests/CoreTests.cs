/*
 * Pins down the layout arithmetic with worked numbers. Packer places rectangles on beds under
 * spacing, margin, rotation and a bed limit, and refuses bad sizes. Orientation.MinAreaRect finds
 * the tightest rectangle around points. Layout turns bed-local placements into world positions and
 * works out a scale factor. Presets parses, orders and looks up printer entries.
 */
using RalnoRix.Core;
using Xunit;

namespace FenreNo.Tests;

public class PackerTests
{
    [Fact]
    public void SpacingSeparatesPartsAndMarginOffsetsThem()
    {
        // Both 40 x 30 parts share one row: the first sits at the margin (5, 5), and the second at
        // 5 + 40 + 2 spacing = 47.
        var result = Packer.Pack(new[] { new PartRect(40, 30, 0), new PartRect(40, 30, 1) }, 100, 100, spacing: 2, margin: 5, allowRotation: false);

        var placements = Assert.Single(result.Beds).Placements;
        Assert.Equal(new Placement(0, 5, 5, 40, 30, false, 0), placements[0]);
        Assert.Equal(new Placement(1, 47, 5, 40, 30, false, 0), placements[1]);
    }

    [Fact]
    public void APartMayFillTheBedUpToTheMargin()
    {
        // 90 plus a 5 margin on each side is exactly 100, so the part fits; no spacing is added
        // against the bed edge.
        var result = Packer.Pack(new[] { new PartRect(90, 90, 0) }, 100, 100, spacing: 2, margin: 5);

        Assert.Equal(new Placement(0, 5, 5, 90, 90, false, 0), Assert.Single(Assert.Single(result.Beds).Placements));
    }

    [Fact]
    public void RotationLetsATallPartFitAndIsOnlyUsedWhenAllowed()
    {
        var parts = new[] { new PartRect(50, 90, 7) };

        // The 50 x 90 part is taller than the 60 bed, so only the turned 90 x 50 fits; rotation is
        // on unless allowRotation is false.
        var rotated = Assert.Single(Assert.Single(Packer.Pack(parts, 100, 60).Beds).Placements);
        var fixedResult = Packer.Pack(parts, 100, 60, allowRotation: false);

        Assert.True(rotated.Rotated);
        Assert.Equal((90.0, 50.0), (rotated.Width, rotated.Height));
        Assert.Empty(fixedResult.Beds);
        Assert.Equal(new[] { 7 }, fixedResult.Unplaced);
    }

    [Fact]
    public void AFullBedOpensANewOneUntilMaxBeds()
    {
        var parts = Enumerable.Range(0, 3).Select(i => new PartRect(60, 60, i)).ToList();

        // Two 60 x 60 parts cannot share a 100 x 100 bed either way, since 120 > 100, so each gets
        // its own bed; with maxBeds 2 the third is left over.
        var open = Packer.Pack(parts, 100, 100);
        var limited = Packer.Pack(parts, 100, 100, maxBeds: 2);

        Assert.Equal(new[] { 0, 1, 2 }, open.Beds.Select(b => b.BedIndex));
        Assert.Equal(new[] { 0, 1, 2 }, open.Beds.Select(b => Assert.Single(b.Placements).PartId));
        Assert.Equal(2, limited.Beds.Count);
        Assert.Equal(new[] { 2 }, limited.Unplaced);
    }

    [Fact]
    public void OversizePartsAreUnplacedInIdOrderAndTheRestStillPack()
    {
        // 200 x 10 and 10 x 150 exceed 100 even when turned, so ids 5 and 3 come back sorted as 3,
        // 5.
        var result = Packer.Pack(new[] { new PartRect(200, 10, 5), new PartRect(10, 10, 1), new PartRect(10, 150, 3) }, 100, 100);

        Assert.Equal(new[] { 3, 5 }, result.Unplaced);
        Assert.Equal(1, Assert.Single(Assert.Single(result.Beds).Placements).PartId);
    }

    /// <summary>
    /// Rows: zero bed width, negative spacing, negative margin, a 25 margin on both sides of a
    /// 50-high bed leaving no room, and a zero part width.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 0, 0, 10)]
    [InlineData(100, 100, -1, 0, 10)]
    [InlineData(100, 100, 0, -1, 10)]
    [InlineData(100, 50, 0, 25, 10)]
    [InlineData(100, 100, 0, 0, 0)]
    public void BadSizesAreRefused(double bedWidth, double bedHeight, double spacing, double margin, double partWidth)
    {
        Assert.Throws<ArgumentException>(() =>
            Packer.Pack(new[] { new PartRect(partWidth, 10, 0) }, bedWidth, bedHeight, spacing, margin));
    }
}

public class OrientationTests
{
    [Fact]
    public void MinAreaRectOfATurnedRectangleFindsItsSidesAngleAndCentre()
    {
        double turn = Math.PI / 6;
        // A 40 x 10 rectangle turned 30 degrees about (100, 50), plus its centre as an inner point
        // that must not change the result.
        var corners = new[] { (-20.0, -5.0), (20.0, -5.0), (20.0, 5.0), (-20.0, 5.0), (0.0, 0.0) }
            .Select(p => (X: 100 + p.Item1 * Math.Cos(turn) - p.Item2 * Math.Sin(turn), Y: 50 + p.Item1 * Math.Sin(turn) + p.Item2 * Math.Cos(turn)))
            .ToList();

        var rect = Orientation.MinAreaRect(corners);

        Assert.Equal(new[] { 10.0, 40.0 }, new[] { rect.Width, rect.Height }.Order().Select(v => Math.Round(v, 9)));
        // The sine is zero whenever the found angle differs from the turn by a multiple of 90
        // degrees, so either side may be reported as the width.
        Assert.Equal(0, Math.Sin(2 * (rect.Angle - turn)), 9);
        Assert.Equal((100.0, 50.0), (Math.Round(rect.CenterX, 9), Math.Round(rect.CenterY, 9)));
    }

    [Fact]
    public void CollinearPointsGiveAZeroHeightRectangleAndTooFewPointsAreRefused()
    {
        // (0,0) to (6,8) spans 10 along the line and nothing across it; two equal points are
        // refused like one.
        var line = Orientation.MinAreaRect(new[] { (0.0, 0.0), (3.0, 4.0), (6.0, 8.0) });

        Assert.Equal((10.0, 0.0), (line.Width, line.Height));
        Assert.Throws<ArgumentException>(() => Orientation.MinAreaRect(new[] { (1.0, 1.0) }));
        Assert.Throws<ArgumentException>(() => Orientation.MinAreaRect(new[] { (1.0, 1.0), (1.0, 1.0) }));
    }
}

public class LayoutAndPresetTests
{
    [Fact]
    public void WorldLayoutPlacesBedsByIndexFromTheStart()
    {
        var pack = new PackResult();
        pack.Beds.Add(new BedLayout { BedIndex = 0, Width = 200, Height = 100 });
        pack.Beds.Add(new BedLayout { BedIndex = 2, Width = 200, Height = 100 });
        pack.Beds[1].Placements.Add(new Placement(4, 10, 20, 30, 40, true, 2));
        pack.Unplaced.Add(9);

        // Bed origins step by bed index, not list position: with a gap of 100 and a start of (10,
        // 20), index 2 sits at 10 + 2 x (200 + 100) = 610. The placement at (10, 20) lands at
        // (620, 40), and its centre at (635, 60).
        var world = Layout.WorldLayout(pack, 100, 10, 20);

        Assert.Equal(new[] { 10.0, 610.0 }, world.Beds.Select(b => b.OriginX));
        Assert.Equal(new WorldPlacement(4, 620, 40, 30, 40, true, 2, 635, 60), Assert.Single(world.Placements));
        Assert.Equal(new[] { 9 }, world.Unplaced);
    }

    [Fact]
    public void ScaleFactorIsNowOverGoalAndNeedsPositiveScales()
    {
        Assert.Equal(0.02, Layout.ScaleFactor(1, 50), 12);
        Assert.Throws<ArgumentException>(() => Layout.ScaleFactor(0, 50));
        Assert.Throws<ArgumentException>(() => Layout.ScaleFactor(1, -1));
    }

    [Fact]
    public void PresetsAreSortedByBrandAndModelAndFoundByExactId()
    {
        var presets = Presets.Parse("""
            {"printers": [
              {"id": "mk4", "brand": "Prusa", "model": "MK4", "bed_x": 250, "bed_y": 210, "bed_z": 220, "technology": "FDM"},
              {"id": "s5", "brand": "ultimaker", "model": "S5", "bed_x": 330, "bed_y": 240.5, "bed_z": 300},
              {"id": "x1", "brand": "Bambu Lab", "model": "X1", "bed_x": 256, "bed_y": 256, "bed_z": 256, "technology": "FDM"}
            ]}
            """);

        // Ordered by brand then model, with the lowercase ultimaker last. The s5 entry has no
        // technology yet reads FDM, and its label keeps the 240.5. FindById matches ids exactly,
        // so MK4 in capitals finds nothing.
        Assert.Equal(new[] { "x1", "mk4", "s5" }, presets.Select(p => p.Id));
        Assert.Equal("FDM", presets[2].Technology);
        Assert.Equal("ultimaker S5 (330 x 240.5 mm)", presets[2].DisplayLabel);
        Assert.Same(presets[1], Presets.FindById(presets, "mk4"));
        Assert.Null(Presets.FindById(presets, "MK4"));
    }
}
