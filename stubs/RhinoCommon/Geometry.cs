// Stand-in for RhinoCommon's Rhino.Geometry (Rhino is a CAD program that can't run here): only the
// members the FenreNo plug-in calls. Solids are held as polygon meshes; not the product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry;

public struct Point3d
{
    public double X, Y, Z;
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Point3d Origin => new(0, 0, 0);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", Math.Round(X, 3) + 0.0, Math.Round(Y, 3) + 0.0, Math.Round(Z, 3) + 0.0);
}

public struct Vector3d
{
    public double X, Y, Z;
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d ZAxis => new(0, 0, 1);
}

public struct Plane
{
    public Point3d Origin;
    public Vector3d ZAxis;
    public Plane(Point3d origin, Vector3d normal) { Origin = origin; ZAxis = normal; }
}

public struct BoundingBox
{
    public Point3d Min, Max;
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public static BoundingBox Empty => new(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    public Point3d[] GetCorners()
    {
        var (min, max) = (Min, Max);
        return (from z in new[] { min.Z, max.Z } from y in new[] { min.Y, max.Y } from x in new[] { min.X, max.X } select new Point3d(x, y, z)).ToArray();
    }

    public static BoundingBox Union(BoundingBox a, BoundingBox b) =>
        !a.IsValid ? b : !b.IsValid ? a : new BoundingBox(
            new Point3d(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            new Point3d(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));

    public override string ToString() => Min + " .. " + Max;
}

/// <summary>A 4x4 matrix acting on column vectors (x, y, z, 1).</summary>
public struct Transform
{
    private double[,] _m;

    private static Transform Identity()
    {
        var t = new Transform { _m = new double[4, 4] };
        for (int i = 0; i < 4; i++) t._m[i, i] = 1;
        return t;
    }

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity();
        t._m[0, 3] = dx; t._m[1, 3] = dy; t._m[2, 3] = dz;
        return t;
    }

    public static Transform Scale(Point3d center, double factor)
    {
        var t = Identity();
        for (int i = 0; i < 3; i++) t._m[i, i] = factor;
        return AboutCenter(t, center);
    }

    /// <summary>Right-handed rotation by angle radians about an axis through center.</summary>
    public static Transform Rotation(double angle, Vector3d axis, Point3d center)
    {
        double len = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
        double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
        double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c;
        var t = Identity();
        t._m[0, 0] = c + x * x * k; t._m[0, 1] = x * y * k - z * s; t._m[0, 2] = x * z * k + y * s;
        t._m[1, 0] = y * x * k + z * s; t._m[1, 1] = c + y * y * k; t._m[1, 2] = y * z * k - x * s;
        t._m[2, 0] = z * x * k - y * s; t._m[2, 1] = z * y * k + x * s; t._m[2, 2] = c + z * z * k;
        return AboutCenter(t, center);
    }

    /// <summary>The same transform with the centre, not the world origin, held still.</summary>
    private static Transform AboutCenter(Transform t, Point3d center) =>
        Translation(center.X, center.Y, center.Z) * t * Translation(-center.X, -center.Y, -center.Z);

    public static Transform operator *(Transform a, Transform b)
    {
        var r = new Transform { _m = new double[4, 4] };
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++)
                    r._m[i, j] += a._m[i, k] * b._m[k, j];
        return r;
    }

    public Point3d Apply(Point3d p)
    {
        double[] v = { p.X, p.Y, p.Z, 1 }, r = new double[4];
        for (int i = 0; i < 4; i++)
            for (int k = 0; k < 4; k++)
                r[i] += _m[i, k] * v[k];
        return new Point3d(r[0] / r[3], r[1] / r[3], r[2] / r[3]);
    }
}

public abstract class GeometryBase
{
    /// <summary>Vertices or control points; a transform moves every one of them.</summary>
    internal List<Point3d> Points = new();

