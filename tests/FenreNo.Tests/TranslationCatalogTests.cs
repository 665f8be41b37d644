/*
 * Tests a translation catalog built from per-language JSON text. It covers language-code
 * normalization, lookup that falls back from the requested language to English and then to the
 * key, and named placeholder filling. It also checks that every embedded catalog resource matches
 * the English keys and placeholders.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FenreNo.Rhino;
using Xunit;

namespace FenreNo.Tests;

public class TranslationCatalogTests
{
    /// <summary>
    /// The Spanish "blank" value is whitespace only and the "ja" text is not valid JSON, so lookups
    /// in either one reach the fallback path.
    /// </summary>
    private static readonly TranslationCatalog Catalog = new(new Dictionary<string, string>
    {
        ["en"] = """{"greeting": "Hello {name}", "only.en": "English", "blank": "Fallback"}""",
        ["es"] = """{"greeting": "Hola {name}", "blank": "  "}""",
        ["ja"] = "{ not json",
    });

    [Theory]
    [InlineData("ko-KR", "ko")]
    [InlineData("ES", "es")]
    [InlineData("ja_JP", "ja")]
    [InlineData("zh-Hans-CN", "zh-CN")]
    [InlineData("zh_CN", "zh-CN")]
    [InlineData("zh-TW", "en")]
    [InlineData("fr", "en")]
    [InlineData(" ", "en")]
    public void NormalizeMapsCodesToSupportedLanguages(string code, string expected)
    {
        // Case and separators are ignored, and Simplified Chinese forms map to zh-CN, while zh-TW,
        // fr and blank codes give en.
        Assert.Equal(expected, Catalog.Normalize(code));
    }

    [Fact]
    public void MissingBlankOrBrokenTranslationsFallBackToEnglishThenToTheKey()
    {
        Assert.Equal("English", Catalog.Get("es", "only.en"));
        Assert.Equal("Fallback", Catalog.Get("es", "blank"));
        Assert.Equal("Hello {name}", Catalog.Get("ja", "greeting"));
        Assert.Equal("no.such.key", Catalog.Get("es", "no.such.key"));
        // A blank key throws instead of falling back.
        Assert.Throws<ArgumentException>(() => Catalog.Get("en", " "));
    }

    [Fact]
    public void FormatFillsNamedPlaceholders()
    {
        Assert.Equal("Hola Ana", Catalog.Format("es-MX", "greeting", ("name", "Ana")));
        // A null argument fills its placeholder with an empty string.
        Assert.Equal("Hello ", Catalog.Format("en", "greeting", ("name", null!)));
    }

    [Fact]
    public void EveryShippedCatalogIsEmbeddedOnceAndHoldsEveryEnglishKeyWithItsPlaceholders()
    {
        var assembly = typeof(TranslationCatalog).Assembly;
        string Read(string code)
        {
            // Assert.Single fails when a language has no matching resource or has more than one.
            var name = Assert.Single(assembly.GetManifestResourceNames(), n => n.EndsWith(".i18n." + code + ".json"));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            return reader.ReadToEnd();
        }
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(Read("en"))!;
        // Sorting before joining turns "{b} {a}" into "{a},{b}", so translations may reorder
        // placeholders.
        string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\w+\}").Select(m => m.Value).Order());

        foreach (var code in TranslationCatalog.SupportedLanguageCodes)
        {
            var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(Read(code))!;
            Assert.Equal(english.Keys.Order(), catalog.Keys.Order());
            Assert.All(english, entry => Assert.Equal(Placeholders(entry.Value), Placeholders(catalog[entry.Key])));
            Assert.All(catalog.Values, text => Assert.False(string.IsNullOrWhiteSpace(text)));
        }
    }
}
