/*
 * Turns Rhino geometry into a flat, oriented footprint for bed layout, then turns a placed slot
 * back into a transform for that geometry. ComputeFootprint gathers XY points, fits a minimum-area
 * rectangle with Orientation.MinAreaRect, and takes the Z extent from the bounding box.
 * BuildTransform uses that footprint and a WorldPlacement to rotate, scale and move the part onto
 * its slot, with its lowest point at Z zero. BedOutline draws a closed bed rectangle.
 */
using System;
using System.Collections.Generic;
using RalnoRix.Core;
using Rhino;
using Rhino.Geometry;

namespace FenreNo.Rhino
{
    public static class FootprintPolicy
    {
        public const double MinimumDimensionMm = 1e-06;

        /// <summary>
        /// Returns true when either side is at or below 1e-6, so a width of 0.5 with a height of 0
        /// is skipped.
        /// </summary>
        public static bool ShouldSkip(double width, double height) =>
            width <= MinimumDimensionMm || height <= MinimumDimensionMm;
    }

    public sealed class PartFootprint
    {
        public int PartId { get; init; }
        public GeometryBase Geometry { get; init; }
        public double Angle { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        public double CenterX { get; init; }
        public double CenterY { get; init; }
        public double ZMin { get; init; }
        public double ZMax { get; init; }
    }

    public static class GeometryAdapter
    {
        private static List<(double X, double Y)> CollectPoints(GeometryBase geometry)
        {
            var pts = new List<(double X, double Y)>();
            if (geometry is Mesh mesh)
            {
                foreach (var v in mesh.Vertices) pts.Add((v.X, v.Y));
                return pts;
            }
            // Extrusions become Breps so they share the meshing path. Any other type falls through
            // to the bounding-box corners.
            Brep? brep = geometry switch { Brep b => b, Extrusion e => e.ToBrep(), _ => null };
            if (brep != null)
            {
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null && meshes.Length > 0)
                {
                    foreach (var part in meshes)
                        foreach (var v in part.Vertices) pts.Add((v.X, v.Y));
                    return pts;
                }
            }
            // This fallback uses the axis-aligned box corners rather than the true outline.
            var bbox = geometry.GetBoundingBox(true);
            foreach (var c in bbox.GetCorners()) pts.Add((c.X, c.Y));
            return pts;
        }

        public static PartFootprint ComputeFootprint(int partId, GeometryBase geometry)
        {
            var pts = CollectPoints(geometry);
            // Both a point shortage and an ArgumentException from MinAreaRect raise the same
            // exception, so callers see one failure type.
            if (pts.Count < 2)
                throw new InvalidOperationException(AppLocale.F("error.part_vertices", ("part", partId)));
            MinRect rect;
            try
            {
                rect = Orientation.MinAreaRect(pts);
            }
            catch (ArgumentException)
            {
                throw new InvalidOperationException(AppLocale.F("error.part_vertices", ("part", partId)));
            }
            var bb = geometry.GetBoundingBox(true);
            return new PartFootprint
            {
                PartId = partId,
                Geometry = geometry,
                Angle = rect.Angle,
                Width = rect.Width,
                Height = rect.Height,
                CenterX = rect.CenterX,
                CenterY = rect.CenterY,
                ZMin = bb.Min.Z,
                ZMax = bb.Max.Z
            };
        }

        public static Transform BuildTransform(PartFootprint fp, WorldPlacement pl, double scale)
        {
            var c = new Point3d(fp.CenterX, fp.CenterY, 0.0);
            // Rotating by -Angle about the rectangle center aligns the rectangle with the axes.
            // The center stays fixed through the rotation, scale and quarter turn, so the final
            // translation only has to shift by center offsets.
            Transform t = Transform.Rotation(-fp.Angle, Vector3d.ZAxis, c);
            if (Math.Abs(scale - 1.0) > 1e-12) t = Transform.Scale(c, scale) * t;
            if (pl.Rotated) t = Transform.Rotation(Math.PI / 2.0, Vector3d.ZAxis, c) * t;
            // The slot center is the target. For example, X=10 and Width=40 give tx=30, so a
            // footprint with CenterX=5 moves by 25.
            double tx = pl.X + pl.Width / 2.0;
            double ty = pl.Y + pl.Height / 2.0;
            // Scaling about a point at Z zero multiplies Z by scale, so subtracting ZMin*scale
            // puts the lowest point on the bed.
            return Transform.Translation(tx - fp.CenterX, ty - fp.CenterY, -fp.ZMin * scale) * t;
        }

        public static Polyline BedOutline(double originX, double originY, double width, double height)
        {
            // The fifth point repeats the first, which closes the polyline.
            return new Polyline(new[]
            {
                new Point3d(originX, originY, 0),
                new Point3d(originX + width, originY, 0),
                new Point3d(originX + width, originY + height, 0),
                new Point3d(originX, originY + height, 0),
                new Point3d(originX, originY, 0)
            });
        }
    }
}
