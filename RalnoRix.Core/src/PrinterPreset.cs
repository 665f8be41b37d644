/*
 * Reads a JSON list of printer presets into records sorted by brand and then model, ignoring case.
 * It also provides a lookup by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RalnoRix.Core;

/// <summary>프린터 프리셋 1개 (베드 치수는 mm).</summary>
public sealed record PrinterPreset(
    string Id, string Brand, string Model,
    double BedX, double BedY, double BedZ,
    string Technology)
{
    /// <summary>
    /// For example, brand A, model B and a 220 by 220 bed give "A B (220 x 220 mm)".
    /// </summary>
    public string DisplayLabel =>
        $"{Brand} {Model} ({BedX:g} x {BedY:g} mm)";
}

/// <summary>프리셋 목록 JSON을 읽는다.</summary>
public static class Presets
{
    public static List<PrinterPreset> Parse(string jsonText)
    {
        using var doc = JsonDocument.Parse(jsonText);
        // The root must be an object with a "printers" array. GetProperty throws if a required key
        // is missing, and "technology" falls back to "FDM" when absent.
        var printers = doc.RootElement.GetProperty("printers");

        return printers.EnumerateArray()
            .Select(p => new PrinterPreset(
                p.GetProperty("id").GetString()!,
                p.GetProperty("brand").GetString()!,
                p.GetProperty("model").GetString()!,
                p.GetProperty("bed_x").GetDouble(),
                p.GetProperty("bed_y").GetDouble(),
                p.GetProperty("bed_z").GetDouble(),
                p.TryGetProperty("technology", out var t) ? t.GetString()! : "FDM"))
            .OrderBy(p => p.Brand, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The id match is exact and case-sensitive. It returns the first match, or null if there is
    /// none.
    /// </summary>
    public static PrinterPreset? FindById(IEnumerable<PrinterPreset> presets, string id) =>
        presets.FirstOrDefault(p => p.Id == id);
}
