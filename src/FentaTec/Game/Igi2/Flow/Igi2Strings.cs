namespace FentaTec.Game.Igi2.Flow;

using System.Diagnostics.CodeAnalysis;
using System.Text;
using FentaTec.Engine.Resources;

/// <summary>The strings shipped in the campaign's <c>messages.res</c> archives, resolved by key through the resource registry.</summary>
public sealed class Igi2Strings
{
    private readonly string? _language; private readonly ResourceRegistry _resources;

    public Igi2Strings(ResourceRegistry resources, string? language = null) { _language = language; _resources = resources ?? throw new ArgumentNullException(nameof(resources)); }

    /// <summary>The language's archives in the order the campaign opens them: mission messages, objectives, computer strings.</summary>
    public static IReadOnlyList<string> Archives(string language) => ["LOCAL:language/" + language + "/messages.res", "LOCAL:language/" + language + "/objectives.res", "LOCAL:language/" + language + "/computer.res"];

    /// <summary>Looks a key up; the key itself stands for a string no loaded archive carries.</summary>
    public string Get(string key)
        => TryGet(key, out var text) ? text : key;

    /// <summary>Looks a key up, globally first, then in the language's directory; the text is read as Latin-1 up to its first zero byte.</summary>
    public bool TryGet(string key, [NotNullWhen(true)] out string? text)
    {
        ArgumentNullException.ThrowIfNull(key);

        // A global entry wins over a language entry of the same key; the language falls back to
        // LanguageCVars.Directory when none was given.
        if (_resources.TryGetEntry("GLOBAL:" + key, out var entry) || _resources.TryGetEntry("LOCAL:" + (_language ?? LanguageCVars.Directory) + "/" + key, out entry))
        {
            var buffer = entry.Data.Span;
            var terminator = buffer.IndexOf((byte)0);
            // Latin-1 maps each byte to one character, so no byte is rejected; a missing
            // terminator takes the whole entry.
            text = Encoding.Latin1.GetString(terminator >= 0 ? buffer[..terminator] : buffer);
            return true;
        }

        text = null;
        return false;
    }

    /// <summary><c>TIGI2WeaponHandling::GetWeaponShortNameString</c>: the weapon's short name, else its long string, else the name itself.</summary>
    public string WeaponShortName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The short name is tried first, so a weapon with both strings shows the short one.
        return TryGet("weapons/strings/short/" + name, out var text) || TryGet("weapons/strings/" + name, out text) ? text : name;
    }
}
