/*
 * Looks up the program's own UI text by key in the string table of the chosen language. The
 * tables are JSON objects embedded from the Strings folder. Changing Language raises
 * PropertyChanged for Language and for the indexer, so bindings and subscribers follow. A key
 * missing from the table shows as the key in brackets instead of throwing.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace FftTrainer.Core;

public sealed record UiLanguage(string Code, string XmlLanguage, string SansFonts, string SerifFonts)
{
    public static UiLanguage ChineseSimplified { get; } = new("zh-CN", "zh-CN",
        "Microsoft YaHei UI, Segoe UI", "SimSun, Microsoft YaHei UI");
    public static UiLanguage English { get; } = new("en", "en-US", "Segoe UI", "Georgia, Times New Roman");
    public static IReadOnlyList<UiLanguage> All { get; } = [ChineseSimplified, English];

    /// <summary>An unknown or missing code gives Simplified Chinese, the program's first language.</summary>
    public static UiLanguage FromCode(string? code) =>
        All.FirstOrDefault(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase)) ?? ChineseSimplified;
}

public sealed class Localizer : INotifyPropertyChanged
{
    private UiLanguage language = UiLanguage.ChineseSimplified;
    private IReadOnlyDictionary<string, string> strings = Table(UiLanguage.ChineseSimplified);

    public static Localizer Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public UiLanguage Language
    {
        get => language;
        set
        {
            if (value == language) return;
            strings = Table(value);
            language = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public string this[string key] => strings.TryGetValue(key, out var text) ? text : $"[{key}]";

    public static string T(string key) => Instance[key];

    public static string F(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    private static IReadOnlyDictionary<string, string> Table(UiLanguage language)
    {
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream($"FftTrainer.Core.Strings.{language.Code}.json");
        return stream is null ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
