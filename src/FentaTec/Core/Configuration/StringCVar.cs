/*
 * Holds free-form text: any input parses unchanged, whitespace included, and Format returns the
 * value as it is. A null default is stored as empty text.
 */
namespace FentaTec.Core.Configuration;

/// <summary>A variable holding free-form text.</summary>
public sealed class StringCVar : CVar<string>
{
	public StringCVar(string name, string defaultValue, CVarOptions flags = CVarOptions.None, string help = "")
		: base(name, defaultValue ?? string.Empty, flags, help)
	{
	}

	protected override string FriendlyTypeName
	{
		get
		{
			return "text";
		}
	}

	protected override bool TryParse(string text, out string value)
	{
		value = text;
		return true;
	}

	protected override string Format(string value)
	{
		return value;
	}
}
