using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;

namespace FentaTec.Game.World;

/// <summary>
/// Names a text key the way the mission's own texts do: the resource entry
/// of that name first, read up to its first zero byte, then the menu
/// string table.
/// </summary>
public sealed class MissionStringResolver(ResourceRegistry resources, MenuStringTable menuStrings)
{
	/// <summary>
	/// Both sources are required at construction, so Get never touches a null source.
	/// </summary>
	private readonly ResourceRegistry _resources = resources ?? throw new ArgumentNullException(nameof(resources));
	private readonly MenuStringTable _menuStrings = menuStrings ?? throw new ArgumentNullException(nameof(menuStrings));

	public string Get(string? key)
	{
		// An empty or null key gives an empty string. A key missing from the resources falls back
		// to the menu table.
		return string.IsNullOrEmpty(key) ? string.Empty : TryGet(key, out string? text) ? text : _menuStrings.Get(key);
	}

	public bool TryGet(string? key, out string text)
	{
		if (!string.IsNullOrEmpty(key) && _resources.TryGetEntry(key, out ResourceEntry entry))
		{
			ReadOnlySpan<byte> data = entry.Data.Span;
			// The text ends at the first zero byte. With none, the whole entry is used.
			int end = data.IndexOf((byte)0);
			// Latin-1 maps each byte to one character, so any byte content decodes without error.
			text = System.Text.Encoding.Latin1.GetString(end < 0 ? data : data[..end]);
			return true;
		}

		text = string.Empty;
		return false;
	}
}
