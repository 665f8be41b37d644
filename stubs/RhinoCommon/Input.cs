// Stand-in for RhinoCommon's Rhino.Input (Rhino is a CAD program that can't run here): prompts are
// answered on the console as on Rhino's command line; not the product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { Cancel = 1, Nothing = 2, Point = 6, Object = 12 }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass : IDisposable
    {
        protected string Prompt = "";
        protected Result Outcome = Result.Cancel;

        public void SetCommandPrompt(string prompt) => Prompt = prompt;
        public Result CommandResult() => Outcome;
        public void Dispose() { }
    }

    /// <summary>Answered with "all" (every object the filter lets through) or object numbers as List shows them.</summary>
    public class GetObject : GetBaseClass
    {
        private List<RhinoObject> _picked = new();

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => new(_picked[index]);

        private static ObjectType TypeOf(GeometryBase geometry) => geometry switch
        {
            Brep => ObjectType.Brep, Extrusion => ObjectType.Extrusion, Mesh => ObjectType.Mesh,
            TextEntity => ObjectType.Annotation, PolylineCurve => ObjectType.Curve, _ => ObjectType.None,
        };

        /// <summary>A count of zero for the maximum means any number.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc!;
            var line = RhinoApp.ReadLine(Prompt)?.Trim();
            var allowed = doc.Objects.Where(o => (TypeOf(o.Geometry) & GeometryFilter) != 0).ToList();
            _picked = line is null ? new() : line.Equals("all", StringComparison.OrdinalIgnoreCase) ? allowed
                : line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => int.TryParse(n, out var number) ? allowed.FirstOrDefault(o => o.Number == number) : null)
                    .OfType<RhinoObject>().Distinct().ToList();
            // Picking one member of a group picks the whole group.
            if (GroupSelect)
                _picked = _picked.Concat(allowed.Where(o => o.Attributes.GroupIndices.Intersect(
                    _picked.SelectMany(p => p.Attributes.GroupIndices)).Any())).Distinct().ToList();
            if (maximumNumber > 0) _picked = _picked.Take(maximumNumber).ToList();
            if (_picked.Count < minimumNumber)
            {
                _picked.Clear();
                Outcome = Result.Cancel;
                return GetResult.Cancel;
            }
            Outcome = Result.Success;
            return GetResult.Object;
        }
    }

    /// <summary>Answered with "x,y[,z]"; an empty line is "nothing" where that is accepted.</summary>
    public class GetPoint : GetBaseClass
    {
        private bool _acceptNothing;
        private Point3d _point;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public Point3d Point() => _point;

        public GetResult Get()
        {
            var line = RhinoApp.ReadLine(Prompt)?.Trim();
            if (line == "" && _acceptNothing)
            {
                Outcome = Result.Nothing;
                return GetResult.Nothing;
            }
            var parts = (line ?? "").Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            if (parts.Length is < 2 or > 3 || parts.Any(double.IsNaN))
            {
                Outcome = Result.Cancel;
                return GetResult.Cancel;
            }
            _point = new Point3d(parts[0], parts[1], parts.Length == 3 ? parts[2] : 0);
            Outcome = Result.Success;
            return GetResult.Point;
        }
    }
}
