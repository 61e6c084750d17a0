using System;
using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>
/// One resolved entry in the watch strip: the name as typed, what it reads right now and whether the
/// name is known at all. An unresolved entry keeps its place.
/// </summary>
public readonly record struct ConsoleWatchEntry(string Name, string Value, bool IsResolved);

/// <summary>
/// Which config variables the developer console shows pinned to its top edge, updating live - the
/// variables live configuration work reads and moves without the log scrolling away.
///
/// The strip only ever reads a <see cref="CVarRegistry"/> and the providers handed to it, so a watch
/// naming a variable that is not registered simply reads as unresolved until it exists again.
///
/// The list can be persisted as one space separated line. The class owns the list and the render/parse;
/// the renderer asks it.
/// </summary>
public sealed class ConsoleWatchList
{
	private readonly List<string> _names = [];
	private readonly Dictionary<string, Func<string>> _providers = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Raised whenever the watched set changes, so a host syncing its toggle UI keeps every toggle
	/// in agreement.
	/// </summary>
	public event EventHandler? Changed;

	/// <summary>The watched names as typed, in watch order.</summary>
	public IReadOnlyList<string> Names => _names;

	/// <summary>
	/// Names backed by a provider delegate - views over non-CVar state handed in by the host.
	/// </summary>
	public IReadOnlyCollection<string> ProviderNames => _providers.Keys;

	/// <summary>
	/// Registers a read-only view by name, resolved before the CVar registry. A name already watched
	/// takes its first read on the next <see cref="Read"/> after the provider lands.
	/// </summary>
	public void AddProvider(string name, Func<string> read)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		ArgumentNullException.ThrowIfNull(read);
		_providers[name] = read;
	}

	/// <summary>Starts watching a name; no-op for blanks and for names already watched (case insensitive).</summary>
	public bool Add(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return false;

		string trimmed = name.Trim();
		// Duplicates compare case-insensitively but the first casing typed is the one kept.
		if (_names.Exists(existing => existing.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) return false;

		_names.Add(trimmed);
		Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Stops watching a name (case insensitive); false when it was not watched.</summary>
	public bool Remove(string name)
	{
		// A null name matches only an empty entry, which Add never stores, so it returns false.
		int index = _names.FindIndex(existing => existing.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
		if (index < 0) return false;

		_names.RemoveAt(index);
		Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Stops watching everything.</summary>
	public void Clear()
	{
		// Skips the event on an already empty list so listeners are not woken for nothing.
		if (_names.Count == 0) return;
		_names.Clear();
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Resolves every watched name against a registry into <paramref name="into"/> (cleared first),
	/// one entry per name in watch order - an empty registry yields all-unresolved entries, no throw, so the
	/// caller may read before its variables register and simply read again next frame.
	/// </summary>
	public void Read(CVarRegistry variables, List<ConsoleWatchEntry> into)
	{
		ArgumentNullException.ThrowIfNull(variables);
		ArgumentNullException.ThrowIfNull(into);

		into.Clear();
		foreach (string name in _names)
		{
			// Providers win over CVars of the same name.
			if (_providers.TryGetValue(name, out Func<string>? read))
			{
				// The provider is called on every read; whatever it throws reaches the caller.
				into.Add(new ConsoleWatchEntry(name, read(), true));
			}
			else if (variables.TryGet(name, out ICVar? variable))
			{
				into.Add(new ConsoleWatchEntry(name, variable!.ValueText, true));
			}
			else
			{
				// "?" marks a name that resolves to nothing, keeping its slot so the strip does
				// not shift.
				into.Add(new ConsoleWatchEntry(name, "?", false));
			}
		}
	}

	/// <summary>The list as one space separated line - the persisted form.</summary>
	public string Render() => string.Join(' ', _names);

	/// <summary>Replaces the list from a space separated line, skipping blanks and case-insensitive dupes.</summary>
	public void Parse(string? text)
	{
		_names.Clear();
		string[] parts = (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		for (int index = 0; index < parts.Length; index++)
		{
			string name = parts[index];
			if (!_names.Exists(existing => existing.Equals(name, StringComparison.OrdinalIgnoreCase))) _names.Add(name);
		}

		// Raised even when the parsed list equals the old one, unlike Clear.
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
