/*
 * Builds and patches Rhino toolbar RUI XML so that one toolbar button runs the "! _FenreNo" macro
 * with a Print Layout icon. CreateStandalone builds a complete document from scratch and returns
 * it only after IsStandalone accepts it. Integrate edits an existing RUI owned by the server
 * plug-in GUID instead. It can first reset a third macro, then ensures one own toolbar item, one
 * macro and one bitmap item per size, and paints the icon into each shared icon strip at a chosen
 * index without touching other tiles. The Ensure and Set helpers report whether they modified the
 * tree, and those flags are OR-ed, so input that needs no change is returned as the same string.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FenreNo.Rhino;

internal static class FentenoToolbarRui
{
    /// <summary>
    /// GUIDs are matched through GuidEquals, which trims the stored value and ignores case, so
    /// files may differ from these constants in letter case or surrounding whitespace.
    /// </summary>
    internal const string OwnPluginGuid = "FDBF34C5-75BB-4328-827B-1617C63CEF0A";
    internal const string ServerPluginGuid = "A1B2C3D4-E5F6-7890-ABCD-A4C01AACC4B0";
    internal const string ToolbarGuid = "A1B2C3D4-1234-5678-ABCD-A4C01AAC0001";
    internal const string ServerThirdMacroGuid = "A1B2C3D4-1234-5678-ABCD-A4C01AAC0030";
    internal const string ItemGuid = "44444444-4444-4444-4444-444444444444";
    internal const string MacroGuid = "A1B2C3D4-1234-5678-ABCD-A4C01AAC0040";
    internal const string BitmapGuid = "A1B2C3D4-AAAA-0001-0000-A4C01AAC0104";
    /// <summary>
    /// These four GUIDs are read only by CreateStandalone and IsStandalone. Integrate works with
    /// the server toolbar GUID instead.
    /// </summary>
    internal const string StandaloneRuiGuid = "FDBF34C5-75BB-4328-827B-1617C63CEF10";
    internal const string StandaloneGroupGuid = "FDBF34C5-75BB-4328-827B-1617C63CEF11";
    internal const string StandaloneGroupItemGuid = "FDBF34C5-75BB-4328-827B-1617C63CEF12";
    internal const string StandaloneToolbarGuid = "FDBF34C5-75BB-4328-827B-1617C63CEF13";

    /// <summary>
    /// Maps each bitmap section element to its square icon size. This order drives iteration in
    /// CreateStandalone and IsStandalone. Integrate keys a dictionary by Size, so two entries with
    /// the same size would make ToDictionary throw.
    /// </summary>
    private static readonly (string Name, int Size)[] BitmapSections =
    {
        ("small_bitmap", 16),
        ("normal_bitmap", 24),
        ("large_bitmap", 32)
    };

    /// <summary>
    /// Requires a non-empty PNG under each of the keys 16, 24 and 32. When localizedTooltips is
    /// null, EnsureMacro writes a single default tooltip under locale 1033.
    /// </summary>
    internal static string CreateStandalone(
        IReadOnlyDictionary<int, byte[]> iconPngs,
        IReadOnlyDictionary<int, string>? localizedTooltips = null)
    {
        ArgumentNullException.ThrowIfNull(iconPngs);
        var toolbar = new XElement(
            "tool_bar",
            new XAttribute("guid", StandaloneToolbarGuid),
            LocalizedElement("text", "FENTENO"));
        // The return value is ignored because every element here is new, so the helper only fills
        // in the item's attribute and children.
        EnsureToolbarItem(toolbar);

        var macros = new XElement("macros");
        EnsureMacro(macros, localizedTooltips);

        var bitmaps = new XElement("bitmaps");
        foreach (var (name, size) in BitmapSections)
        {
            // A missing or zero-length entry is rejected here. Bytes that do not decode as an
            // image fail later in LoadBitmap inside CreateStandaloneBitmapSection.
            if (!iconPngs.TryGetValue(size, out var icon) || icon.Length == 0)
            {
                throw new InvalidDataException($"Print Layout {size}px 아이콘이 없습니다.");
            }

            bitmaps.Add(CreateStandaloneBitmapSection(name, size, icon));
        }

        var groupItem = new XElement(
            "tool_bar_group_item",
            new XAttribute("guid", StandaloneGroupItemGuid),
            new XAttribute("major_version", "1"),
            new XAttribute("minor_version", "0"),
            LocalizedElement("text", "FENTENO"),
            new XElement("tool_bar_id", StandaloneToolbarGuid));
        var group = new XElement(
            "tool_bar_group",
            new XAttribute("guid", StandaloneGroupGuid),
            new XAttribute("dock_bar_guid32", "00000000-0000-0000-0000-000000000000"),
            new XAttribute("dock_bar_guid64", StandaloneGroupGuid),
            new XAttribute("active_tool_bar_group", StandaloneGroupItemGuid),
            LocalizedElement("text", "FENTENO"),
            groupItem);
        var rui = new XElement(
            "RhinoUI",
            new XAttribute("major_ver", "3"),
            new XAttribute("minor_ver", "0"),
            new XAttribute("guid", StandaloneRuiGuid),
            new XAttribute("plug_in_guid", OwnPluginGuid),
            new XAttribute("localize", "True"),
            new XAttribute("default_language_id", "1033"),
            new XAttribute("dpi_scale", "100"),
            new XElement("menus"),
            new XElement("tool_bar_groups", group),
            new XElement("tool_bars", toolbar),
            macros,
            bitmaps);
        // The serialized text is parsed again by IsStandalone, so the method never returns a
        // document that its own validator would reject.
        var xml = SerializeUtf8(new XDocument(new XDeclaration("1.0", "utf-8", null), rui));
        if (!IsStandalone(xml))
        {
            throw new InvalidDataException("생성한 standalone FENTENO RUI 자체 검증에 실패했습니다.");
        }

        return xml;
    }

    /// <summary>
    /// Returns true only when the root is RhinoUI with the standalone and own plug-in GUIDs, has
    /// exactly one standalone group pointing at the standalone toolbar, one own toolbar item, one
    /// own macro with the exact script, and an index-0 own bitmap item with a correctly sized image
    /// in every section. Malformed content yields false instead of an exception.
    /// </summary>
    internal static bool IsStandalone(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return false;
        }

        try
        {
            var root = ParseSecurely(xml).Root;
            if (root is null || root.Name.LocalName != "RhinoUI" ||
                !GuidEquals((string?)root.Attribute("guid"), StandaloneRuiGuid) ||
                !GuidEquals((string?)root.Attribute("plug_in_guid"), OwnPluginGuid))
            {
                return false;
            }

            // SingleOrDefault throws InvalidOperationException when two groups share the GUID. The
            // catch below turns that into false, so a duplicate group means the file is not
            // standalone.
            var group = root.Element("tool_bar_groups")
                ?.Elements("tool_bar_group")
                .SingleOrDefault(node => GuidEquals((string?)node.Attribute("guid"), StandaloneGroupGuid));
            var toolbar = root.Element("tool_bars")
                ?.Elements("tool_bar")
                .SingleOrDefault(node => GuidEquals((string?)node.Attribute("guid"), StandaloneToolbarGuid));
            var macros = root.Element("macros");
            var bitmaps = root.Element("bitmaps");
            if (group is null || toolbar is null || macros is null || bitmaps is null)
            {
                return false;
            }

            // This is an ordinal comparison after trimming, not GuidEquals, so the toolbar id must
            // match the constant's exact letter case.
            if (group.Descendants("tool_bar_id").SingleOrDefault()?.Value.Trim() != StandaloneToolbarGuid)
            {
                return false;
            }

            // Other toolbar items are allowed, but the own item must occur exactly once.
            if (toolbar.Elements("tool_bar_item").Count(node => GuidEquals((string?)node.Attribute("guid"), ItemGuid)) != 1)
            {
                return false;
            }

            var macro = macros.Elements("macro_item")
                .SingleOrDefault(node => GuidEquals((string?)node.Attribute("guid"), MacroGuid));
            // The script must equal "! _FenreNo" exactly after trimming. Case differences or a
            // missing macro both fail.
            if (!string.Equals(macro?.Element("script")?.Value.Trim(), "! _FenreNo", StringComparison.Ordinal))
            {
                return false;
            }

            foreach (var (name, size) in BitmapSections)
            {
                var section = bitmaps.Element(name);
                var bitmapItem = section?.Elements("bitmap_item")
                    .SingleOrDefault(node => GuidEquals((string?)node.Attribute("guid"), BitmapGuid));
                // The index must be the literal string "0". For example, "00" or " 0" fails.
                if (bitmapItem is null || (string?)bitmapItem.Attribute("index") != "0")
                {
                    return false;
                }
                // A section with no bitmap element dereferences null here. The resulting
                // NullReferenceException is one of the caught types, so it also yields false.
                using var image = LoadBitmap(Convert.FromBase64String(section!.Element("bitmap")!.Value.Trim()));
                if (image.Width != size || image.Height != size)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex) when (
            ex is InvalidDataException or InvalidOperationException or XmlException or FormatException or
            ArgumentException or NullReferenceException)
        {
            // Only the listed exception types become false. Any other exception type still
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Unlike IsStandalone, structural problems are thrown as InvalidDataException. The result
    /// carries the output XML, whether anything changed, and whether the legacy third-macro reset
    /// ran.
    /// </summary>
    internal static ToolbarIntegrationResult Integrate(
        string xml,
        IReadOnlyDictionary<int, byte[]> iconPngs,
        bool repairLegacyV121,
        IReadOnlyDictionary<int, string>? localizedTooltips = null)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidDataException("FENTENO RUI 파일이 비어 있습니다.");
        }
        ArgumentNullException.ThrowIfNull(iconPngs);

        var document = ParseSecurely(xml);
        var root = document.Root ?? throw new InvalidDataException("RUI 루트가 없습니다.");
        // Ownership must be the server plug-in GUID. A standalone file, which carries the own
        // plug-in GUID, is therefore rejected here.
        if (!string.Equals(root.Name.LocalName, "RhinoUI", StringComparison.Ordinal) ||
            !GuidEquals((string?)root.Attribute("plug_in_guid"), ServerPluginGuid))
        {
            throw new InvalidDataException("서버 FENTENO 플러그인이 소유한 RUI가 아닙니다.");
        }

        // A toolbar GUID that appears twice makes SingleOrDefault throw InvalidOperationException
        // rather than InvalidDataException.
        var toolbar = root.Element("tool_bars")
            ?.Elements("tool_bar")
            .SingleOrDefault(node => GuidEquals((string?)node.Attribute("guid"), ToolbarGuid))
            ?? throw new InvalidDataException("FENTENO 툴바를 찾지 못했습니다.");
        var macros = root.Element("macros") ?? throw new InvalidDataException("FENTENO 매크로 목록이 없습니다.");
        var bitmaps = root.Element("bitmaps") ?? throw new InvalidDataException("FENTENO 비트맵 목록이 없습니다.");
        // All three size sections must exist, or the named section is reported as missing. The
        // values feed the legacy check, the icon index choice and the per-size loop.
        var sections = BitmapSections.ToDictionary(
            entry => entry.Size,
            entry => bitmaps.Element(entry.Name)
                     ?? throw new InvalidDataException(entry.Name + " 항목이 없습니다."));
        var changed = false;
        var legacyRepairedV121 = false;

        // The repair runs only when the caller asks for it and the file has the own item, the own
        // macro, the own bitmap in every size, and a third macro whose script is "!
        // _FENTENOSettings". That macro is then reset to open Studio.
        if (repairLegacyV121 &&
            IsLegacyV121Overwrite(toolbar, macros, sections.Values))
        {
            // IsLegacyV121Overwrite has just found this macro, so FindByGuid returns it here. When
            // several macros share the GUID, only the first one is edited.
            var thirdMacro = FindByGuid(
                macros.Elements("macro_item"),
                ServerThirdMacroGuid);
            changed |= SetLocalizedValue(thirdMacro, "text", "FENTENO Studio");
            changed |= SetLocalizedValue(
                thirdMacro,
                "tooltip",
                "Open FENTENO Studio");
            changed |= SetLocalizedValue(thirdMacro, "button_text", "FENTENO");
            changed |= SetLocalizedValue(thirdMacro, "menu_text", "FENTENO");
            // The old script matched "! _FENTENOSettings", so this ordinal comparison against "!
            // _FENTENOOpen" always differs. A repair therefore always sets changed.
            changed |= SetDirectValue(thirdMacro, "script", "! _FENTENOOpen");
            legacyRepairedV121 = true;
        }

        changed |= EnsureToolbarItem(toolbar);
        changed |= EnsureMacro(macros, localizedTooltips);
        // The index is computed once, before EnsureBitmapItem rewrites any bitmap item, so all
        // three sizes receive the same index and the choice sees only the file's original indices.
        var iconIndex = ChooseIconIndex(sections.Values);
        foreach (var (size, section) in sections)
        {
            // An icon missing at a later size throws after earlier sections were already edited.
            // The document is local, so those edits are discarded with it.
            if (!iconPngs.TryGetValue(size, out var icon) || icon.Length == 0)
            {
                throw new InvalidDataException($"Print Layout {size}px 아이콘이 없습니다.");
            }
            changed |= EnsureBitmapItem(section, iconIndex);
            changed |= EnsureIconPixels(section, size, iconIndex, icon);
        }

        // Returning the input string untouched keeps the file byte-for-byte when nothing needed to
        // change.
        if (!changed)
        {
            return new ToolbarIntegrationResult(xml, false, legacyRepairedV121);
        }

        return new ToolbarIntegrationResult(
            SerializeUtf8(document),
            true,
            legacyRepairedV121);
    }

    /// <summary>
    /// A DOCTYPE makes parsing fail with XmlException, and no external resources are resolved.
    /// Whitespace is preserved so untouched parts keep their layout when SerializeUtf8 writes with
    /// Indent off.
    /// </summary>
    private static XDocument ParseSecurely(string xml)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using var reader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(reader, settings);
        return XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Produces a section with one own bitmap item at index 0 and a strip one tile wide, which is
    /// the shape IsStandalone checks for.
    /// </summary>
    private static XElement CreateStandaloneBitmapSection(string name, int size, byte[] iconPng)
    {
        using var icon = LoadAndResizeIcon(iconPng, size);
        using var output = new MemoryStream();
        icon.Save(output, ImageFormat.Png);
        return new XElement(
            name,
            new XAttribute("item_width", size),
            new XAttribute("item_height", size),
            new XElement(
                "bitmap_item",
                new XAttribute("guid", BitmapGuid),
                new XAttribute("index", "0")),
            new XElement("bitmap", Convert.ToBase64String(output.ToArray())));
    }

    /// <summary>
    /// Writes only the locale_1033 child. Other locales are never produced by this helper.
    /// </summary>
    private static XElement LocalizedElement(string name, string value)
    {
        return new XElement(name, new XElement("locale_1033", value));
    }

    /// <summary>
    /// All four conditions must hold. The script comparison trims and ignores case, so for example
    /// "! _fentenosettings " also qualifies, while a file without the own bitmap in any one section
    /// does not.
    /// </summary>
    private static bool IsLegacyV121Overwrite(
        XElement toolbar,
        XElement macros,
        IEnumerable<XElement> bitmapSections)
    {
        var hasFentenoItem = FindByGuid(
            toolbar.Elements("tool_bar_item"),
            ItemGuid) is not null;
        var hasFentenoMacro = FindByGuid(
            macros.Elements("macro_item"),
            MacroGuid) is not null;
        var hasAllFentenoBitmaps = bitmapSections.All(section => FindByGuid(
            section.Elements("bitmap_item"),
            BitmapGuid) is not null);
        var thirdMacro = FindByGuid(
            macros.Elements("macro_item"),
            ServerThirdMacroGuid);
        var thirdScript = thirdMacro?.Element("script")?.Value.Trim();
        return hasFentenoItem &&
               hasFentenoMacro &&
               hasAllFentenoBitmaps &&
               string.Equals(thirdScript, "! _FENTENOSettings", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the first item with the own GUID, removes any later duplicates, and creates an
    /// indented item when none exists. Both mouse buttons are then bound to MacroGuid.
    /// </summary>
    private static bool EnsureToolbarItem(XElement toolbar)
    {
        var matches = toolbar.Elements("tool_bar_item")
            .Where(node => GuidEquals((string?)node.Attribute("guid"), ItemGuid))
            .ToList();
        var changed = RemoveDuplicates(matches);
        XElement item;
        if (matches.Count == 0)
        {
            item = new XElement(
                "tool_bar_item",
                new XAttribute("guid", ItemGuid),
                new XAttribute("display_style_from_parent", "False"));
            AppendIndented(toolbar, item, "      ");
            changed = true;
        }
        else
        {
            item = matches[0];
        }

        changed |= SetAttribute(item, "display_style_from_parent", "False");
        changed |= SetLocalizedValue(item, "text", "Print Layout");
        changed |= SetDirectValue(item, "left_macro_id", MacroGuid);
        changed |= SetDirectValue(item, "right_macro_id", MacroGuid);
        return changed;
    }

    /// <summary>
    /// Follows the same keep-first, drop-duplicates, create-if-missing pattern as
    /// EnsureToolbarItem, then forces bitmap_id, texts and script to fixed values.
    /// </summary>
    private static bool EnsureMacro(
        XElement macros,
        IReadOnlyDictionary<int, string>? localizedTooltips)
    {
        var matches = macros.Elements("macro_item")
            .Where(node => GuidEquals((string?)node.Attribute("guid"), MacroGuid))
            .ToList();
        var changed = RemoveDuplicates(matches);
        XElement macro;
        if (matches.Count == 0)
        {
            macro = new XElement("macro_item", new XAttribute("guid", MacroGuid));
            AppendIndented(macros, macro, "    ");
            changed = true;
        }
        else
        {
            macro = matches[0];
        }

        changed |= SetAttribute(macro, "bitmap_id", BitmapGuid);
        changed |= SetLocalizedValue(macro, "text", "FenreNo");
        // A supplied dictionary replaces the default entirely. Only the locales it lists are added
        // or updated, so an existing locale_1033 survives when the dictionary lacks key 1033.
        changed |= SetLocalizedValues(
            macro,
            "tooltip",
            localizedTooltips ?? new Dictionary<int, string>
            {
                [1033] = "Open part layout and matching-pair highlighting"
            });
        changed |= SetLocalizedValue(macro, "button_text", "Print Layout");
        changed |= SetLocalizedValue(macro, "menu_text", "FenreNo");
        changed |= SetDirectValue(macro, "script", "! _FenreNo");
        return changed;
    }

    /// <summary>
    /// Collects indices from every section. Non-numeric or negative values are ignored. If the own
    /// GUID uses one single index that no foreign item uses, that index is kept. For example, own
    /// {3} and others {0,1,2} gives 3. Own {1} with others {0,1,2} gives 3, and own {2,5} gives
    /// max(other)+1. With no usable indices the result is 0.
    /// </summary>
    private static int ChooseIconIndex(IEnumerable<XElement> sections)
    {
        var otherIndices = new HashSet<int>();
        var ownIndices = new HashSet<int>();
        foreach (var section in sections)
        {
            foreach (var item in section.Elements("bitmap_item"))
            {
                if (!int.TryParse((string?)item.Attribute("index"), out var index) || index < 0)
                {
                    continue;
                }
                if (GuidEquals((string?)item.Attribute("guid"), BitmapGuid))
                {
                    ownIndices.Add(index);
                }
                else
                {
                    otherIndices.Add(index);
                }
            }
        }

        if (ownIndices.Count == 1 && !otherIndices.Contains(ownIndices.Single()))
        {
            return ownIndices.Single();
        }
        // Placing the icon after the highest foreign index means no tile referenced by another
        // item can be overwritten.
        return otherIndices.Count == 0 ? 0 : otherIndices.Max() + 1;
    }

    /// <summary>
    /// A new item is inserted before the section's bitmap element, so that element must exist. The
    /// index is then written as a decimal string whether the item is new or reused.
    /// </summary>
    private static bool EnsureBitmapItem(XElement section, int iconIndex)
    {
        var matches = section.Elements("bitmap_item")
            .Where(node => GuidEquals((string?)node.Attribute("guid"), BitmapGuid))
            .ToList();
        var changed = RemoveDuplicates(matches);
        XElement item;
        if (matches.Count == 0)
        {
            item = new XElement(
                "bitmap_item",
                new XAttribute("guid", BitmapGuid),
                new XAttribute("index", iconIndex));
            var pixels = section.Element("bitmap")
                ?? throw new InvalidDataException("RUI 비트맵 데이터가 없습니다.");
            pixels.AddBeforeSelf(new XText(Environment.NewLine + "      "), item);
            changed = true;
        }
        else
        {
            item = matches[0];
        }

        changed |= SetAttribute(item, "index", iconIndex.ToString());
        return changed;
    }

    /// <summary>
    /// The strip must be exactly size pixels tall and a positive multiple of size wide. For
    /// example, with size 24 and index 3 the required width is 96. A 72-pixel strip grows to 96,
    /// with the old tiles at x 0 to 71 and the icon at x 72 to 95.
    /// </summary>
    private static bool EnsureIconPixels(XElement section, int size, int iconIndex, byte[] iconPng)
    {
        var pixels = section.Element("bitmap")
            ?? throw new InvalidDataException($"{size}px 비트맵 데이터가 없습니다.");
        byte[] currentPng;
        try
        {
            currentPng = Convert.FromBase64String(pixels.Value.Trim());
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException($"{size}px 비트맵 Base64가 잘못되었습니다.", ex);
        }

        using var current = LoadBitmap(currentPng);
        using var icon = LoadAndResizeIcon(iconPng, size);
        if (current.Height != size || current.Width <= 0 || current.Width % size != 0)
        {
            throw new InvalidDataException(
                $"{size}px RUI 아이콘 띠 크기가 잘못되었습니다: {current.Width}x{current.Height}");
        }

        var requiredWidth = (iconIndex + 1) * size;
        // Nothing is rewritten when the strip is already wide enough and the tile matches the
        // resized icon pixel for pixel.
        if (current.Width >= requiredWidth &&
            TileEquals(current, icon, iconIndex * size))
        {
            return false;
        }

        // When the index lies past the old width plus one tile, the columns between the old strip
        // and the icon are never written by CopyPixels.
        using var strip = new Bitmap(
            Math.Max(current.Width, requiredWidth),
            size,
            PixelFormat.Format32bppArgb);
        CopyPixels(current, strip, 0);
        CopyPixels(icon, strip, iconIndex * size);
        // Every original pixel outside the own tile must survive the copy, or the section is
        // rejected rather than saved.
        if (!PixelsOutsideOwnTileEqual(current, strip, iconIndex * size, size))
        {
            throw new InvalidDataException($"{size}px 서버 FENTENO 아이콘 픽셀 보존에 실패했습니다.");
        }

        using var output = new MemoryStream();
        strip.Save(output, ImageFormat.Png);
        // The new Base64 replaces the element's whole text, including any line breaks or
        // indentation it had.
        pixels.Value = Convert.ToBase64String(output.ToArray());
        return true;
    }

    /// <summary>
    /// Copying into a new Bitmap detaches the result from the stream, which GDI+ otherwise needs
    /// kept open. That lets both the stream and the temporary image be disposed here.
    /// </summary>
    private static Bitmap LoadBitmap(byte[] png)
    {
        using var input = new MemoryStream(png, writable: false);
        using var temp = new Bitmap(input);
        return new Bitmap(temp);
    }

    /// <summary>
    /// SourceCopy replaces alpha instead of blending, and nearest-neighbour sampling keeps hard
    /// pixel edges. The caller owns and disposes the returned bitmap in both branches.
    /// </summary>
    private static Bitmap LoadAndResizeIcon(byte[] png, int size)
    {
        using var loaded = LoadBitmap(png);
        if (loaded.Width == size && loaded.Height == size)
        {
            return new Bitmap(loaded);
        }

        var resized = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(resized);
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        graphics.DrawImage(loaded, new Rectangle(0, 0, size, size));
        return resized;
    }

    /// <summary>
    /// Compares ARGB values over the icon's area. The caller ensures offsetX plus the icon width
    /// fits inside the strip.
    /// </summary>
    private static bool TileEquals(Bitmap strip, Bitmap icon, int offsetX)
    {
        for (var y = 0; y < icon.Height; ++y)
        {
            for (var x = 0; x < icon.Width; ++x)
            {
                if (strip.GetPixel(offsetX + x, y).ToArgb() != icon.GetPixel(x, y).ToArgb())
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Copies every source pixel, including transparent ones, to the same row in the destination
    /// and shifted right by offsetX.
    /// </summary>
    private static void CopyPixels(Bitmap source, Bitmap destination, int offsetX)
    {
        for (var y = 0; y < source.Height; ++y)
        {
            for (var x = 0; x < source.Width; ++x)
            {
                destination.SetPixel(offsetX + x, y, source.GetPixel(x, y));
            }
        }
    }

    /// <summary>
    /// Iterates only over the expected bitmap's area, so extra columns in actual beyond that width
    /// are not checked.
    /// </summary>
    private static bool PixelsOutsideOwnTileEqual(
        Bitmap expected,
        Bitmap actual,
        int ownTileOffsetX,
        int ownTileSize)
    {
        var ownTileEnd = ownTileOffsetX + ownTileSize;
        for (var y = 0; y < expected.Height; ++y)
        {
            for (var x = 0; x < expected.Width; ++x)
            {
                if ((x < ownTileOffsetX || x >= ownTileEnd) &&
                    expected.GetPixel(x, y).ToArgb() != actual.GetPixel(x, y).ToArgb())
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the first match only. Callers that need every match filter directly instead.
    /// </summary>
    private static XElement? FindByGuid(IEnumerable<XElement> nodes, string guid)
    {
        return nodes.FirstOrDefault(node => GuidEquals((string?)node.Attribute("guid"), guid));
    }

    /// <summary>
    /// Only the stored value is trimmed. A null stored value never equals the non-null constant.
    /// </summary>
    private static bool GuidEquals(string? left, string right)
    {
        return string.Equals(left?.Trim(), right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detaches every match after the first from the XML tree. The list still holds them, so
    /// callers read matches[0] and check Count, never iterate for survivors.
    /// </summary>
    private static bool RemoveDuplicates(IReadOnlyList<XElement> matches)
    {
        if (matches.Count < 2)
        {
            return false;
        }
        foreach (var duplicate in matches.Skip(1))
        {
            duplicate.Remove();
        }
        return true;
    }

    /// <summary>
    /// The comparison is ordinal, so a value differing only in case is rewritten and counted as a
    /// change.
    /// </summary>
    private static bool SetAttribute(XElement element, string name, string value)
    {
        var attribute = element.Attribute(name);
        if (attribute is not null && string.Equals(attribute.Value, value, StringComparison.Ordinal))
        {
            return false;
        }
        element.SetAttributeValue(name, value);
        return true;
    }

    private static bool SetLocalizedValue(XElement parent, string name, string value)
    {
        return SetLocalizedValues(parent, name, new Dictionary<int, string>
        {
            [1033] = value
        });
    }

    /// <summary>
    /// A missing element is appended at the end of the parent. Locales are handled in ascending key
    /// order, so new locale elements are appended in that order. Existing locale elements not in
    /// values are left as they are.
    /// </summary>
    private static bool SetLocalizedValues(
        XElement parent,
        string name,
        IReadOnlyDictionary<int, string> values)
    {
        var element = parent.Element(name);
        var changed = false;
        if (element is null)
        {
            element = new XElement(name);
            parent.Add(element);
            changed = true;
        }

        foreach (var (locale, expected) in values.OrderBy(static entry => entry.Key))
        {
            var localeName = $"locale_{locale}";
            var localized = element.Element(localeName);
            if (localized is null)
            {
                element.Add(new XElement(localeName, expected));
                changed = true;
            }
            else if (!string.Equals(localized.Value, expected, StringComparison.Ordinal))
            {
                localized.Value = expected;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Compares the element's full concatenated text. Assigning Value replaces all child content
    /// with one text node.
    /// </summary>
    private static bool SetDirectValue(XElement parent, string name, string value)
    {
        var element = parent.Element(name);
        if (element is not null && string.Equals(element.Value, value, StringComparison.Ordinal))
        {
            return false;
        }
        if (element is null)
        {
            parent.Add(new XElement(name, value));
        }
        else
        {
            element.Value = value;
        }
        return true;
    }

    /// <summary>
    /// Only a newline and indent are inserted before the child. The parent's closing tag follows
    /// the child without its own line break.
    /// </summary>
    private static void AppendIndented(XElement parent, XElement child, string indent)
    {
        parent.Add(new XText(Environment.NewLine + indent), child);
    }

    /// <summary>
    /// The declaration names utf-8 because the writer takes output.Encoding. Indent stays off so
    /// the whitespace nodes kept at parse time form the layout.
    /// </summary>
    private static string SerializeUtf8(XDocument document)
    {
        using var output = new Utf8StringWriter();
        using var xmlWriter = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = output.Encoding,
            Indent = false,
            OmitXmlDeclaration = false
        });
        document.Save(xmlWriter);
        xmlWriter.Flush();
        return output.ToString();
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, which would be written into the XML declaration.
    /// This override declares UTF-8 without a byte order mark instead.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }
}
