using System;
using System.Collections.Generic;
using System.Numerics;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Factories that construct a config variable and register it, with <see cref="CVarRegistry.Default"/>
/// unless another registry is given.
/// </summary>
public static class CVar
{
	public static NumericCVar<int> Int(string name, int defaultValue, int? minimum = null, int? maximum = null,
		CVarOptions flags = CVarOptions.None, string help = "", CVarRegistry? registry = null)
		=> Register(new NumericCVar<int>(name, defaultValue, minimum, maximum, flags, help), registry);

	public static NumericCVar<float> Float(string name, float defaultValue, float? minimum = null, float? maximum = null,
		CVarOptions flags = CVarOptions.None, string help = "", CVarRegistry? registry = null)
		=> Register(new NumericCVar<float>(name, defaultValue, minimum, maximum, flags, help), registry);

	public static NumericCVar<T> Number<T>(string name, T defaultValue, T? minimum = null, T? maximum = null,
		CVarOptions flags = CVarOptions.None, string help = "", CVarRegistry? registry = null)
		where T : struct, INumber<T>
		=> Register(new NumericCVar<T>(name, defaultValue, minimum, maximum, flags, help), registry);

	public static BoolCVar Bool(string name, bool defaultValue, CVarOptions flags = CVarOptions.None, string help = "",
		CVarRegistry? registry = null)
		=> Register(new BoolCVar(name, defaultValue, flags, help), registry);

	public static StringCVar Text(string name, string defaultValue, CVarOptions flags = CVarOptions.None, string help = "",
		CVarRegistry? registry = null)
		=> Register(new StringCVar(name, defaultValue, flags, help), registry);

	public static EnumCVar<TEnum> Choice<TEnum>(string name, TEnum defaultValue, CVarOptions flags = CVarOptions.None,
		string help = "", CVarRegistry? registry = null)
		where TEnum : struct, Enum
		=> Register(new EnumCVar<TEnum>(name, defaultValue, flags, help), registry);

	private static TVar Register<TVar>(TVar variable, CVarRegistry? registry) where TVar : ICVar
		=> (registry ?? CVarRegistry.Default).Add(variable);
}

/// <summary>Data carried by <see cref="CVarRegistry.Added"/>.</summary>
public sealed class CVarAddedEventArgs(ICVar variable) : EventArgs
{
	/// <summary>The variable that was just registered.</summary>
	public ICVar Variable { get; } = variable;
}

public sealed class CVarChangedEventArgs(ICVar variable, string previousText, string currentText) : EventArgs
{
	public ICVar Variable { get; } = variable;
	public string PreviousText { get; } = previousText;
	public string CurrentText { get; } = currentText;
}

/// <summary>
/// A typed config variable. Subclasses supply parsing and formatting; the stored value changes only
/// through assignment, which coerces it and raises <see cref="Changed"/> when it actually moves. An
/// override shadows <see cref="Value"/> without touching the stored value.
/// </summary>
public abstract class CVar<T> : ICVar
{
	private T _value;
	private T _override = default!;
	private bool _overridden;

	/// <summary>
	/// Parsing yields a raw value; range rules are applied later through Coerce, not here.
	/// </summary>
	protected abstract bool TryParse(string text, out T value);

	protected abstract string Format(T value);

	protected CVar(string name, T defaultValue, CVarOptions flags, string help)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		Name = name;
		Help = help ?? string.Empty;
		Flags = flags;
		DefaultValue = defaultValue;
		_value = defaultValue;
	}

	/// <summary>Raised after the stored value changed, with the old and new text.</summary>
	public event EventHandler<CVarChangedEventArgs>? Changed;

	public string Name { get; }

	public string Help { get; }

	public CVarOptions Flags { get; }

	public T DefaultValue { get; }

	/// <summary>The override while one is active, the stored value otherwise. Setting assigns the stored value.</summary>
	public T Value
	{
		// Reads see the override, but ValueText, IsDefault and events reflect only the stored
		// value.
		get => _overridden ? _override : _value;
		set => Assign(value);
	}

	/// <summary>The stored value, ignoring any override.</summary>
	public T StoredValue => _value;

	public bool IsOverridden => _overridden;

	/// <summary>Shadows the stored value with <paramref name="value"/> until <see cref="ClearOverride"/>.</summary>
	public void Override(T value)
	{
		// An override is coerced like an assignment, but it neither raises Changed nor touches the
		// stored value.
		_override = Coerce(value);
		_overridden = true;
	}

	public void ClearOverride()
	{
		_overridden = false;
		// Resetting to default drops any reference the override held.
		_override = default!;
	}

	public Type ValueType => typeof(T);

	public string ValueText => Format(_value);

	public string DefaultText => Format(DefaultValue);

	public virtual string RangeText => string.Empty;

	public virtual IReadOnlyList<string> ValueChoices => Array.Empty<string>();

	/// <summary>
	/// Compares the stored value, so an active override does not make a default variable read as
	/// changed.
	/// </summary>
	public bool IsDefault => EqualityComparer<T>.Default.Equals(_value, DefaultValue);

	public bool TrySetText(string text, out string? reason)
	{
		// Only a parse failure is reported; values out of range are coerced rather than refused,
		// so this returns true for them.
		if (!TryParse(text ?? string.Empty, out T parsed))
		{
			reason = RangeText.Length == 0
				? $"'{text}' is not a valid {FriendlyTypeName} value"
				: $"'{text}' is not a valid {FriendlyTypeName} value; expected {RangeText}";
			return false;
		}

		reason = null;
		// Assign skips the event when the coerced value equals the stored one, so setting the same
		// text twice raises Changed once.
		Assign(parsed);
		return true;
	}

	/// <summary>True when <paramref name="text"/> parses to the stored value once coerced.</summary>
	public bool MatchesText(string text)
		=> TryParse(text ?? string.Empty, out T parsed) && EqualityComparer<T>.Default.Equals(Coerce(parsed), _value);

	/// <summary>The canonical text for <paramref name="text"/>, as this variable would store it.</summary>
	public bool TryNormalizeText(string text, out string normalized)
	{
		if (!TryParse(text ?? string.Empty, out T parsed))
		{
			normalized = string.Empty;
			return false;
		}

		normalized = Format(Coerce(parsed));
		return true;
	}

	/// <summary>
	/// Assign raises Changed only if the value differs from the default, and leaves any override in
	/// place.
	/// </summary>
	public void Reset() => Assign(DefaultValue);

	public override string ToString() => $"{Name} = {ValueText}";

	protected virtual string FriendlyTypeName => typeof(T).Name;

	protected virtual T Coerce(T value) => value;

	private void Assign(T value)
	{
		T coerced = Coerce(value);
		// Equal values return early: no event, no formatting.
		if (EqualityComparer<T>.Default.Equals(coerced, _value)) return;

		string previous = Format(_value);
		_value = coerced;
		// Stored before the event fires, so handlers read the new value; the previous text is
		// formatted beforehand.
		Changed?.Invoke(this, new CVarChangedEventArgs(this, previous, Format(coerced)));
	}
}
