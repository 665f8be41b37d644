/*
 * Holds one string table per supported language, parsed from JSON, and resolves lookups with
 * fallback: first the requested language's value, then English, then the key itself. Language
 * codes are normalized first, so regional or underscore forms map onto a supported code and
 * anything else maps to English. Format builds on Get by replacing {name} placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FenreNo.Rhino;

public sealed class TranslationCatalog
{
    public static readonly string[] SupportedLanguageCodes = ["en", "es", "zh-CN", "ja", "ko"];
    private readonly Dictionary<string, Dictionary<string, string>> _catalogs;

    public TranslationCatalog(IReadOnlyDictionary<string, string> jsonByLanguage)
    {
        if (jsonByLanguage == null)
            throw new ArgumentNullException(nameof(jsonByLanguage));
        // Every supported code gets an entry, empty when its JSON is missing or unparsable, so
        // _catalogs["en"] in Get always exists; lookups ignore the case of the code.
        _catalogs = SupportedLanguageCodes.ToDictionary(
            code => code,
            code => jsonByLanguage.TryGetValue(code, out var json) ? ParseOrEmpty(json) : new Dictionary<string, string>(StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);
    }

    public string Normalize(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "en";
        var trimmed = (code ?? string.Empty).Trim();
        var exact = SupportedLanguageCodes.FirstOrDefault(supported => string.Equals(supported, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;
        // "en-US" and "ko_KR" reduce to their base here, and "zh-Hans-CN" becomes "zh-CN" below.
        // Codes such as "zh-TW" or "fr" end up as "en".
        var baseLanguage = trimmed.Split('-', '_')[0].ToLowerInvariant();
        if (baseLanguage is "en" or "es" or "ja" or "ko")
            return baseLanguage;
        var lowered = trimmed.ToLowerInvariant();
        if (lowered.StartsWith("zh-cn", StringComparison.Ordinal) ||
            lowered.StartsWith("zh_cn", StringComparison.Ordinal) ||
            lowered.StartsWith("zh-hans", StringComparison.Ordinal) ||
            lowered.StartsWith("zh_hans", StringComparison.Ordinal))
            return "zh-CN";
        return "en";
    }

    public string Get(string languageCode, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("번역 키가 비어 있습니다.", nameof(key));
        var normalized = Normalize(languageCode);
        // Blank values count as missing, so an empty translation falls through to English.
        if (_catalogs.TryGetValue(normalized, out var catalog) && catalog.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        if (_catalogs["en"].TryGetValue(key, out var fallback) && !string.IsNullOrWhiteSpace(fallback))
            return fallback;
        return key;
    }

    public string Format(string languageCode, string key, params (string Name, object Value)[] values)
    {
        var text = Get(languageCode, key);
        // Replaces literal "{name}" text; a null value becomes empty, and placeholders without a
        // supplied value stay in the output.
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", value?.ToString() ?? "");
        return text;
    }

    public IReadOnlyList<(string Code, string Label)> LanguageOptions()
    {
        // Each label comes from that language's own "language.name", falling back to English or
        // the key.
        return SupportedLanguageCodes
            .Select(code => (Code: code, Label: Get(code, "language.name")))
            .ToArray();
    }

    private static Dictionary<string, string> ParseOrEmpty(string json)
    {
        // A JSON "null" document, a non-string value or malformed text all yield an empty table
        // instead of an exception.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(StringComparer.Ordinal); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException) { return new Dictionary<string, string>(StringComparer.Ordinal); }
    }
}
