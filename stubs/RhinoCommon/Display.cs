// Stand-in for RhinoCommon's Rhino.Display (Rhino is a CAD program that can't run here): a redraw
// runs the enabled conduits and the pipeline prints each draw call on the console; not the product.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display;

public abstract class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new();
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            EnabledConduits.Remove(this);
            if (value) EnabledConduits.Add(this);
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    internal static void DrawAll(RhinoDoc doc)
    {
        foreach (var conduit in EnabledConduits.ToList())
        {
            // The box built here is thrown away, so it changes nothing; in Rhino the included
            // boxes widen the scene bounds the view clips to.
            conduit.CalculateBoundingBox(new CalculateBoundingBoxEventArgs(doc));
            conduit.DrawForeground(new DrawEventArgs(doc));
        }
    }
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(RhinoDoc doc) { RhinoDoc = doc; Display = new DisplayPipeline(doc); }
    public RhinoDoc RhinoDoc { get; }
    public DisplayPipeline Display { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    internal CalculateBoundingBoxEventArgs(RhinoDoc doc) : base(doc) { }
    public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
    public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
}

/// <summary>Prints every draw call: what, which object, colour, and for a dot its text and place.</summary>
public class DisplayPipeline
{
    private readonly RhinoDoc _doc;
    internal DisplayPipeline(RhinoDoc doc) { _doc = doc; }

    private string Which(GeometryBase geometry) =>
        "#" + (_doc.Objects.FirstOrDefault(o => o.Geometry == geometry)?.Number.ToString() ?? "?");

    private static string Rgb(Color c) => $"rgb({c.R},{c.G},{c.B})";

    private static void Print(string line) => Console.WriteLine("[display] " + line);

    /// <summary>
    /// Wire density and thickness arguments are ignored here, unlike Rhino, which draws with them.
    /// </summary>
    public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Print($"brep wires {Which(brep)} {Rgb(color)}");
    public void DrawMeshWires(Mesh mesh, Color color, int thickness) => Print($"mesh wires {Which(mesh)} {Rgb(color)}");
    public void DrawExtrusionWires(Extrusion extrusion, Color color, int thickness) => Print($"extrusion wires {Which(extrusion)} {Rgb(color)}");
    public void DrawBox(BoundingBox box, Color color, int thickness) => Print($"box {box} {Rgb(color)}");
    public void DrawDot(Point3d point, string text, Color dotColor, Color textColor) =>
        Print($"dot \"{text}\" at {point} {Rgb(dotColor)} text {Rgb(textColor)}");
}
