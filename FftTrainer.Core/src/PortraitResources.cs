/*
 * Loads portrait mappings from portraits.json under two roots, the executable's assets folder and
 * then local app data, and resolves a unit identity to existing face and job illustration files.
 * Parse keeps only entries with 0x-prefixed hex codes and a known gender. Resolve checks matching
 * entries in load order, and for each asset the first file that exists wins. An unmapped identity
 * with a code below 128 falls back to a face file name built from its code. Each accepted path is
 * a single .png name directly under root/folder.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FftTrainer.Core;

public sealed record PortraitIdentity(byte CharacterCode, byte JobId, string Gender);
public sealed record PortraitPaths(string? Face, string? JobIllustration);

public sealed class PortraitCatalog
{
    private readonly List<string> roots = [];
    private readonly List<(PortraitIdentity Identity, string Root, string? Face, string? JobIllustration)> mappings = [];

    public static PortraitCatalog Load(string executableDirectory, string localAppData, Func<string, string>? readText = null)
    {
        readText ??= File.ReadAllText;
        var catalog = new PortraitCatalog();
        foreach (var root in new[] {
            Path.Combine(executableDirectory, "assets", "portraits"),
            Path.Combine(localAppData, "FftTrainer", "portraits") })
        {
            // The root is recorded even when its JSON fails, so the face fallback in Resolve still
            // searches it.
            catalog.roots.Add(root);
            // A missing, unreadable or malformed file adds no mappings, while other exception
            // types still propagate.
            try { catalog.Parse(readText(Path.Combine(root, "portraits.json")), root); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            { } // 资源不存在是合理缺省，本身损坏则保留固有头像
        }
        return catalog;
    }

    private void Parse(string json, string root)
    {
        using var document = JsonDocument.Parse(json);
        // A non-object root or a missing or non-array rosterMappings adds nothing and raises no
        // error.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("rosterMappings", out var entries) ||
            entries.ValueKind != JsonValueKind.Array) return;
        foreach (var entry in entries.EnumerateArray())
        {
            var code = Text(entry, "characterCode");
            var job = Text(entry, "jobId");
            var gender = Text(entry, "gender");
            // Entries with bad codes or another gender are skipped silently.
            if (!HexByte(code, out var characterCode) || !HexByte(job, out var jobId) ||
                gender is not ("male" or "female" or "monster")) continue;
            mappings.Add((new PortraitIdentity(characterCode, jobId, gender), root, Text(entry, "face"), Text(entry, "jobIllustration")));
        }
    }

    private static string? Text(JsonElement entry, string key)
        => entry.ValueKind == JsonValueKind.Object &&
           entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
           ? value.GetString() : null;

    private static bool HexByte(string? value, out byte result)
    {
        result = 0;
        // "0x1F" parses to 31; "1F" without the prefix, and values above 0xFF, are rejected.
        return value?.StartsWith("0x", StringComparison.OrdinalIgnoreCase) == true &&
               byte.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
    }

    public PortraitPaths Resolve(PortraitIdentity identity, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string? face = null, job = null;
        var mapped = false;
        // Record equality compares all three fields; entries from both roots can match, and a
        // later entry fills an asset only if an earlier one's file was missing.
        foreach (var entry in mappings.Where(entry => entry.Identity == identity))
        {
            mapped = true;
            if (face is null) face = AssetPath(entry.Root, entry.Face, identity.Gender == "monster" ? "monster" : "face", exists);
            if (job is null) job = AssetPath(entry.Root, entry.JobIllustration, "job", exists);
        }
        // 官方名册已经映射但对应资产缺失时，显示无头像，不借用另一性别或职业的固有头像
        if (!mapped && identity.CharacterCode < 128) foreach (var root in roots)
            if (face is null) face = AssetPath(root, $"face/wldface_{identity.CharacterCode:000}_08_uitx.png", "face", exists);
        return new(face, job);
    }

    private static string? AssetPath(string root, string? relative, string folder, Func<string, bool> exists)
    {
        if (relative is null) return null;
        // After backslashes become slashes, the path must be exactly the expected folder plus a
        // valid file name ending in .png; anything deeper or under another folder gives null.
        var segments = relative.Replace('\\', '/').Split('/');
        if (segments.Length != 2 || segments[0] != folder ||
            segments[1].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !segments[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return null;
        var path = Path.Combine(root, folder, segments[1]);
        return exists(path) ? path : null;
    }
}
