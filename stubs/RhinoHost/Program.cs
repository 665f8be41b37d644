// Stand-in for Rhino itself (a CAD program that can't run here): starts the FenreNo plug-in as Rhino
// does, opens a plain-text model and runs commands typed on a console command line. Not the product.
using System.Globalization;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: RhinoHost <model file>");
            return 2;
        }

        _ = new Eto.Forms.Application(new ConsolePlatform());
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        try
        {
            LoadModel(doc, args[0]);
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            Console.Error.WriteLine("Cannot open the model: " + ex.Message);
            return 2;
        }

        // Rhino creates the plug-ins that load at startup, then every command of their assembly.
        var types = Assembly.Load("FenreNo.Rhino").GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)))
        {
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            Console.WriteLine($"Plug-in {type.Name} loaded ({plugIn.LoadTime})");
        }
        var commands = types.Where(t => typeof(Command).IsAssignableFrom(t))
            .Select(t => (Command)Activator.CreateInstance(t)!).ToList();
        Console.WriteLine("Commands: " + string.Join(", ", commands.Select(c => c.EnglishName)) + ", List");

        // The host reads commands until standard input ends and then exits with 0; Rhino itself
        // keeps its command line open.
        while (RhinoApp.ReadLine("Command") is { } line)
        {
            // Typed as the toolbar macro "! _FenreNo" types it: "!", "_" and case do not matter.
            var name = line.Trim().TrimStart('!').Trim().TrimStart('_');
            var command = commands.FirstOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // List here prints one summary line for every object in the document, unlike Rhino's
            // own List command, which reports the details of the objects the user selects.
            if (name.Equals("List", StringComparison.OrdinalIgnoreCase))
                List(doc);
            else if (command is not null)
                command.Run(doc);
            else if (name != "")
                Console.WriteLine("Unknown command: " + name);
        }
        return 0;
    }

    /// <summary>
    /// One box a line: kind x0,y0,z0 x1,y1,z1 [degrees turned about Z]; kind is brep, extrusion,
    /// mesh or open-mesh (no top face). Blank lines and # lines are skipped.
    /// </summary>
    private static void LoadModel(RhinoDoc doc, string path)
    {
        var lines = File.ReadAllLines(path);
        for (int n = 0; n < lines.Length; n++)
        {
            var f = lines[n].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith('#')) continue;
            if (f.Length is < 3 or > 4) throw new FormatException($"line {n + 1}: kind x0,y0,z0 x1,y1,z1 [degrees]");
            Point3d Corner(string text)
            {
                var v = text.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                return v.Length == 3 ? new Point3d(v[0], v[1], v[2]) : throw new FormatException($"line {n + 1}: a corner is x,y,z");
            }
            var (a, b) = (Corner(f[1]), Corner(f[2]));
            PolygonGeometry box = f[0] switch
            {
                "brep" => new Brep(), "extrusion" => new Extrusion(), "mesh" or "open-mesh" => new Mesh(),
                _ => throw new FormatException($"line {n + 1}: unknown kind {f[0]}"),
            };
            foreach (var z in new[] { a.Z, b.Z })
                box.Points.AddRange(new[] { new Point3d(a.X, a.Y, z), new Point3d(b.X, a.Y, z), new Point3d(b.X, b.Y, z), new Point3d(a.X, b.Y, z) });
            box.FaceList.AddRange(new[] { new[] { 0, 3, 2, 1 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } });
            if (f[0] != "open-mesh") box.FaceList.Add(new[] { 4, 5, 6, 7 });
            if (f.Length == 4)
                box.Transform(Transform.Rotation(double.Parse(f[3], CultureInfo.InvariantCulture) * Math.PI / 180, Vector3d.ZAxis, box.GetBoundingBox(true).Center));
            doc.Objects.Add(box);
        }
    }

    private static void List(RhinoDoc doc)
    {
        foreach (var o in doc.Objects)
        {
            var kind = o.Geometry switch { TextEntity => "text", PolylineCurve => "polyline", var g => g.GetType().Name.ToLowerInvariant() };
            var groups = o.Attributes.GroupIndices.Count == 0 ? "" : " groups=" + string.Join(",", o.Attributes.GroupIndices);
            var strings = string.Concat(o.Attributes.UserStrings.Select(s => $" {s.Key}={s.Value}"));
            var text = o.Geometry is TextEntity t ? $" \"{t.PlainText}\" h={t.TextHeight.ToString("0.###", CultureInfo.InvariantCulture)}" : "";
            Console.WriteLine($"#{o.Number} {kind} layer={doc.Layers.FullPath(o.Attributes.LayerIndex)} box={o.Geometry.GetBoundingBox(true)}{text}{groups}{strings}");
        }
    }
}
