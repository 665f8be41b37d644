// Stand-in for RhinoCommon's document, objects and layers (Rhino is a CAD program that can't run
// here): only the members the FenreNo plug-in calls; not the product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>The command line: standard output and standard input.</summary>
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Prints the prompt, reads one line and echoes it when the input is not a terminal.</summary>
        internal static string? ReadLine(string prompt)
        {
            Console.Write(prompt + ": ");
            var line = Console.In.ReadLine();
            Console.WriteLine(Console.IsInputRedirected ? line : "");
            return line;
        }
    }

    public static class ApplicationSettings
    {
        public static class AppearanceSettings
        {
            /// <summary>
            /// Gives the LCID of the process's current UI culture, whereas Rhino reports the
            /// language its own interface is set to.
            /// </summary>
            public static int LanguageIdentifier => CultureInfo.CurrentUICulture.LCID;
        }
    }

    public class RhinoDoc
    {
        private static uint _nextSerial = 1;
        private uint _nextUndo = 1;

        public static RhinoDoc? ActiveDoc { get; set; }
        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public ObjectTable Objects { get; } = new();
        public LayerTable Layers { get; } = new();
        public GroupTable Groups { get; }
        public DimStyleTable DimStyles { get; } = new();
        public ViewTable Views { get; }

        public RhinoDoc()
        {
            Groups = new GroupTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>
        /// No undo record is kept here: Begin only hands out increasing numbers and End always
        /// returns true, whereas Rhino records the changes for Undo.
        /// </summary>
        public uint BeginUndoRecord(string description) => _nextUndo++;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => true;
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Curve = 4, Brep = 0x10, Mesh = 0x20, Annotation = 0x200,
        Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
    }

    public enum TextJustification { None = 0, MiddleCenter = 131074 }

    public class DimensionStyle { }

    public class Layer
    {
        public string Name { get; set; } = "";
        public Color Color { get; set; } = Color.Black;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; } = Guid.Empty;
        public bool IsDeleted { get; internal set; }
    }

    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new(StringComparer.Ordinal);

        public int LayerIndex { get; set; }
        internal List<int> GroupIndices { get; private set; } = new();
        internal IReadOnlyDictionary<string, string> UserStrings => _userStrings;

        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }

        public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

        internal ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { LayerIndex = LayerIndex, GroupIndices = new List<int>(GroupIndices) };
            foreach (var (key, value) in _userStrings) copy._userStrings[key] = value;
            return copy;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(int number, GeometryBase geometry, ObjectAttributes attributes)
        {
            Number = number;
            Geometry = geometry;
            Attributes = attributes;
        }

        /// <summary>The number that the host's List shows and GetObject accepts.</summary>
        internal int Number { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        /// <summary>
        /// Always false in this stub, unlike Rhino, where these reflect whether the object was
        /// deleted or hidden.
        /// </summary>
        public bool IsDeleted => false;
        public bool IsHidden => false;
        /// <summary>
        /// Does nothing and returns true; attributes are edited in place here, whereas Rhino
        /// applies attribute changes to the document object on commit.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        internal ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object.Geometry;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new();

        public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null)
        {
            var rhinoObject = new RhinoObject(_objects.Count + 1, geometry, attributes?.Duplicate() ?? new ObjectAttributes());
            _objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddPolyline(Polyline polyline, ObjectAttributes attributes) => Add(new PolylineCurve(polyline), attributes);
        /// <summary>
        /// Clears nothing and returns 0 here, while Rhino deselects every object and returns how
        /// many it deselected.
        /// </summary>
        public int UnselectAll() => 0;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new() { new Layer { Name = "Default", Index = 0 } };

        public Layer this[int index] => _layers[index];

        public int Add(Layer layer)
        {
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        /// <summary>The full name, parents first, joined by "::" as Rhino shows it.</summary>
        internal string FullPath(int index)
        {
            var layer = _layers[index];
            var parent = _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            return parent is null ? layer.Name : FullPath(parent.Index) + "::" + layer.Name;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        private readonly RhinoDoc _doc;
        private int _count;
        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        public int Add() => _count++;

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var rhinoObject = _doc.Objects.FindId(objectId);
            if (rhinoObject is null || groupIndex < 0 || groupIndex >= _count) return false;
            rhinoObject.Attributes.GroupIndices.Add(groupIndex);
            return true;
        }
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new();
    }

    public class ViewTable
    {
        private readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>Runs every enabled display conduit over this document.</summary>
        public void Redraw() => Rhino.Display.DisplayConduit.DrawAll(_doc);
    }
}
