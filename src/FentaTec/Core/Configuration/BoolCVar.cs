/*
 * Trims the text, matches it case-insensitively against fixed true and false word lists, and
 * writes values back as "1" or "0", so " Yes " reads as true and is then shown as "1".
 */
namespace FentaTec.Core.Configuration;

/// <summary>
/// Boolean cvar parsed from common true and false words
/// and stored compactly as 0 or 1.
/// </summary>
public sealed class BoolCVar : CVar<bool>
{
	private static readonly string[] TrueWords = ["1", "true", "on", "yes", "enabled"];
	private static readonly string[] FalseWords = ["0", "false", "off", "no", "disabled"];
	private static readonly string[] CanonicalChoices = ["0", "1"];

	public BoolCVar(string name, bool defaultValue, CVarOptions flags = CVarOptions.None, string help = "")
		: base(name, defaultValue, flags, help)
	{
	}

	public override string RangeText
	{
		get { return "0 | 1"; }
	}

	public override IReadOnlyList<string> ValueChoices
	{
		get { return CanonicalChoices; }
	}

	protected override string FriendlyTypeName
	{
		get { return "boolean"; }
	}

	protected override bool TryParse(string text, out bool value)
	{
		string trimmed = text.Trim();
		if (Array.Exists(TrueWords, word => word.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
		{
			value = true;
			return true;
		}

		value = false;
		// Text in neither list, such as "maybe", returns false with value set to false, so callers
		// must check the return value to tell a rejected input from a real false.
		return Array.Exists(FalseWords, word => word.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
	}

	protected override string Format(bool value)
	{
		return value ? "1" : "0";
	}
}
