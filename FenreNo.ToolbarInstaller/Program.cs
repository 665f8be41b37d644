/*
 * Command-line tool that either writes a standalone FenreNo.rui or merges the toolbar into the
 * existing Fenteno.Rhino.rui for the Rhino 7 and/or Rhino 8 AppData plug-in folders. Main picks
 * the mode from the first argument. In patch mode it parses the targets, refuses to run while
 * Rhino is open, then resolves and validates each target's RUI path before handing its text to
 * FentenoToolbarRui.Integrate. Both modes load the embedded icons and tooltips and write through
 * WriteAllTextAtomic. Any exception becomes one tagged line on stderr and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FenreNo.Rhino;

namespace FenreNo.ToolbarInstaller;

internal static class Program
{
    /// <summary>
    /// Upper size limit for a RUI that PatchRui will read: 20 * 1024 * 1024 = 20,971,520 bytes.
    /// </summary>
    private const long MaxRuiBytes = 20 * 1024 * 1024;
    private const string ServerPluginFolder = "FENTENO (a1b2c3d4-e5f6-7890-abcd-a4c01aacc4b0)";
    private const string ServerRuiFileName = "Fenteno.Rhino.rui";

    private static int Main(string[] args)
    {
        try
        {
            // The standalone flag is matched case-insensitively only as the first argument; that
            // mode needs exactly one more argument and returns before the Rhino process check.
            if (args.Length != 0 && string.Equals(args[0], "--create-standalone", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length != 2)
                    throw new ArgumentException("--create-standalone 뒤에 FenreNo.rui 출력 경로가 필요합니다.");
                CreateStandalone(args[1]);
                return 0;
            }

            // Targets are patched in order, so a failure on Rhino 7 stops before Rhino 8 is
            // touched, while a file already rewritten stays rewritten.
            var targets = ParseTargets(args);
            EnsureRhinoIsClosed();
            foreach (var target in targets)
                PatchRui(GetValidatedServerRuiPath(target.VersionFolder), target);
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("FENTENO_RUI_PATCH_ERROR: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Writes only when the file is missing or its text differs, so a rerun with the same assets
    /// prints already-current. The name check ignores case: out/fenreno.RUI passes, out/Other.rui
    /// does not.
    /// </summary>
    private static void CreateStandalone(string outputPath)
    {
        var fullPath = Path.GetFullPath(outputPath);
        if (!string.Equals(Path.GetFileName(fullPath), "FenreNo.rui", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("standalone RUI 파일명은 FenreNo.rui여야 합니다.");
        // Creates any missing parent folders; GetDirectoryName returns null only for a root path.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new DirectoryNotFoundException("standalone RUI 출력 폴더가 없습니다."));

        var desired = FentenoToolbarRui.CreateStandalone(LoadToolbarIcons(), LoadToolbarTooltips());
        if (File.Exists(fullPath))
        {
            var current = File.ReadAllText(fullPath, Encoding.UTF8);
            // An existing file is overwritten only if it already looks like a standalone FenreNo
            // file; any other file at that path stops the run.
            if (!FentenoToolbarRui.IsStandalone(current))
                throw new InvalidDataException("기존 출력 RUI가 FenreNo 소유가 아닙니다.");
            // Ordinal comparison, so any difference, even in line endings, causes a rewrite.
            if (string.Equals(current, desired, StringComparison.Ordinal))
            {
                Console.WriteLine("FENTENO_STANDALONE_RUI_OK: already-current: " + fullPath);
                return;
            }
        }

        WriteAllTextAtomic(fullPath, desired);
        Console.WriteLine("FENTENO_STANDALONE_RUI_OK: created: " + fullPath);
    }

    /// <summary>
    /// Every argument must be one of the three flags, case-insensitive, and a repeated flag just
    /// sets it again. Output order is fixed: "--rhino8 --rhino7" still yields Rhino 7, then Rhino
    /// 8. Legacy repair is attached only to the Rhino 8 target, hence the check that --rhino8 is
    /// present.
    /// </summary>
    private static IReadOnlyList<RhinoTarget> ParseTargets(IReadOnlyCollection<string> args)
    {
        var rhino7 = false;
        var rhino8 = false;
        var repairLegacy8 = false;
        foreach (var arg in args)
        {
            switch (arg.ToLowerInvariant())
            {
                case "--rhino7": rhino7 = true; break;
                case "--rhino8": rhino8 = true; break;
                case "--repair-legacy8": repairLegacy8 = true; break;
                default: throw new ArgumentException("알 수 없는 설치 대상 인수입니다: " + arg);
            }
        }

        if (!rhino7 && !rhino8)
            throw new ArgumentException("Rhino 7 또는 Rhino 8 설치 대상을 지정해야 합니다.");
        if (repairLegacy8 && !rhino8)
            throw new ArgumentException("Rhino 8 대상 없이 Rhino 8 레거시 복구를 요청했습니다.");

        var targets = new List<RhinoTarget>();
        if (rhino7) targets.Add(new RhinoTarget("7", "7.0", false));
        if (rhino8) targets.Add(new RhinoTarget("8", "8.0", repairLegacy8));
        return targets;
    }

    /// <summary>
    /// Matches any process named Rhino regardless of version, so one open instance blocks both
    /// targets. The Process objects are disposed in finally, even when the exception is thrown.
    /// </summary>
    private static void EnsureRhinoIsClosed()
    {
        var processes = Process.GetProcessesByName("Rhino");
        try
        {
            if (processes.Length > 0)
                throw new InvalidOperationException("Rhino 7/8이 실행 중입니다. Rhino를 완전히 종료한 뒤 다시 설치해 주세요.");
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// Builds AppData/.../Rhinoceros/&lt;version&gt;/Plug-ins/&lt;plug-in
    /// folder&gt;/Fenteno.Rhino.rui and normalizes it with GetFullPath. It then confirms that the
    /// result still lies under Plug-ins and still ends in the expected file name.
    /// </summary>
    private static string GetValidatedServerRuiPath(string versionFolder)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
            throw new DirectoryNotFoundException("Windows AppData 경로를 찾지 못했습니다.");
        var pluginsRoot = Path.GetFullPath(Path.Combine(appData, "McNeel", "Rhinoceros", versionFolder, "Plug-ins"));
        var pluginFolder = Path.GetFullPath(Path.Combine(pluginsRoot, ServerPluginFolder));
        var ruiPath = Path.GetFullPath(Path.Combine(pluginFolder, ServerRuiFileName));
        var relative = Path.GetRelativePath(pluginsRoot, ruiPath);
        // A relative path starting with .. means the file resolved outside pluginsRoot. A rooted
        // result means the two paths share no common root, for example different drives.
        if (Path.IsPathRooted(relative) || relative.StartsWith("..", StringComparison.Ordinal)
            || !string.Equals(Path.GetFileName(ruiPath), ServerRuiFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("FENTENO RUI 경로 검증에 실패했습니다.");
        }
        return ruiPath;
    }

    /// <summary>
    /// Only edits an existing file and never creates one. Empty files and files over MaxRuiBytes
    /// are rejected before reading. If Integrate reports no change, nothing is written.
    /// </summary>
    private static void PatchRui(string ruiPath, RhinoTarget target)
    {
        if (!File.Exists(ruiPath))
            throw new FileNotFoundException("통합 대상으로 선택된 FENTENO RUI가 설치 중 사라졌습니다.", ruiPath);

        var info = new FileInfo(ruiPath);
        if (info.Length <= 0 || info.Length > MaxRuiBytes)
            throw new InvalidDataException($"FENTENO RUI 크기가 허용 범위를 벗어났습니다: {info.Length} bytes");

        // ReadAllText drops a UTF-8 BOM and the write uses UTF-8 without one, so a file that had a
        // BOM loses it when rewritten.
        var original = File.ReadAllText(ruiPath, Encoding.UTF8);
        // Icons and tooltips are loaded again from the assembly for each target, not cached.
        var result = FentenoToolbarRui.Integrate(original, LoadToolbarIcons(), target.RepairLegacyV121, LoadToolbarTooltips());
        if (!result.Changed)
        {
            Console.WriteLine($"FENTENO_RUI_PATCH_OK_RHINO{target.Major}: already-current");
            return;
        }

        WriteAllTextAtomic(ruiPath, result.Xml);
        Console.WriteLine(result.RepairedLegacyServerMacro
            ? $"FENTENO_RUI_PATCH_OK_RHINO{target.Major}: integrated-and-repaired"
            : $"FENTENO_RUI_PATCH_OK_RHINO{target.Major}: integrated");
    }

    /// <summary>
    /// Returns PNG bytes keyed by pixel size. Each size must match exactly one resource ending in
    /// layout_&lt;size&gt;.png: zero matches raise InvalidDataException, and two make
    /// SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private static IReadOnlyDictionary<int, byte[]> LoadToolbarIcons()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resources = assembly.GetManifestResourceNames();
        var result = new Dictionary<int, byte[]>();
        foreach (var size in new[] { 16, 24, 32 })
        {
            var suffix = $"layout_{size}.png";
            var resource = resources.SingleOrDefault(resource => resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("내장된 " + suffix + " 아이콘을 찾지 못했습니다.");
            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidDataException(suffix + " 아이콘을 열지 못했습니다.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            result[size] = memory.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Returns the command.status text from each embedded i18n JSON catalog, keyed by the number
    /// paired with its culture code. All five catalogs must exist, be unique by suffix and hold a
    /// non-blank string, or the run fails. The key is read as a literal root property named
    /// "command.status", not as a nested path.
    /// </summary>
    private static IReadOnlyDictionary<int, string> LoadToolbarTooltips()
    {
        var cultures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = 1033,
            ["es"] = 1034,
            ["zh-CN"] = 2052,
            ["ja"] = 1041,
            ["ko"] = 1042
        };
        var assembly = Assembly.GetExecutingAssembly();
        var resources = assembly.GetManifestResourceNames();
        var result = new Dictionary<int, string>();
        foreach (var (culture, lcid) in cultures)
        {
            var suffix = ".i18n." + culture + ".json";
            var resource = resources.SingleOrDefault(resource => resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("내장된 " + culture + " 번역 카탈로그를 찾지 못했습니다.");
            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidDataException(culture + " 번역 카탈로그를 열지 못했습니다.");
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("command.status", out var status)
                || status.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(status.GetString()))
            {
                throw new InvalidDataException(culture + " command.status 번역이 없습니다.");
            }
            result[lcid] = status.GetString()!;
        }
        return result;
    }

    /// <summary>
    /// Writes a dot-prefixed temp file beside the target, forces it to disk, then swaps it in with
    /// File.Replace, or File.Move when the target is absent. The target is therefore only ever
    /// changed by a fully written file. The GUID suffix keeps names unique, and CreateNew fails
    /// rather than reuse an existing file.
    /// </summary>
    private static void WriteAllTextAtomic(string targetPath, string contents)
    {
        var directory = Path.GetDirectoryName(targetPath)
            ?? throw new DirectoryNotFoundException("FENTENO RUI 폴더를 찾지 못했습니다.");
        var suffix = Guid.NewGuid().ToString("N");
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.{suffix}.tmp");
        var backupPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.{suffix}.bak");
        var replaced = false;
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                // StreamWriter.Flush only pushes text into the FileStream; Flush(true) also
                // commits it to disk before the swap.
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(targetPath))
                File.Replace(tempPath, targetPath, backupPath, true);
            else
                File.Move(tempPath, targetPath);
            replaced = true;
        }
        finally
        {
            // The temp file is always cleaned up. The backup is deleted only after a completed
            // swap and is kept otherwise.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            if (replaced && File.Exists(backupPath))
                File.Delete(backupPath);
        }
    }

    /// <summary>
    /// Major appears in the output tags, VersionFolder names the AppData version folder, and
    /// RepairLegacyV121 is passed to Integrate.
    /// </summary>
    private readonly record struct RhinoTarget(string Major, string VersionFolder, bool RepairLegacyV121);
}
