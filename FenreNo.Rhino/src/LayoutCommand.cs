/*
 * Runs the layout command, which works in these steps. It shows a settings dialog and either hands
 * off to the highlight tools or lays out the selected closed solids and meshes. For a layout it
 * measures each part's footprint, scales it, packs the rectangles onto beds and moves the beds to
 * a chosen origin. Bake then writes the beds, the transformed copies and the ID labels onto child
 * layers of one parent layer. Each source and its copy share a part index and a random pair GUID,
 * stored as user strings, and the whole run sits inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using RalnoRix.Core;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace FenreNo.Rhino;

public class LayoutCommand : Command
{
    /// <summary>
    /// User-string keys are written on sources, placed copies and both kinds of label, and the pair
    /// id links a source to its own copy.
    /// </summary>
    public const string PartIdKey = "fenteno_part_id";
    public const string RoleKey = "fenteno_role";
    public const string PairKey = "fenteno_pair_id";
    private const string LayerParent = "FenreNo";
    /// <summary>
    /// Static, so within a session the dialog reopens with the settings from the last run that
    /// reached layout.
    /// </summary>
    private static LayoutSettings? _lastSettings = new();

    public override string EnglishName => LayerParent;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var dialog = new SettingsDialog(_lastSettings);
        var action = dialog.ShowModal(RhinoEtoApp.MainWindow);
        // Only ToolAction.Layout continues, the two highlight actions are handed to
        // FindPartCommand, and any other result cancels.
        if (action == ToolAction.HighlightPairs)
            return FindPartCommand.HighlightSelected(doc);
        if (action == ToolAction.ClearHighlights)
            return FindPartCommand.ClearHighlights(doc);
        if (action != ToolAction.Layout)
            return Result.Cancel;
        var s = dialog.Settings;
        _lastSettings = s;

        using var go = new GetObject();
        go.SetCommandPrompt(AppLocale.T("prompt.select_solids"));
        go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Mesh;
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        // A minimum of 1 and a maximum of 0 means at least one object and no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Result.Success)
            return go.CommandResult();

        var geoms = new List<GeometryBase>();
        var sources = new List<RhinoObject>();
        int skippedCount = 0;
        for (int i = 0; i < go.ObjectCount; i++)
        {
            var g = go.Object(i).Geometry();
            // Extrusions become Breps, so the IsSolid test below treats them like any other Brep.
            if (g is Extrusion ex) g = ex.ToBrep();
            switch (g)
            {
                // geoms and sources are added together so they stay index-aligned, and that index
                // becomes the part ID used in packing, labels and user strings.
                case Brep b when b.IsSolid:
                    geoms.Add(b);
                    sources.Add(go.Object(i).Object());
                    break;
                case Mesh m when m.IsClosed:
                    geoms.Add(m);
                    sources.Add(go.Object(i).Object());
                    break;
                default:
                    skippedCount++;
                    break;
            }
        }
        // Open Breps, open meshes and other geometry are only counted and reported, and the
        // command goes on if at least one part is left.
        if (skippedCount > 0)
            RhinoApp.WriteLine(AppLocale.F("result.skipped_open",
                ("count", skippedCount)));
        if (geoms.Count == 0)
        {
            RhinoApp.WriteLine(AppLocale.T("error.no_solids"));
            return Result.Cancel;
        }

        using var gpOrigin = new GetPoint();
        gpOrigin.SetCommandPrompt(AppLocale.T("prompt.select_origin"));
        // If the user presses Enter without picking a point, the world origin is used.
        gpOrigin.AcceptNothing(true);
        var originWorld = (gpOrigin.Get() == GetResult.Point)
            ? gpOrigin.Point()
            : Point3d.Origin;

        var sw = Stopwatch.StartNew();
        // The finally block closes the undo record on success, on the early return for no usable
        // parts and on an exception.
        var undoRecord = doc.BeginUndoRecord("FenreNo");
        try
        {
            double factor = RalnoRix.Core.Layout.ScaleFactor(s.NowScale, s.GoalScale);

            var footprints = new Dictionary<int, PartFootprint>();
            var rects = new List<PartRect>();
            var skippedIds = new List<int>();
            for (int i = 0; i < geoms.Count; i++)
            {
                // Footprints are kept for every index, including skipped ones, and they stay in
                // source units, because Bake needs the unscaled values for source labels and
                // transforms.
                var fp = GeometryAdapter.ComputeFootprint(i, geoms[i]);
                footprints[i] = fp;
                if (FootprintPolicy.ShouldSkip(fp.Width, fp.Height))
                    skippedIds.Add(i);
                else
                    rects.Add(new PartRect(fp.Width * factor, fp.Height * factor, i));
            }
            if (rects.Count == 0)
            {
                RhinoApp.WriteLine(AppLocale.T("error.no_xy_parts"));
                return Result.Cancel;
            }
            // This covers the footprint phase, and the packing time is found later by subtracting
            // it from the elapsed total.
            double orientationSec = sw.Elapsed.TotalSeconds;

            var layout = Packer.Pack(rects, s.BedWidth, s.BedHeight,
                s.Spacing, s.Margin, s.AllowRotation);
            // WorldLayout moves the packed beds so they start from the picked origin, separated by
            // DefaultBedGap.
            var wl = RalnoRix.Core.Layout.WorldLayout(layout,
                RalnoRix.Core.Layout.DefaultBedGap, originWorld.X, originWorld.Y);
            double packingSec = sw.Elapsed.TotalSeconds - orientationSec;

            Bake(doc, geoms, sources, footprints, wl, factor, s, skippedIds);
            doc.Views.Redraw();
            sw.Stop();

            // The summary counts the placements that were baked, not the selected objects, and
            // lists unplaced IDs and too-small IDs separately.
            int placedCount = wl.Placements.Count;
            RhinoApp.WriteLine(new string('=', 50));
            RhinoApp.WriteLine(AppLocale.T("result.layout_title"));
            RhinoApp.WriteLine("  " + AppLocale.F("result.layout_summary",
                ("parts", placedCount),
                ("beds", layout.Beds.Count),
                ("width", s.BedWidth.ToString("g")),
                ("height", s.BedHeight.ToString("g"))));
            if (layout.Unplaced.Count > 0)
                RhinoApp.WriteLine("  " + AppLocale.F("result.unplaced",
                    ("ids", string.Join(", ", layout.Unplaced))));
            if (skippedIds.Count > 0)
                RhinoApp.WriteLine("  " + AppLocale.F("result.degenerate",
                    ("ids", string.Join(", ", skippedIds))));
            RhinoApp.WriteLine("  " + AppLocale.F("result.timing",
                ("orientation", orientationSec.ToString("F2")),
                ("packing", packingSec.ToString("F2")),
                ("total", sw.Elapsed.TotalSeconds.ToString("F2"))));
            RhinoApp.WriteLine(new string('=', 50));
        }
        catch (Exception ex)
        {
            // Any exception is shown as its message and returns Failure, and the undo record is
            // still closed by finally.
            RhinoApp.WriteLine(AppLocale.F("error.layout_detail", ("detail", ex.Message)));
            return Result.Failure;
        }
        finally
        {
            doc.EndUndoRecord(undoRecord);
        }

        return Result.Success;
    }

    /// <summary>
    /// Coloca las copias sobre camas y etiqueta fuentes (dejadas en origen con su ID)
    /// y copias con el mismo ID.
    /// </summary>
    private static void Bake(RhinoDoc doc, List<GeometryBase> parts,
        List<RhinoObject> sources,
        Dictionary<int, PartFootprint> footprints, WorldLayoutResult wl,
        double factor, LayoutSettings s, IReadOnlyCollection<int> skippedIds)
    {
        var skippedSet = new HashSet<int>(skippedIds);
        // The parent layer is looked up only by name, at any level, while the four child layers
        // must also sit under that parent's id.
        int parentIdx = EnsureLayer(doc, LayerParent, null, Color.Black);
        var parentId = doc.Layers[parentIdx].Id;

        int bedsIdx = EnsureLayer(doc, "Beds", parentId, Color.DimGray);
        int partsIdx = EnsureLayer(doc, "Parts", parentId, Color.SteelBlue);
        int labelsIdx = EnsureLayer(doc, "Labels", parentId, Color.OrangeRed);
        int sourceLabelsIdx = EnsureLayer(doc, "SourceLabels", parentId, Color.FromArgb(38, 166, 154));

        // There is one random GUID per part index, shared by the source, its copy and both labels
        // so they can be paired later.
        var pairIds = Enumerable.Range(0, parts.Count)
            .Select(_ => Guid.NewGuid().ToString("N"))
            .ToArray();

        // Contornos de camas (polilínea cerrada, en mundo, sin transformar).
        foreach (var bed in wl.Beds)
        {
            var bedAttrs = new ObjectAttributes { LayerIndex = bedsIdx };
            doc.Objects.AddPolyline(
                GeometryAdapter.BedOutline(bed.OriginX, bed.OriginY, bed.Width, bed.Height), bedAttrs);
        }

        // Source labels sit next to unscaled geometry, so the height is divided by the factor.
        // With a factor of 0.5 and a LabelHeight of 3.9, the source label is 7.8 units tall and
        // matches the copy once scaled.
        double labelHeightWorld = s.LabelHeight / factor;

        // Fuentes: dejadas en su sitio original con etiqueta de su ID.
        for (int i = 0; i < parts.Count; i++)
        {
            // Parts skipped as too small get neither tags nor a label, even though they stay in
            // the document.
            if (skippedSet.Contains(i)) continue;    // degenerada: no generó copia
            var srcObject = sources[i];
            if (srcObject is not null)
            {
                srcObject.Attributes.SetUserString(PartIdKey, i.ToString());
                srcObject.Attributes.SetUserString(RoleKey, "source");
                srcObject.Attributes.SetUserString(PairKey, pairIds[i]);
                srcObject.CommitChanges();
            }
            if (s.AddLabels)
            {
                var fp = footprints[i];
                AddLabel(doc, i.ToString(),
                    fp.CenterX, fp.CenterY, s, sourceLabelsIdx,
                    z: fp.ZMax,
                    heightOverride: labelHeightWorld,
                    role: "source", partId: i, pairId: pairIds[i]);
            }
        }

        // ToDictionary throws if two placements share a PartId, so the layout must give at most
        // one placement per part.
        var placementsById = wl.Placements.ToDictionary(p => p.PartId);

        // Copias: en la escala de destino, colocadas en las camas, agrupadas con su etiqueta.
        for (int i = 0; i < parts.Count; i++)
        {
            // Skipped parts never reached the packer, and unplaced ones have no placement, so
            // neither gets a copy.
            if (!placementsById.TryGetValue(i, out var wp))
                continue;                            // no colocada (no cabe)
            var transform = GeometryAdapter.BuildTransform(footprints[i], wp, factor);
            // The transform is applied to a duplicate, so the selected source stays where it is.
            var dup = parts[i].Duplicate();
            dup.Transform(transform);

            var partAttrs = new ObjectAttributes { LayerIndex = partsIdx };
            partAttrs.SetUserString(PartIdKey, i.ToString());
            partAttrs.SetUserString(RoleKey, "placed");
            partAttrs.SetUserString(PairKey, pairIds[i]);
            var placedId = doc.Objects.Add(dup, partAttrs);

            if (s.AddLabels)
            {
                // Copy labels use the unscaled LabelHeight at Z 0, because the copy is already at
                // the destination scale.
                var labels = AddLabel(doc, i.ToString(), wp.CenterX, wp.CenterY, s, labelsIdx,
                    role: "placed", partId: i, pairId: pairIds[i]);
                if (labels.Count > 0)
                {
                    // The copy and its labels are grouped so they move together, and the group is
                    // only made when at least one label object was created.
                    int groupIdx = doc.Groups.Add();
                    doc.Groups.AddToGroup(groupIdx, placedId);
                    foreach (var l in labels)
                        doc.Groups.AddToGroup(groupIdx, l);
                }
            }
        }
    }

    /// <summary>
    /// Añade un número de ID como texto modelo centrado o, si se piden superficies,
    /// como las superficies generadas a partir del texto. Devuelve los objetos creados.
    /// </summary>
    private static List<Guid> AddLabel(RhinoDoc doc, string text,
        double cx, double cy, LayoutSettings s, int layerIdx,
        double z = 0, double? heightOverride = null,
        string? role = null, int? partId = null, string? pairId = null)
    {
        var result = new List<Guid>();
        // The text plane is horizontal at (cx, cy, z) with its normal along world Z.
        var plane = new Plane(new Point3d(cx, cy, z), Vector3d.ZAxis);
        var labelAttrs = new ObjectAttributes { LayerIndex = layerIdx };
        if (partId is not null)
            labelAttrs.SetUserString(PartIdKey, partId.Value.ToString());
        if (role is not null)
            labelAttrs.SetUserString(RoleKey, role + "_label");
        if (pairId is not null)
            labelAttrs.SetUserString(PairKey, pairId);

        var dimStyle = doc.DimStyles.Current;
        var text3d = TextEntity.Create(text, plane, dimStyle, false, 0, 0);
        text3d.Justification = TextJustification.MiddleCenter;
        // The override is used for source labels, and copy labels fall back to the settings
        // height.
        text3d.TextHeight = heightOverride ?? s.LabelHeight;

        if (!s.LabelsAsSurfaces)
        {
            var txtId = doc.Objects.AddText(text3d, labelAttrs);
            // A failed add returns Guid.Empty, which is left out, so the caller may get an empty
            // list.
            if (txtId != Guid.Empty) result.Add(txtId);
            return result;
        }

        var breps = text3d.CreateSurfaces(dimStyle, 1.0, 0.0);
        // If no surfaces can be made, an empty list comes back and Bake makes no group for that
        // copy.
        if (breps is null) return result;
        foreach (var brep in breps)
        {
            var bId = doc.Objects.AddBrep(brep, labelAttrs);
            if (bId != Guid.Empty) result.Add(bId);
        }
        return result;
    }

    private static int EnsureLayer(RhinoDoc doc, string name, Guid? parentId, Color color)
    {
        // The first non-deleted layer with the name is reused. With no parentId any layer of that
        // name matches, and otherwise its parent must match too.
        foreach (var layer in doc.Layers)
        {
            if (layer is null || layer.IsDeleted) continue;
            if (layer.Name != name) continue;
            if (parentId is null) return layer.Index;
            if (layer.ParentLayerId == parentId.Value) return layer.Index;
        }

        // A new layer is created only when no match is found, and Layers.Add returns the new
        // layer's index.
        var newLayer = new Layer { Name = name, Color = color };
        if (parentId is not null)
            newLayer.ParentLayerId = parentId.Value;
        return doc.Layers.Add(newLayer);
    }
}
