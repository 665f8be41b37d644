/*
 * Drives the toolbar installer through its non-public Main with XDG_CONFIG_HOME pointed at a fresh
 * temporary folder and the console captured, and also calls FentenoToolbarRui.Integrate directly.
 * The fixture server toolbar holds one foreign button, the third macro, and a two-tile red and
 * blue icon strip for each size. The tests check that integration adds one button, macro and icon,
 * keeps other icons' pixels and indices, repairs only on request, and refuses bad arguments or
 * foreign files. Exit code 0 pairs with an OK line, 1 with an error line.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Linq;
using FenreNo.Rhino;
using Xunit;

namespace FenreNo.Tests;

/// <summary>
/// Console.Out, Console.Error and XDG_CONFIG_HOME are process-wide, so tests that swap them must
/// not run alongside others.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection { }

/// <summary>The toolbar installer run through Program.Main, its console output read.</summary>
[Collection("Console")]
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Guid shared by the fixture's foreign toolbar item and both foreign icons.
    /// </summary>
    private const string Other = "99999999-0000-0000-0000-000000000001";
    private readonly string _home = Directory.CreateTempSubdirectory("fenreno-installer").FullName;
    /// <summary>
    /// Kept so that Dispose can restore the variable the constructor replaces.
    /// </summary>
    private readonly string? _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public InstallerTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
        Directory.Delete(_home, true);
    }

    private static (int Code, string Output) Main(params string[] args)
    {
        var (savedOut, savedError) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Main is not public, so it is found by reflection and its exit code comes back boxed;
            // Out and Error share one writer, so error lines land in Output, and the finally block
            // restores both even if Main throws.
            var main = typeof(FenreNo.ToolbarInstaller.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            return ((int)main.Invoke(null, new object[] { args })!, output.ToString());
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedError);
        }
    }

    /// <summary>A strip of square tiles of the given colours, as Base64 PNG.</summary>
    private static string Strip(int size, params Color[] tiles)
    {
        // Tile i covers columns i*size through i*size + size - 1; red then blue at size 16 gives
        // red at x 0..15 and blue from x 16.
        using var bitmap = new Bitmap(size * tiles.Length, size, PixelFormat.Format32bppArgb);
        for (int x = 0; x < bitmap.Width; x++)
            for (int y = 0; y < size; y++)
                bitmap.SetPixel(x, y, tiles[x / size]);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return Convert.ToBase64String(png.ToArray());
    }

    /// <summary>A server toolbar file: the FENTENO toolbar, its macros, and a bitmap strip per size.</summary>
    private static string ServerRui(string extraItems = "", string extraMacros = "", string thirdScript = "! _FENTENOOpen", string ownBitmap = "") =>
        new XDocument(new XElement("RhinoUI",
            new XAttribute("plug_in_guid", FentenoToolbarRui.ServerPluginGuid),
            new XElement("tool_bars", new XElement("tool_bar", new XAttribute("guid", FentenoToolbarRui.ToolbarGuid),
                new XElement("tool_bar_item", new XAttribute("guid", Other)), XElement.Parse("<x>" + extraItems + "</x>").Elements())),
            new XElement("macros",
                new XElement("macro_item", new XAttribute("guid", FentenoToolbarRui.ServerThirdMacroGuid), new XElement("script", thirdScript)),
                XElement.Parse("<x>" + extraMacros + "</x>").Elements()),
            new XElement("bitmaps", new[] { ("small_bitmap", 16), ("normal_bitmap", 24), ("large_bitmap", 32) }.Select(s =>
                new XElement(s.Item1,
                    new XElement("bitmap_item", new XAttribute("guid", Other), new XAttribute("index", "0")),
                    new XElement("bitmap_item", new XAttribute("guid", Other), new XAttribute("index", "1")),
                    XElement.Parse("<x>" + ownBitmap + "</x>").Elements(),
                    new XElement("bitmap", Strip(s.Item2, Color.Red, Color.Blue)))))))
            .ToString();

    /// <summary>
    /// The Rhino 8 plug-in folder under the config home, where --rhino8 finds the server toolbar
    /// file.
    /// </summary>
    private string ServerRuiPath() => Path.Combine(_home, "McNeel", "Rhinoceros", "8.0", "Plug-ins",
        "FENTENO (a1b2c3d4-e5f6-7890-abcd-a4c01aacc4b0)", "Fenteno.Rhino.rui");

    [Fact]
    public void StandaloneFileIsWrittenThenCurrentAndOtherNamesOrFilesAreRefused()
    {
        var path = Path.Combine(_home, "toolbar", "FenreNo.rui");

        // A second run finds the file as written and reports already-current, with the path after
        // the status.
        Assert.Equal((0, "FENTENO_STANDALONE_RUI_OK: created: " + path + "\n"), Main("--create-standalone", path));
        Assert.Equal((0, "FENTENO_STANDALONE_RUI_OK: already-current: " + path + "\n"), Main("--create-standalone", path));
        Assert.Contains("<script>! _FenreNo</script>", File.ReadAllText(path));
        Assert.Equal(1, Main("--create-standalone", Path.Combine(_home, "Other.rui")).Code);
        // A file at that path that the installer did not write is refused and left byte for byte
        // as it was.
        File.WriteAllText(path, "<RhinoUI/>");
        var refused = Main("--create-standalone", path);
        Assert.Equal(1, refused.Code);
        Assert.StartsWith("FENTENO_RUI_PATCH_ERROR: ", refused.Output);
        Assert.Equal("<RhinoUI/>", File.ReadAllText(path));
    }

    [Fact]
    public void TheServerToolbarGetsTheButtonOnceAfterTheOtherIconsKeepingTheirPixels()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ServerRuiPath())!);
        File.WriteAllText(ServerRuiPath(), ServerRui());

        Assert.Equal((0, "FENTENO_RUI_PATCH_OK_RHINO8: integrated\n"), Main("--rhino8"));
        // The flag matches regardless of case, and a run on an integrated file changes nothing.
        Assert.Equal((0, "FENTENO_RUI_PATCH_OK_RHINO8: already-current\n"), Main("--RHINO8"));

        var root = XDocument.Load(ServerRuiPath()).Root!;
        var macro = root.Descendants("macro_item").Single(m => (string?)m.Attribute("guid") == FentenoToolbarRui.MacroGuid);
        Assert.Equal("! _FenreNo", macro.Element("script")!.Value);
        // locale_1034 holds the Spanish tooltip.
        Assert.Equal("Abrir distribución de piezas y resaltado de pares", macro.Element("tooltip")!.Element("locale_1034")!.Value);
        foreach (var (name, size) in new[] { ("small_bitmap", 16), ("large_bitmap", 32) })
        {
            var section = root.Descendants(name).Single();
            // The foreign icons hold indices 0 and 1, so the new icon takes 2 and the strip grows
            // from two tiles to three. The last pixel of tile 0 must stay red and the first pixel
            // of tile 1 blue.
            Assert.Equal("2", section.Elements("bitmap_item").Single(b => (string?)b.Attribute("guid") == FentenoToolbarRui.BitmapGuid).Attribute("index")!.Value);
            using var strip = new Bitmap(new MemoryStream(Convert.FromBase64String(section.Element("bitmap")!.Value)));
            Assert.Equal(3 * size, strip.Width);
            Assert.Equal(Color.Red.ToArgb(), strip.GetPixel(size - 1, size - 1).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), strip.GetPixel(size, 0).ToArgb());
        }
    }

    [Fact]
    public void ALegacyV121FileIsRepairedOnlyWhenAsked()
    {
        var item = $"<tool_bar_item guid='{FentenoToolbarRui.ItemGuid}'/>";
        var macro = $"<macro_item guid='{FentenoToolbarRui.MacroGuid}'><script>! _FenreNo</script></macro_item>";
        var bitmap = $"<bitmap_item guid='{FentenoToolbarRui.BitmapGuid}' index='2'/>";
        Directory.CreateDirectory(Path.GetDirectoryName(ServerRuiPath())!);
        // The FenreNo item, macro and icon at index 2 already exist, but the third macro runs !
        // _FENTENOSettings; only --repair-legacy8 restores its script and text.
        File.WriteAllText(ServerRuiPath(), ServerRui(item, macro, "! _FENTENOSettings", bitmap));

        Assert.Equal((0, "FENTENO_RUI_PATCH_OK_RHINO8: integrated-and-repaired\n"), Main("--rhino8", "--repair-legacy8"));

        var third = XDocument.Load(ServerRuiPath()).Root!.Descendants("macro_item")
            .Single(m => (string?)m.Attribute("guid") == FentenoToolbarRui.ServerThirdMacroGuid);
        Assert.Equal("! _FENTENOOpen", third.Element("script")!.Value);
        Assert.Equal("FENTENO Studio", third.Element("text")!.Element("locale_1033")!.Value);
    }

    /// <summary>
    /// Rows: an unknown flag, no arguments, the legacy repair asked for with --rhino7, and --rhino7
    /// alone while the fresh home holds no toolbar file for it.
    /// </summary>
    [Theory]
    [InlineData("--rhino8", "--bogus")]
    [InlineData]
    [InlineData("--rhino7", "--repair-legacy8")]
    [InlineData("--rhino7")]
    public void BadArgumentsOrNoTargetFileExitWithAnError(params string[] args)
    {
        var (code, output) = Main(args);

        Assert.Equal(1, code);
        Assert.StartsWith("FENTENO_RUI_PATCH_ERROR: ", output);
    }

    [Fact]
    public void IntegrateRemovesDuplicatesAndMovesTheIconOffAnIndexAnotherIconUses()
    {
        var item = $"<tool_bar_item guid='{FentenoToolbarRui.ItemGuid}'/>";
        var macro = $"<macro_item guid='{FentenoToolbarRui.MacroGuid}'/>";
        // One green tile for each size, keyed by pixel size 16, 24 and 32.
        var icons = new[] { 16, 24, 32 }.ToDictionary(size => size, size => Convert.FromBase64String(Strip(size, Color.Green)));

        // The two copies each of the FenreNo item and macro must collapse to one. The FenreNo icon
        // at index 1 clashes with the foreign icon there, so it must move to the free index 2 in
        // every size section.
        var result = FentenoToolbarRui.Integrate(
            ServerRui(item + item, macro + macro, ownBitmap: $"<bitmap_item guid='{FentenoToolbarRui.BitmapGuid}' index='1'/>"), icons, false);

        var root = XDocument.Parse(result.Xml).Root!;
        Assert.True(result.Changed);
        Assert.Single(root.Descendants("tool_bar_item"), i => (string?)i.Attribute("guid") == FentenoToolbarRui.ItemGuid);
        Assert.Single(root.Descendants("macro_item"), m => (string?)m.Attribute("guid") == FentenoToolbarRui.MacroGuid);
        Assert.All(root.Descendants("bitmap_item").Where(b => (string?)b.Attribute("guid") == FentenoToolbarRui.BitmapGuid),
            b => Assert.Equal("2", (string?)b.Attribute("index")));
    }
}