    /// <summary>
    /// The accurate flag is ignored; the box always spans the stored vertices or control points.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) =>
        Points.Aggregate(BoundingBox.Empty, (box, p) => BoundingBox.Union(box, new BoundingBox(p, p)));

    public GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy.Points = new List<Point3d>(Points);
        return copy;
    }

    /// <summary>
    /// Always returns true, whereas Rhino's Transform returns false when the geometry cannot be
    /// transformed.
    /// </summary>
    public bool Transform(Transform xform)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i]);
        return true;
    }
}

/// <summary>Vertices and polygon faces (indices into the vertices).</summary>
public abstract class PolygonGeometry : GeometryBase
{
    internal List<int[]> FaceList = new();

    internal T CopyAs<T>() where T : PolygonGeometry, new() =>
        new T { Points = new List<Point3d>(Points), FaceList = FaceList.Select(f => (int[])f.Clone()).ToList() };

    /// <summary>Closed when every edge is shared by exactly two faces.</summary>
    internal bool IsClosedPolygons =>
        FaceList.Count > 0 && FaceList
            .SelectMany(f => f.Select((v, i) => (Math.Min(v, f[(i + 1) % f.Length]), Math.Max(v, f[(i + 1) % f.Length]))))
            .GroupBy(edge => edge).All(g => g.Count() == 2);
}

public class Mesh : PolygonGeometry
{
    public List<Point3d> Vertices => Points;
    public List<int[]> Faces => FaceList;
    public bool IsClosed => IsClosedPolygons;

    /// <summary>
    /// Ignores the meshing parameters and copies the Brep's polygons into one mesh, whereas Rhino
    /// tessellates the surfaces according to those parameters and can return null on failure.
    /// </summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => new[] { brep.CopyAs<Mesh>() };
}

public class MeshingParameters
{
    public static MeshingParameters FastRenderMesh => new();
}

public class Brep : PolygonGeometry
{
    public bool IsSolid => IsClosedPolygons;
}

public class Extrusion : PolygonGeometry
{
    public Brep ToBrep() => CopyAs<Brep>();
}

public class Polyline : List<Point3d>
{
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
}

public class PolylineCurve : GeometryBase
{
    public PolylineCurve(IEnumerable<Point3d> points) { Points.AddRange(points); }
}

public class TextEntity : GeometryBase
{
    public string PlainText { get; private set; } = "";
    public Rhino.DocObjects.TextJustification Justification { get; set; }
    public double TextHeight { get; set; } = 1.0;
    private Point3d Origin => Points[0];

    /// <summary>
    /// Only the plane's origin and the text are kept; the style, wrapping, width and rotation
    /// arguments are ignored here, while Rhino uses them to lay out the text.
    /// </summary>
    public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
        var entity = new TextEntity { PlainText = text };
        entity.Points.Add(plane.Origin);
        return entity;
    }

    /// <summary>One flat rectangle per character, 0.6 of the text height wide, centred on the origin.</summary>
    public Brep[] CreateSurfaces(Rhino.DocObjects.DimensionStyle style, double smallCapsScale, double spacing)
    {
        // Style, small-caps scale and spacing are ignored; every character, space included, gets
        // the same rectangle, lying flat in world XY at the origin's Z whatever plane the text was
        // made on.
        double h = TextHeight, w = 0.6 * h, left = Origin.X - w * PlainText.Length / 2, bottom = Origin.Y - h / 2;
        return PlainText.Select((_, i) =>
        {
            var brep = new Brep();
            brep.Points.AddRange(new[]
            {
                new Point3d(left + i * w, bottom, Origin.Z), new Point3d(left + (i + 1) * w, bottom, Origin.Z),
                new Point3d(left + (i + 1) * w, bottom + h, Origin.Z), new Point3d(left + i * w, bottom + h, Origin.Z),
            });
            brep.FaceList.Add(new[] { 0, 1, 2, 3 });
            return brep;
        }).ToArray();
    }
}
