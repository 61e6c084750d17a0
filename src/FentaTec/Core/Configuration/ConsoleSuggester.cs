/*
 * Produces ranked suggestions for the statement after the last unquoted semicolon. While that
 * statement has no unquoted whitespace, it fuzzy-scores the visible command, variable and alias
 * names. Otherwise the first word is taken as a name, and the token at the end is scored against
 * the values or names that argument accepts. Score returns the first band that applies: exact,
 * prefix, underscore segment, substring, then in-order subsequence. Every scanner toggles a quoted
 * state on each double quote, so whitespace and semicolons inside quotes split nothing.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Ranked "did you mean" suggestions: fuzzy-matched command, variable and alias names, and
/// the values an argument accepts.
/// </summary>
public static class ConsoleSuggester
{
	// Each score band sits below the one above it, and within a band a shorter
	// candidate outranks a longer one, so terse is never buried by verbose.
	private const int ExactScore = 1000;
	private const int PrefixBase = 800;
	private const int SegmentScore = 600;
	private const int SubstringScore = 400;
	private const int SubsequenceBase = 200;

	/// <summary>
	/// Ranked suggestions for the statement being typed. An empty name matches every
	/// registered name.
	/// </summary>
	public static IReadOnlyList<ConsoleSuggestion> Suggest(ConsoleSystem console, string input, int limit = 32)
	{
		ArgumentNullException.ThrowIfNull(console);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

		var text = input ?? string.Empty;
		var start = LastStatementStart(text);
		// For "bind k; sv_gr" the statement starts after the semicolon at " sv_gr", and trimming
		// leaves "sv_gr". It has no space, so it is ranked as a name.
		var caret = text[start..].TrimStart();
		var bodyStart = IndexOfUnquotedSpace(caret);

		if (bodyStart < 0)
			return RankNames(console, caret, limit);

		var name = caret[..bodyStart];
		var rest = caret[(bodyStart + 1)..];
		// With no unquoted space in rest, tokenStart is 0 and the whole rest is the query. For
		// "sv_gravity 8", name is "sv_gravity", query is "8" and argument is 0.
		var tokenStart = LastUnquotedSpace(rest) + 1;
		var query = rest[tokenStart..];
		// Only tokens finished before the query are counted, so argument is the zero-based index
		// of the argument being typed.
		var argument = CountArguments(rest[..tokenStart]);
		return RankValues(console, name, query, argument, limit);
	}

	/// <summary>
	/// Scores a candidate against a query, or null when it does not match at all. An empty
	/// query matches everything as zero.
	/// </summary>
	public static int? Score(string candidate, string query)
	{
		ArgumentNullException.ThrowIfNull(candidate);
		ArgumentNullException.ThrowIfNull(query);

		// A score of zero lets every candidate through, and Order then falls back to alphabetical
		// order.
		if (query.Length == 0) return 0;
		if (candidate.Equals(query, StringComparison.OrdinalIgnoreCase)) return ExactScore;

		// Subtracting the length ranks shorter names higher within the band. The query "sv"
		// against "sv_cheats" (9 characters) scores 791.
		if (candidate.StartsWith(query, StringComparison.OrdinalIgnoreCase))
			return PrefixBase - candidate.Length;

		// A match at the start of any later word, so "metric" finds "vars_test_metric".
		for (var at = candidate.IndexOf('_', StringComparison.Ordinal);
			at >= 0 && at + 1 < candidate.Length;
			at = candidate.IndexOf('_', at + 1))
		{
			// A trailing underscore ends the loop through its bounds check. The query "metric"
			// against "vars_test_metric" (16 characters) scores 584.
			if (string.CompareOrdinal(candidate, at + 1, query, 0, query.Length) == 0 ||
				candidate.AsSpan(at + 1).StartsWith(query, StringComparison.OrdinalIgnoreCase))
			{
				return SegmentScore - candidate.Length;
			}
		}

		if (candidate.Contains(query, StringComparison.OrdinalIgnoreCase))
			return SubstringScore - candidate.Length;

		// The query "sgr" against "sv_gravity" takes the earliest matches at 0, 3 and 4. That
		// gives gaps of 2 and 0, for a score of 198.
		return SubsequenceScore(candidate, query);
	}

	private static int? SubsequenceScore(string candidate, string query)
	{
		var index = 0;
		var gaps = 0;
		var previous = -1;
		foreach (var letter in query)
		{
			var found = -1;
			for (var i = index; i < candidate.Length; i++)
			{
				if (char.ToLowerInvariant(candidate[i]) == char.ToLowerInvariant(letter))
				{
					found = i;
					break;
				}
			}
			// Any query letter that has no later match in the candidate excludes the candidate
			// entirely.
			if (found < 0) return null;
			if (previous >= 0) gaps += found - previous - 1;
			previous = found;
			index = found + 1;
		}

		return SubsequenceBase - gaps;
	}

	private static List<ConsoleSuggestion> RankNames(ConsoleSystem console, string query, int limit)
	{
		var matches = new List<ConsoleSuggestion>();

		foreach (var command in console.Commands.All)
		{
			if ((command.Flags & CommandOptions.Hidden) != 0) continue;
			if (Score(command.Name, query) is not { } score) continue;
			// Cheat entries are still listed while cheats are off, but they are flagged as locked.
			var locked = (command.Flags & CommandOptions.Cheat) != 0 && !console.CheatsEnabled;
			matches.Add(new ConsoleSuggestion(
				command.Name, ConsoleSuggestionKind.Command, command.Usage, string.Empty,
				command.Help, score, locked));
		}

		foreach (var variable in console.Variables.All)
		{
			if ((variable.Flags & CVarOptions.Hidden) != 0) continue;
			if (Score(variable.Name, query) is not { } score) continue;
			var locked = (variable.Flags & CVarOptions.Cheat) != 0 && !console.CheatsEnabled;
			matches.Add(new ConsoleSuggestion(
				variable.Name, ConsoleSuggestionKind.Variable, variable.ValueText,
				variable.RangeText, variable.Help, score, locked));
		}

		foreach (var (alias, expansion) in console.Aliases)
		{
			if (Score(alias, query) is not { } score) continue;
			matches.Add(new ConsoleSuggestion(
				alias, ConsoleSuggestionKind.Alias, expansion, string.Empty, string.Empty, score, false));
		}

		return Order(matches, limit);
	}

	private static List<ConsoleSuggestion> RankValues(
		ConsoleSystem console, string name, string query, int argument, int limit)
	{
		// Variables are checked before commands. A name that is neither yields no suggestions.
		if (!console.Variables.TryGet(name, out var variable))
		{
			return console.Commands.TryGet(name, out var command)
				? RankArguments(console, command, query, argument, limit)
				: [];
		}

		var matches = new List<ConsoleSuggestion>();
		foreach (var choice in variable.ValueChoices)
		{
			if (Score(choice, query) is not { } score) continue;
			var current = choice.Equals(variable.ValueText, StringComparison.OrdinalIgnoreCase);
			var isDefault = choice.Equals(variable.DefaultText, StringComparison.OrdinalIgnoreCase);
			// The detail text marks whether the choice equals the current value, the default
			// value, or both, compared case-insensitively.
			var note = current switch
			{
				true when isDefault => "current, default",
				true => "current",
				_ when isDefault => "default",
				_ => string.Empty,
			};
			matches.Add(new ConsoleSuggestion(
				choice, ConsoleSuggestionKind.Value, note, string.Empty, string.Empty, score, false));
		}
		return Order(matches, limit);
	}

	private static List<ConsoleSuggestion> RankArguments(
		ConsoleSystem console, ConsoleCommand command, string query, int argument, int limit)
	{
		var matches = new List<ConsoleSuggestion>();

		// Declared choices, when any match, are the only suggestions.
		foreach (var choice in command.ArgumentChoices(argument))
		{
			if (Score(choice, query) is not { } score) continue;
			matches.Add(new ConsoleSuggestion(
				choice, ConsoleSuggestionKind.Value, string.Empty, string.Empty, string.Empty, score, false));
		}
		// Declared choices suppress the usage-based fallback below only when at least one of them
		// scores.
		if (matches.Count > 0) return Order(matches, limit);

		// The fallback relies on the usage text for this argument, with trailing periods removed.
		// "variable" or "cvar" lists variable names, "command" lists command names, and any other
		// text yields nothing.
		var expectation = command.ArgumentUsage(argument).TrimEnd('.');
		if (expectation.Equals("variable", StringComparison.OrdinalIgnoreCase) ||
			expectation.Equals("cvar", StringComparison.OrdinalIgnoreCase))
		{
			foreach (var variable in console.Variables.All)
			{
				if ((variable.Flags & CVarOptions.Hidden) != 0) continue;
				if (Score(variable.Name, query) is not { } score) continue;
				matches.Add(new ConsoleSuggestion(
					variable.Name, ConsoleSuggestionKind.Variable, variable.ValueText,
					variable.RangeText, variable.Help, score, false));
			}
		}
		else if (expectation.Equals("command", StringComparison.OrdinalIgnoreCase))
		{
			foreach (var candidate in console.Commands.All)
			{
				if ((candidate.Flags & CommandOptions.Hidden) != 0) continue;
				if (Score(candidate.Name, query) is not { } score) continue;
				matches.Add(new ConsoleSuggestion(
					candidate.Name, ConsoleSuggestionKind.Command, candidate.Usage, string.Empty,
					candidate.Help, score, false));
			}
		}

		return Order(matches, limit);
	}

	private static int CountArguments(string text)
	{
		var count = 0;
		var quoted = false;
		var inToken = false;
		// A quote starts a token and toggles the quoted state, and whitespace outside quotes
		// closes the open token. For example, '"a b" c ' counts 2.
		foreach (var ch in text)
		{
			if (ch == '"')
			{
				quoted = !quoted;
				inToken = true;
			}
			else if (char.IsWhiteSpace(ch) && !quoted)
			{
				if (inToken)
				{
					count++;
					inToken = false;
				}
			}
			else
			{
				inToken = true;
			}
		}
		return count + (inToken ? 1 : 0);
	}

	private static int LastUnquotedSpace(string text)
	{
		var quoted = false;
		var found = -1;
		for (var i = 0; i < text.Length; i++)
		{
			var ch = text[i];
			if (ch == '"') quoted = !quoted;
			else if (char.IsWhiteSpace(ch) && !quoted) found = i;
		}
		return found;
	}

	private static List<ConsoleSuggestion> Order(List<ConsoleSuggestion> matches, int limit)
	{
		// Higher scores come first, and equal scores are ordered by case-insensitive text, so the
		// truncation below keeps a stable set.
		matches.Sort((a, b) =>
		{
			var byScore = b.Score.CompareTo(a.Score);
			return byScore != 0 ? byScore : string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
		});
		if (matches.Count > limit) matches.RemoveRange(limit, matches.Count - limit);
		return matches;
	}

	/// <summary>
	/// Returns the index just past the last semicolon outside quotes, or 0 when there is none.
	/// </summary>
	private static int LastStatementStart(string line)
	{
		var quoted = false;
		var start = 0;
		for (var i = 0; i < line.Length; i++)
		{
			var ch = line[i];
			if (ch == '"') quoted = !quoted;
			else if (ch == ';' && !quoted) start = i + 1;
		}
		return start;
	}

	/// <summary>
	/// Returns the first whitespace outside quotes, or -1. Suggest uses -1 to tell that the name is
	/// still being typed.
	/// </summary>
	private static int IndexOfUnquotedSpace(string text)
	{
		var quoted = false;
		for (var i = 0; i < text.Length; i++)
		{
			var ch = text[i];
			if (ch == '"') quoted = !quoted;
			else if (char.IsWhiteSpace(ch) && !quoted) return i;
		}
		return -1;
	}
}
