using System;

namespace FentaTec.Core.Configuration;

/// <param name="Text">Command, option or scene name. This is what accepting inserts.</param>
/// <param name="Detail">Extra text shown with the suggestion, such as a current value.
/// Empty for suggestions that carry no detail.</param>
/// <param name="Range">Legal values, for option suggestions.</param>
/// <param name="IsBlocked">True when the suggestion exists but cannot be completed right now,
/// such as a cheat option while cheats are disabled.</param>
/// <summary>
/// One entry of the console's aggregated suggestion list: command, CVar, saved setting, bind,
/// alias, scene preset or history line. Unlike <see cref="ConsoleCompletion"/> it carries what
/// a user browsing can act on - the live value, the legal range and the help text.
/// </summary>
public readonly record struct ConsoleSuggestion(string Text, ConsoleSuggestionKind Kind, string Detail = "",
	string Range = "", string Help = "", int Score = 0, bool IsBlocked = false)
{
	/// <summary>
	/// Returns only the name, so string interpolation or a list control bound to suggestions shows
	/// the text that accepting would insert, not the kind, score or detail.
	/// </summary>
	public override string ToString() => Text;
}
