/*
 * Gives the plug-in a lazily loaded set of translated strings and a command that marks matching
 * parts on screen. AppLocale reads embedded JSON translations on first use, picks a language from
 * the saved plug-in setting or else Rhino's interface language, and answers every lookup in that
 * language. HighlightSelected turns each selected object into a match key (its pair id, or its
 * part id when no pair id is set) and gives each distinct key a palette color in selection order.
 * It then searches the whole document for objects with those keys and hands them to one static
 * display conduit, which ClearHighlights or the next highlight switches off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace FenreNo.Rhino
{
    internal static class AppLocale
    {
        private const string SettingsKey = "Language";

        /// <summary>
        /// Null until EnsureInitialized first runs; being non-null marks initialization as done,
        /// and each member calls EnsureInitialized before using it with !, which also replaces the
        /// "en" default of _currentCode.
        /// </summary>
        private static TranslationCatalog? _catalog;
        private static string _currentCode = "en";

        internal static string CurrentCode
        {
            get
            {
                EnsureInitialized();
                return _currentCode;
            }
        }

        internal static IReadOnlyList<(string Code, string Label)> LanguageOptions
        {
            get
            {
                EnsureInitialized();
                return _catalog!.LanguageOptions();
            }
        }

        internal static string T(string key)
        {
            EnsureInitialized();
            return _catalog!.Get(_currentCode, key);
        }

        internal static string F(string key, params (string Name, object? Value)[] values)
        {
            EnsureInitialized();
            return _catalog!.Format(_currentCode, key, values);
        }

        /// <summary>
        /// The new code takes effect in memory before it is saved, so a failure to write the
        /// setting is only logged and the session keeps the new language.
        /// </summary>
        internal static void SetLanguage(string? code)
        {
            EnsureInitialized();
            _currentCode = _catalog!.Normalize(code);
            try
            {
                var plugin = FenreNoPlugin.Instance;
                plugin.Settings.SetString(SettingsKey, _currentCode);
                plugin.SaveSettings();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Fenteno locale persistence error: " + ex.Message);
            }
        }

        private static void EnsureInitialized()
        {
            if (_catalog is not null)
                return;

            // For each supported code the catalog takes the one embedded resource whose name ends
            // with ".i18n.<code>.json", ignoring case and any namespace prefix; a code with no
            // such resource is skipped, and two matching resources make SingleOrDefault throw.
            var assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();
            var documents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var code in TranslationCatalog.SupportedLanguageCodes)
            {
                string suffix = ".i18n." + code + ".json";
                string? resource = resourceNames.SingleOrDefault(
                    resource => resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
                if (resource is null)
                    continue;

                using Stream stream = assembly.GetManifestResourceStream(resource)!;
                using var reader = new StreamReader(stream);
                documents[code] = reader.ReadToEnd();
            }

            _catalog = new TranslationCatalog(documents);

            string savedCode = "";
            try { savedCode = FenreNoPlugin.Instance.Settings.GetString(SettingsKey, ""); }
            catch { }

            string rhinoCode = "en";
            // LanguageIdentifier is a Windows LCID that GetCultureInfo turns into a culture name
            // such as "de-DE"; only CultureNotFoundException is caught, which leaves "en".
            try { rhinoCode = CultureInfo.GetCultureInfo(global::Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).Name; }
            catch (CultureNotFoundException) { /* fall back to English */ }

            // A saved, non-blank code wins over Rhino's language; with no saved code and a German
            // Rhino, "de-DE" goes to Normalize, and whatever it returns becomes the current code.
            _currentCode = _catalog.Normalize(
                string.IsNullOrWhiteSpace(savedCode) ? rhinoCode : savedCode);
        }
    }

    /// <summary>
    /// Highlight every selected pair with a shared per-pair
    /// color and a part-number dot.
    /// </summary>
    public class FindPartCommand : Command
    {
        public override string EnglishName => "FentenoFindPart";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) =>
            HighlightSelected(doc);

        // One color per pair, assigned in selection order.
        private static readonly Color[] PairColors =
        {
            Color.FromArgb(229, 57, 53),   Color.FromArgb(30, 136, 229),
            Color.FromArgb(67, 160, 71),   Color.FromArgb(251, 140, 0),
            Color.FromArgb(142, 36, 170),  Color.FromArgb(0, 172, 193),
            Color.FromArgb(253, 216, 53),  Color.FromArgb(109, 76, 65),
            Color.FromArgb(216, 27, 96),   Color.FromArgb(57, 73, 171),
            Color.FromArgb(124, 179, 66),  Color.FromArgb(0, 137, 123),
            Color.FromArgb(244, 81, 30),   Color.FromArgb(94, 53, 177),
            Color.FromArgb(3, 155, 229),   Color.FromArgb(192, 202, 51)
        };

        private sealed record HighlightItem(Guid ObjectId, string PartId, Color Color);

        /// <summary>
        /// Holds only object ids, so each draw looks the objects up again and shows their current
        /// geometry.
        /// </summary>
        private sealed class PairHighlightConduit : DisplayConduit
        {
            private readonly uint _documentSerial;
            private readonly IReadOnlyList<HighlightItem> _items;

            public PairHighlightConduit(uint documentSerial, IReadOnlyList<HighlightItem> items)
            {
                _documentSerial = documentSerial;
                _items = items;
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (e.RhinoDoc.RuntimeSerialNumber != _documentSerial)
                    return;
                foreach (var item in _items)
                {
                    var rhinoObject = e.RhinoDoc.Objects.FindId(item.ObjectId);
                    if (rhinoObject is not null)
                        e.IncludeBoundingBox(rhinoObject.Geometry.GetBoundingBox(true));
                }
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                if (e.RhinoDoc.RuntimeSerialNumber != _documentSerial)
                    return;
                foreach (var item in _items)
                {
                    var rhinoObject = e.RhinoDoc.Objects.FindId(item.ObjectId);
                    if (rhinoObject is null || rhinoObject.IsDeleted || rhinoObject.IsHidden)
                        continue;
                    var bbox = rhinoObject.Geometry.GetBoundingBox(true);
                    // Breps, meshes and extrusions get their wires in the pair color; other
                    // geometry falls back to its bounding box.
                    switch (rhinoObject.Geometry)
                    {
                        case Brep brep:
                            e.Display.DrawBrepWires(brep, item.Color, -1);
                            break;
                        case Mesh mesh:
                            e.Display.DrawMeshWires(mesh, item.Color, 2);
                            break;
                        case Extrusion extrusion:
                            e.Display.DrawExtrusionWires(extrusion, item.Color, 2);
                            break;
                        default:
                            e.Display.DrawBox(bbox, item.Color, 3);
                            break;
                    }
                    // Each item, whatever its type, also gets its bounding box and a dot at the
                    // box center holding the part number, white text on the pair color.
                    e.Display.DrawBox(bbox, item.Color, 3);
                    e.Display.DrawDot(bbox.Center, item.PartId, item.Color, Color.White);
                }
            }
        }

        /// <summary>
        /// The one active highlight, shared by all documents and calls; HighlightSelected replaces
        /// it and ClearHighlights removes it.
        /// </summary>
        private static PairHighlightConduit? _conduit;

        /// <summary>
        /// Works in two passes: the selection only decides which pairs and colors exist, then the
        /// whole document is searched so unselected partners of a pair are highlighted too.
        /// </summary>
        public static Result HighlightSelected(RhinoDoc doc)
        {
            using var go = new GetObject();
            go.SetCommandPrompt(AppLocale.T("prompt.select_pairs"));
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var pairs = new List<(string Key, string Number)>();
            var seenPairs = new HashSet<string>(StringComparer.Ordinal);
            // Collects distinct keys in selection order; an object lacking a match key or a part
            // number adds nothing, and a key selected twice counts once.
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var o = go.Object(i).Object();
                string? key = GetMatchKey(o?.Attributes);
                string? number = o?.Attributes.GetUserString(LayoutCommand.PartIdKey);
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(number) && seenPairs.Add(key!))
                    pairs.Add((key!, number!));
            }
            if (pairs.Count == 0)
            {
                RhinoApp.WriteLine(AppLocale.T("error.no_pair_number"));
                return Result.Failure;
            }

            // Example: selecting parts of pairs A, B, A, C gives keys A, B, C at indices 0, 1, 2
            // and colors (229,57,53), (30,136,229) and (67,160,71).
            var pairColors = pairs.Select((pair, index) =>
                (pair.Key, Color: PairColors[index % PairColors.Length])).ToDictionary(
                    item => item.Key,
                    item => item.Color,
                    StringComparer.Ordinal);

            var items = new List<HighlightItem>();
            int sources = 0, placed = 0;
            // Every object in the document is checked, not just the selection; an object needs
            // both a match key and a part id to be drawn, so a pair id alone is not enough.
            foreach (var obj in doc.Objects)
            {
                string? key = GetMatchKey(obj.Attributes);
                string? partId = obj.Attributes.GetUserString(LayoutCommand.PartIdKey);
                if (key is null || partId is null || !pairColors.TryGetValue(key, out Color color))
                    continue;
                // A role of "source" counts as a source, a missing role or "placed" counts as
                // placed, and any other role keeps the object out of the highlight altogether.
                var role = obj.Attributes.GetUserString(LayoutCommand.RoleKey);
                if (role == "source") sources++;
                else if (role is null or "placed") placed++;
                else continue;
                items.Add(new HighlightItem(obj.Id, partId, color));
            }

            if (items.Count == 0)
            {
                RhinoApp.WriteLine(AppLocale.T("error.no_matching_pairs"));
                return Result.Failure;
            }

            // The old conduit is switched off before the new one is enabled, so only the latest
            // highlight stays on screen.
            if (_conduit is not null)
                _conduit.Enabled = false;
            _conduit = new PairHighlightConduit(doc.RuntimeSerialNumber, items) { Enabled = true };
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            RhinoApp.WriteLine(AppLocale.F("status.pairs_summary",
                ("pairs", pairs.Count),
                ("sources", sources),
                ("placed", placed)));
            return Result.Success;
        }

        public static Result ClearHighlights(RhinoDoc doc)
        {
            if (_conduit is not null)
            {
                _conduit.Enabled = false;
                _conduit = null;
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(AppLocale.T("status.pairs_cleared"));
            return Result.Success;
        }

        private static string? GetMatchKey(ObjectAttributes? attributes) =>
            attributes is null
                ? null
                : MatchKey(
                    attributes.GetUserString(LayoutCommand.PairKey),
                    attributes.GetUserString(LayoutCommand.PartIdKey));

        /// <summary>
        /// Prefixes keep pair ids and part ids apart, so pair id "7" and part id "7" never match;
        /// ("A1", "P3") gives "pair:A1", (null, "P3") gives "legacy:P3", and two blank values give
        /// null.
        /// </summary>
        internal static string? MatchKey(string? pairId, string? partId)
        {
            if (!string.IsNullOrWhiteSpace(pairId))
                return "pair:" + pairId;
            return string.IsNullOrWhiteSpace(partId) ? null : "legacy:" + partId;
        }
    }
}
