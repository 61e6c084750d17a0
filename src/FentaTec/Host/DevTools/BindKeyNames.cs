using FentaTec.Input;

namespace FentaTec.Host.DevTools;

/// <summary>
/// The spelling of a key for the binding SET command.
///
/// A key is spelled as its lowercase enum name, digits as the digit itself. Parsing accepts
/// that spelling and the raw enum name, ignoring case.
/// </summary>
public static class BindKeyNames
{
	/// <summary>Keys whose enum name is not their grammar spelling.</summary>
	private static readonly Dictionary<KeyCode, string> Special = new()
	{
		[KeyCode.Zero] = "0", [KeyCode.One] = "1", [KeyCode.Two] = "2", [KeyCode.Three] = "3", [KeyCode.Four] = "4",
		[KeyCode.Five] = "5", [KeyCode.Six] = "6", [KeyCode.Seven] = "7", [KeyCode.Eight] = "8", [KeyCode.Nine] = "9",
	};

	public static string NameOf(KeyCode key)
	{
		// None has no spelling, so the empty string stands for "no key".
		if (key == KeyCode.None)
			return string.Empty;
		// Digits map to the digit itself. Every other key uses its lowercase enum name, and a
		// value with no enum name also becomes empty.
		return Special.TryGetValue(key, out string? special) ? special : Enum.GetName(key)?.ToLowerInvariant() ?? string.Empty;
	}

	/// <summary>Case-insensitive; accepts both the grammar spelling and the raw enum name.</summary>
	public static bool TryParse(string name, out KeyCode key)
	{
		key = KeyCode.None;
		// A null name is treated as empty, and surrounding whitespace is ignored. An empty or
		// blank name never parses.
		string trimmed = (name ?? string.Empty).Trim();
		return trimmed.Length != 0 && ByName.TryGetValue(trimmed, out key);
	}

	private static Dictionary<string, KeyCode> BuildReverse()
	{
		// Lookup ignores case, so "F1", "f1" and the spelling NameOf returns all reach the same
		// key.
		Dictionary<string, KeyCode> reverse = new(StringComparer.OrdinalIgnoreCase);
		foreach (KeyCode key in Enum.GetValues<KeyCode>())
		{
			if (key == KeyCode.None)
				continue;
			// TryAdd keeps the first key to claim a name. An enum alias that shares a value, or a
			// later spelling that collides with an earlier one, never replaces the first entry.
			if (Enum.GetName(key) is { } raw)
				reverse.TryAdd(raw, key);
			reverse.TryAdd(NameOf(key), key);
		}
		return reverse;
	}

	/// <summary>
	/// This is declared after Special and is built from NameOf. It relies on Special being
	/// initialised first in textual order.
	/// </summary>
	private static readonly Dictionary<string, KeyCode> ByName = BuildReverse();
}
