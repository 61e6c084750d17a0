/*
 * Resolves localized UI text by key: Get builds a virtual-FS resource name from the active
 * language directory and the key, loads it, and decodes the bytes before the first NUL as Latin-1.
 * Keys whose resource fails to load get an "RM: key" string, which is cached and counted until the
 * language changes.
 */
using FentaTec.Engine.Resources;

namespace FentaTec.Game.World;

/// <summary>
/// Reads localized UI text resources. The stock English data stores each resource as a NUL-terminated context-specific
/// string, so this reads full virtual-FS resources.
/// </summary>
public sealed class MenuStringTable
{
    public const string DefaultLanguageDirectory = "english";
    public static IReadOnlyList<string> LanguageNames { get; } = ["english", "german", "french", "italian", "spanish", "usa"];

    public static string GetArchiveName(string language = DefaultLanguageDirectory) => $"LOCAL:language/{language}/menusystem.res";
    public static string GetMissionArchiveName(string language = DefaultLanguageDirectory) => $"LOCAL:language/{language}/missions.res";
    /// <summary>
    /// Indices outside 0 to 5 fall back to "english"; for example, 3 gives "italian".
    /// </summary>
    public static string LanguageNameOf(int language) => language >= 0 && language < LanguageNames.Count ? LanguageNames[language] : DefaultLanguageDirectory;
    private readonly ResourceRegistry _resources;
    private readonly Dictionary<string, string> _missing = new(StringComparer.OrdinalIgnoreCase);
    private string _languageDirectory;

    public MenuStringTable(ResourceRegistry resources, string languageDirectory = DefaultLanguageDirectory)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentException.ThrowIfNullOrWhiteSpace(languageDirectory);
        _resources = resources;
        // Assigning through the property stores a normalized form, so "\english\" becomes
        // "english".
        LanguageDirectory = languageDirectory.Replace('\\', '/').Trim('/');
    }

    /// <summary>Changes the active language; missing-key fallbacks are recomputed for the new language rather than masking recovered text.</summary>
    public string LanguageDirectory
    {
        get => _languageDirectory;
        set
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            _languageDirectory = value.Replace('\\', '/').Trim('/');
            _missing.Clear();
        }
    }

    public int MissingCount => _missing.Count;
    public IReadOnlyCollection<string> MissingKeys => _missing.Keys;

    /// <summary>
    /// For example, language "english" and key "menu/title" give "LOCAL:english/menu/title".
    /// </summary>
    public string GetResourceName(string key) => $"LOCAL:{LanguageDirectory}/{key}";

    /// <summary>Returns the localized text, or the <c>RM: key</c> missing-resource form.</summary>
    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // A successful load is checked first, so a key recorded as missing returns real text once
        // its resource loads.
        if (_resources.TryLoad(GetResourceName(key), out var bytes)) return DecodeContextString(bytes.Span);
        // Missing keys are recorded so MissingCount and MissingKeys can report them.
        if (_missing.TryGetValue(key, out var fallback)) return fallback;
        fallback = "RM: " + key;
        _missing[key] = fallback;
        return fallback;
    }

    public bool Contains(string key)
        => !string.IsNullOrEmpty(key) && _resources.TryLoad(GetResourceName(key), out _);

    private static string DecodeContextString(ReadOnlySpan<byte> data)
    {
        // With no NUL byte, the whole resource is decoded.
        var end = data.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(end < 0 ? data : data[..end]);
    }
}
