/*
 * Runs the RhinoHost program as a separate dotnet process for each scenario. A whole session of
 * command lines and dialog answers is fed on standard input, and the console output is checked,
 * often after a List command whose lines Listed parses back into objects. Each run writes the
 * model into a temporary home that is also XDG_CONFIG_HOME, so settings saved by one run are seen
 * by later runs of the same test. Dialog answers are control numbers as ConsoleDialog prints them,
 * so renumbering the dialog's controls breaks these inputs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreNo.Tests;

/// <summary>Each job run from the stand-in Rhino host, fed typed lines, its output read.</summary>
public class HostTests : IDisposable
{
    /// <summary>
    /// A brep turned 30 degrees about Z, an extrusion, a mesh, and an open mesh without a top face,
    /// which the layout skips as not closed.
    /// </summary>
    private const string Model = """
        brep 0,0,0 120,40,10 30
        extrusion 200,0,0 260,60,25
        mesh 300,0,5 340,20,15
        open-mesh 100,200,0 140,240,20
        """;

    private readonly string _home = Directory.CreateTempSubdirectory("fenreno-host").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    private static string StubsFolder()
    {
        // Walks up from the test output folder to the first ancestor holding stubs/xdg-open; that
        // stubs folder goes on PATH so the host finds that xdg-open.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    private string Run(string input, string model = Model, string? path = null, string? lang = null)
    {
        var modelPath = Path.Combine(_home, "model.txt");
        File.WriteAllText(modelPath, model);
        // The runtime directory is dotnet/shared/Microsoft.NETCore.App/<version>, so three levels
        // up is the dotnet root with its launcher.
        var dotnet = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../../../dotnet"));
        var start = new ProcessStartInfo(dotnet, new[] { Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"), modelPath })
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = _home;
        // A given path replaces PATH entirely, for example with the home folder, where no xdg-open
        // exists.
        start.Environment["PATH"] = path ?? StubsFolder() + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["LANG"] = lang ?? "C.UTF-8";
        // LC_ALL would override LANG, so it is removed to let the lang argument choose the host's
        // language; C.UTF-8 gives English labels.
        start.Environment.Remove("LC_ALL");
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard output is drained asynchronously while standard error is read to its end, so
        // neither pipe can fill up and block the host.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal("", error);
        return output.Result;
    }

    private record ListedObject(int Number, string Kind, string Layer, double[] Box, string Groups, Dictionary<string, string> Strings);

    /// <summary>
    /// Parses lines such as #N kind layer=L box=x0,y0,z0 .. x1,y1,z1, then an optional quoted text
    /// with its height, optional groups and key=value strings; the two corners become one
    /// six-number Box.
    /// </summary>
    private static List<ListedObject> Listed(string output) =>
        Regex.Matches(output, @"^#(\d+) (\w+) layer=(\S+) box=(\S+) \.\. (\S+)(?: ""[^""]*"" h=\S+)?(?: groups=(\S+))?((?: \w+=\S+)*)$", RegexOptions.Multiline)
            .Select(m => new ListedObject(int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Value,
                (m.Groups[4].Value + "," + m.Groups[5].Value).Split(',').Select(double.Parse).ToArray(), m.Groups[6].Value,
                m.Groups[7].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1])))
            .ToList();

    [Fact]
    public void LayoutPlacesSquaredCopiesOnBedsWithLabelsAndPairStrings()
    {
        // Runs FenreNo, clicks control 29, picks all objects and answers the next prompt with an
        // empty line, which leaves the bed at the origin, as its 0..230 box shows.
        var output = Run("FenreNo\n29\nall\n\nList\n");

        Assert.Contains("1 open object(s) skipped; only closed solids are laid out", output);
        Assert.Contains("3 parts placed on 1 bed(s) of 230 x 230", output);
        var objects = Listed(output);
        var bed = Assert.Single(objects, o => o.Layer == "FenreNo::Beds");
        Assert.Equal(new[] { 0.0, 0, 0, 230, 230, 0 }, bed.Box);
        var copies = objects.Where(o => o.Layer == "FenreNo::Parts").ToList();
        Assert.Equal(3, copies.Count);
        foreach (var copy in copies)
        {
            // Every copy lies within the 230 x 230 bed and rests on z = 0.
            Assert.True(copy.Box[0] >= 0 && copy.Box[1] >= 0 && copy.Box[2] == 0 && copy.Box[3] <= 230 && copy.Box[4] <= 230);
            var source = Assert.Single(objects, o => o.Strings.GetValueOrDefault("fenteno_role") == "source" && o.Strings["fenteno_part_id"] == copy.Strings["fenteno_part_id"]);
            Assert.Equal(source.Strings["fenteno_pair_id"], copy.Strings["fenteno_pair_id"]);
            var label = Assert.Single(objects, o => o.Layer == "FenreNo::Labels" && o.Groups == copy.Groups);
            Assert.Equal("placed_label", label.Strings["fenteno_role"]);
        }
        // The brep turned 30 degrees comes out square to the axes: 120 x 40 in one turn or the other.
        var turned = copies.Single(c => c.Strings["fenteno_part_id"] == "0");
        // The 120 x 40 box turned 30 degrees would span about 123.9 x 94.6; squared to the axes it
        // spans exactly 120 x 40.
        Assert.Equal(new[] { 40.0, 120 }, new[] { turned.Box[3] - turned.Box[0], turned.Box[4] - turned.Box[1] }.Order().Select(v => Math.Round(v, 6)));
        Assert.Equal(3, objects.Count(o => o.Layer == "FenreNo::SourceLabels"));
        Assert.Empty(objects.Single(o => o.Number == 4).Strings);
    }

    [Fact]
    public void APrinterPresetLocksTheBedSizeThatTheLayoutUses()
    {
        // 8=prusa-mk4 picks a preset by key and 8=0 goes back to item 0, unlocking the steppers.
        // Picking the preset again locks them, so 10=100 is refused, and 1000,0 puts the bed at x
        // = 1000.
        var output = Run("FenreNo\n8=prusa-mk4\n8=0\n8=prusa-mk4\n10=100\n29\nall\n1000,0\nList\n");

        Assert.Contains(" 10. stepper 250 (locked)", output);
        Assert.Contains(" 12. stepper 210 (locked)", output);
        Assert.Contains(" 10. stepper 250\n", output);
        Assert.Contains("Control 10 does not take that", output);
        Assert.Contains("3 parts placed on 1 bed(s) of 250 x 210", output);
        Assert.Equal(new[] { 1000.0, 0, 0, 1250, 210, 0 }, Listed(output).Single(o => o.Layer == "FenreNo::Beds").Box);
    }

    [Fact]
    public void PairsAreHighlightedInOneColourAndCleared()
    {
        // Lays out all objects, then in new dialogs clicks 32 after picking object 1, asks
        // FentenoFindPart about object 4, clicks 33, and finally lays out object 2 alone.
        var output = Run("FenreNo\n29\nall\n\nFenreNo\n32\n1\nFentenoFindPart\n4\nFenreNo\n33\nFenreNo\n29\n2\n\n");

        var display = Regex.Matches(output, @"^\[display\] (.*)$", RegexOptions.Multiline).Select(m => m.Value).ToList();
        Assert.Equal(2, display.Count(l => l.Contains("brep wires") && l.EndsWith("rgb(229,57,53)")));
        Assert.Equal(2, display.Count(l => l.Contains("dot \"0\"")));
        // Two red brep wires and two dots for part 0, one each for the source and its copy, make
        // six display lines in all.
        Assert.Equal(6, display.Count);
        Assert.Contains("1 pair(s) highlighted: 1 source(s), 1 placed copy(ies)", output);
        Assert.Contains("The selection has no FenreNo part number.", output);
        var cleared = output.IndexOf("Pair highlights cleared", StringComparison.Ordinal);
        Assert.True(cleared > 0);
        Assert.DoesNotContain("[display]", output[cleared..]);
        Assert.Contains("1 parts placed", output[cleared..]);
    }

    [Fact]
    public void TheChosenLanguageRelabelsDialogAndCommandLineAndIsReadBackAfterARestart()
    {
        // 4=ja switches language with the dialog open, so it prints first in English and then in
        // Japanese. The restart reads the saved setting from the shared home; once that file is
        // deleted, the host's es_ES locale decides.
        var switched = Run("FenreNo\n4=ja\n29\n\n");
        var restarted = Run("FenreNo\n");
        File.Delete(Path.Combine(_home, "RhinoHost", "FenreNo.Rhino.settings"));
        var hostLanguage = Run("FenreNo\n", lang: "es_ES.UTF-8");

        Assert.Contains("29. button \"Run layout\"", switched);
        Assert.Contains("29. button \"配置を実行\"", switched);
        Assert.Contains("配置する閉じたソリッドを選択: ", switched);
        Assert.Contains("29. button \"配置を実行\"", restarted);
        Assert.Contains("29. button \"Ejecutar distribución\"", hostLanguage);
    }

    [Fact]
    public void TheFooterLinkOpensTheStudioAddressOrReportsWhyNot()
    {
        // With the stubs folder on PATH, xdg-open there echoes the address; with only the home
        // folder on PATH the opener is missing and the failure is reported.
        Assert.Contains("xdg-open: https://studio.example", Run("FenreNo\n36\n34\n"));
        Assert.Contains("Could not open https://studio.example: ", Run("FenreNo\n36\n34\n", path: _home));
    }

    [Fact]
    public void NoClosedSolidsOnlyFlatPartsAndTooBigAMarginAreReported()
    {
        // The first pick must yield no closed solid, and the second a brep 0 wide in X. A 150 bed
        // with 80 on control 17 is refused at control 29, and the dialog is printed again.
        var output = Run("FenreNo\n29\n2\nFenreNo\n29\n1\n\nFenreNo\n10=150\n17=80\n29\n34\n",
            "brep 0,0,0 0,20,10\nopen-mesh 10,10,0 20,20,5\n");

        Assert.Contains("No closed solids were selected.", output);
        Assert.Contains("No part has a usable XY footprint.", output);
        var invalid = output.IndexOf("Invalid settings:", StringComparison.Ordinal);
        Assert.True(invalid > 0);
        Assert.Contains("29. button \"Run layout\"", output[invalid..]);
    }
}
