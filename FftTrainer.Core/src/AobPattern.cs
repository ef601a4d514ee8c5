/*
 * Parses a whitespace-separated hex byte pattern, where "?" or "??" is a wildcard, and tests or
 * searches byte spans for it. FindFirst and FindAll slide Matches over every start offset at which
 * the whole pattern fits.
 */
using System.Globalization;

namespace FftTrainer.Core;

public sealed class AobPattern
{
    private readonly byte?[] bytes;

    public int Length => bytes.Length;

    public AobPattern(string text)
    {
        // Each wildcard token becomes null. Any other token must be two characters and parse as
        // hex, or a FormatException is thrown. For example, "48 8B ?? 05" gives [0x48, 0x8B, null,
        // 0x05].
        bytes = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(token => token is "?" or "??" ? (byte?)null : token.Length != 2 ? throw new FormatException("Pattern bytes must be two hexadecimal digits or ??.") : byte.Parse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        if (bytes.Length == 0) throw new FormatException("Pattern cannot be empty.");
    }

    public bool Matches(ReadOnlySpan<byte> data)
    {
        // Shorter data cannot hold the full pattern, so Matches never reads past the span.
        if (data.Length < Length) return false;
        // Null entries match any byte.
        for (var i = 0; i < Length; i++) if (bytes[i] is { } value && data[i] != value) return false;
        return true;
    }

    public int FindFirst(ReadOnlySpan<byte> data)
    {
        // If data is shorter than the pattern, the bound is negative and the loop does not run.
        for (var i = 0; i <= data.Length - Length; i++) if (Matches(data[i..])) return i;
        return -1;
    }

    public IReadOnlyList<int> FindAll(ReadOnlySpan<byte> data)
    {
        var hits = new List<int>();
        for (var i = 0; i <= data.Length - Length; i++) if (Matches(data[i..])) hits.Add(i);
        return hits;
    }
}
