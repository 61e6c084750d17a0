/*
 * Keeps console variables in a case-insensitive name lookup plus a list in registration order, and
 * relays each variable's Changed event through one registry-wide AnyChanged event. Add checks the
 * name before it touches the list or subscribes, so the lookup and the list always hold the same
 * variables. Search and both Modified overloads filter the ordered list and then sort the result
 * by name, ignoring case.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Core.Configuration;

public sealed class CVarRegistry
{
	/// <summary>
	/// Names that differ only by case collide, so "Fov" and "fov" cannot both be registered.
	/// </summary>
	private readonly Dictionary<string, ICVar> _byName = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<ICVar> _ordered = new();

	public static CVarRegistry Default { get; } = new CVarRegistry();

	public IReadOnlyList<ICVar> All
	{
		get
		{
			return _ordered;
		}
	}

	public int Count
	{
		get
		{
			return _ordered.Count;
		}
	}

	public event EventHandler<CVarChangedEventArgs>? AnyChanged;

	/// <summary>Raised after a variable is registered.</summary>
	public event EventHandler<CVarAddedEventArgs>? Added;

	public TVar Add<TVar>(TVar variable)
		where TVar : ICVar
	{
		ArgumentNullException.ThrowIfNull(variable);
		// TryAdd runs first, so a duplicate throws before the list, the Changed subscription or
		// the Added event are touched.
		if (!_byName.TryAdd(variable.Name, variable))
		{
			throw new ArgumentException("Console variable '" + variable.Name + "' is already registered.", "variable");
		}
		_ordered.Add(variable);
		variable.Changed += OnVariableChanged;
		var added = Added;
		if (added != null)
		{
			added(this, new CVarAddedEventArgs(variable));
		}
		return variable;
	}

	public bool TryGet(string? name, [NotNullWhen(true)] out ICVar? variable)
	{
		// A null name is looked up as the empty string rather than throwing.
		return _byName.TryGetValue(name ?? string.Empty, out variable);
	}

	public bool Contains(string? name)
	{
		return _byName.ContainsKey(name ?? string.Empty);
	}

	public IEnumerable<ICVar> Search(string? fragment, bool includeHidden = false)
	{
		var needle = fragment ?? string.Empty;
		return _ordered
			.Where(variable => includeHidden || (variable.Flags & CVarOptions.Hidden) == 0)
			.Where(variable => needle.Length == 0 || variable.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
			.OrderBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase);
	}

	public IEnumerable<ICVar> Modified(CVarOptions flags = CVarOptions.None)
	{
		return _ordered
			.Where(variable => (variable.Flags & flags) == flags && !variable.IsDefault)
			.OrderBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Variables whose value differs from the text <paramref name="held"/> supplies for them,
	/// or from their default when it supplies none.
	/// </summary>
	public IEnumerable<ICVar> Modified(CVarOptions flags, Func<ICVar, string?> held)
	{
		ArgumentNullException.ThrowIfNull(held);
		return _ordered
			.Where(variable => (variable.Flags & flags) == flags && ((held(variable) is { } text) ? (!variable.MatchesText(text)) : (!variable.IsDefault)))
			.OrderBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Restores every variable to its registered default.
	/// </summary>
	public void ResetAll()
	{
		foreach (var variable in _ordered)
		{
			variable.Reset();
		}
	}

	private void OnVariableChanged(object? sender, CVarChangedEventArgs e)
	{
		// The handler is copied to a local first, so an unsubscribe between the null check and the
		// call cannot leave a null delegate to invoke.
		var anyChanged = AnyChanged;
		if (anyChanged != null)
		{
			anyChanged(this, e);
		}
	}
}
