/*
 * Looks up mission text by key, first as a resource entry and otherwise in the menu string table.
 */
using System.Text;
using GarnoVik.Engine.Resources;

namespace GarnoVik.Game.World;

public sealed class MissionStringResolver
{
    private readonly ResourceRegistry _resources;

    private readonly MenuStringTable _menuStrings;

    public MissionStringResolver(ResourceRegistry resources, MenuStringTable menuStrings)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(menuStrings);
        _resources = resources;
        _menuStrings = menuStrings;
    }

    public string Get(string key)
    {
        // A null or empty key yields empty text without consulting either table.
        if (string.IsNullOrEmpty(key))
            return string.Empty;
        return TryGet(key, out string? text) ? text : _menuStrings.Get(key);
    }

    public bool TryGet(string key, out string text)
    {
        if (!string.IsNullOrEmpty(key) && _resources.TryGetEntry(key, out ResourceEntry entry))
        {
            ReadOnlySpan<byte> payload = entry.Data.Span;
            // The payload may be zero-terminated. Without a zero byte the whole payload is the
            // text; bytes 'H','i',0,'x' give "Hi".
            int terminator = payload.IndexOf((byte)0);
            text = Encoding.Latin1.GetString(terminator < 0 ? payload : payload[..terminator]);
            return true;
        }
        // The out text is empty on a miss, so Get falls through to the menu strings.
        text = string.Empty;
        return false;
    }
}
