using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Configuration;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// A resumable edit of the settings dialog against <see cref="CVarRegistry"/>.
/// <see cref="Stage"/> wraps a registry cvar so the dialog observes the draft's
/// pending value. Staging alone writes nothing - only <see cref="Commit"/> reaches
/// the registry, in staging order, with the cvars the caller names as last written
/// after the rest. <see cref="Discard"/> reverts whatever is staged.
/// </summary>
public sealed class SettingsDraft : IDisposable
{
    private readonly Dictionary<ICVar, StagedCVar> _staged = new();
    private readonly List<StagedCVar> _order = new();
    private readonly CVarRegistry _cvars;

    /// <param name="cvars">
    /// The one registry the draft stages from.
    /// </param>
    public SettingsDraft(CVarRegistry cvars)
    {
        ArgumentNullException.ThrowIfNull(cvars);

        _cvars = cvars;
    }

    /// <summary>
    /// The draft's surface changed: a value staged or withdrawn, everything settled,
    /// or a staged cvar changed in the registry.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>True when anything is staged - the dialog's dirty mark.</summary>
    public bool HasChanges => _order.Count > 0;

    /// <summary>
    /// What the next <see cref="Commit"/> will write, in staging order. Values as
    /// staged, <see cref="ICVar.ValueText"/> spelling.
    /// </summary>
    public IReadOnlyList<(ICVar Variable, string Text)> Pending =>
        _order.Select(staged => (staged.Target, staged.PendingText!)).ToList();

    /// <summary>
    /// The caller-facing stand-in for <paramref name="variable"/>: it shows the
    /// staged value while one exists, and its writes stage rather than reach the
    /// registry. A stand-in of this draft is returned unchanged, and a variable
    /// staged before gets its existing stand-in.
    /// </summary>
    public ICVar Stage(ICVar variable)
    {
        ArgumentNullException.ThrowIfNull(variable);

        if (variable is StagedCVar own && own.Draft == this)
        {
            return own;
        }

        if (!_staged.TryGetValue(variable, out StagedCVar? staged))
        {
            staged = new StagedCVar(this, variable);
            _staged[variable] = staged;
        }

        return staged;
    }

    /// <summary>
    /// The caller-facing stand-in for the registry cvar named <paramref name="name"/>,
    /// or <see langword="null"/> when no cvar so named exists - read access, which
    /// creates nothing.
    /// </summary>
    public ICVar? Find(string name)
    {
        // The not-null test guards against a registry entry that answers true with a null cvar.
        return _cvars.TryGet(name, out ICVar? cvar) && cvar is not null ? Stage(cvar) : null;
    }

    /// <summary>
    /// Whether <paramref name="text"/> names <paramref name="variable"/>'s value as
    /// the caller holds it: the staged value while one exists, the registry's
    /// otherwise. Unlike <see cref="Stage"/> or <see cref="Find"/> this answers
    /// without staging anything.
    /// </summary>
    public bool Holds(ICVar variable, string text)
    {
        ArgumentNullException.ThrowIfNull(variable);

        return _staged.TryGetValue(variable, out StagedCVar? staged)
            ? staged.MatchesText(text)
            : variable.MatchesText(text);
    }

    /// <summary>
    /// Writes every staged value through <see cref="ICVar.TrySetText"/> and clears
    /// the draft, returning each cvar whose write succeeded together with its
    /// previous text, in write order. Values for which <paramref name="last"/>
    /// answers true are written after the rest. A stand-in whose registry value did
    /// not end up at the staged text is echoed so its observers still hear the
    /// settle.
    /// </summary>
    public IReadOnlyList<(ICVar Variable, string Text)> Commit(Func<ICVar, bool>? last = null)
    {
        // A stable partition: values not marked last keep staging order, then the marked ones
        // follow, also in staging order; a null predicate marks none.
        List<StagedCVar> order = _order
            .Where(staged => last?.Invoke(staged.Target) != true)
            .ToList();
        order.AddRange(_order.Where(staged => last?.Invoke(staged.Target) == true));
        List<(ICVar Variable, string Text)> changed = new(order.Count);
        // Pending texts are captured before the clear below erases them.
        List<(StagedCVar Staged, string Pending)> writes = order
            .Select(staged => (staged, staged.PendingText!))
            .ToList();

        // The draft clears first, so observers of the writes below already see it
        // settled.
        foreach (StagedCVar staged in order)
        {
            staged.ClearPending();
        }
        _order.Clear();

        foreach ((StagedCVar staged, string pending) in writes)
        {
            // The previous text is read per write, so an earlier write in this batch that altered
            // this cvar is reflected.
            string before = staged.Target.ValueText;
            if (staged.Target.TrySetText(pending, out _))
            {
                changed.Add((staged.Target, before));
            }

            // Compared after the write whether it succeeded or not, since an accepted value may
            // still be normalized to a different text.
            if (!string.Equals(staged.Target.ValueText, pending, StringComparison.Ordinal))
            {
                // The registry refused or altered the value: announce the move from
                // the staged text back to what the registry holds.
                staged.Echo(pending);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return changed;
    }

    /// <summary>Reverts every staged value at once.</summary>
    public void Discard()
    {
        if (_order.Count == 0)
        {
            return;
        }

        // Each Revert settles its own listeners synchronously; they must already
        // see an emptied draft, or a re-entrant Discard or Commit against this
        // instance would observe half the clear.
        List<StagedCVar> order = _order.ToList();
        // A copy is taken because Revert listeners may stage again, adding to _order during the
        // loop.
        _order.Clear();
        foreach (StagedCVar staged in order)
        {
            staged.Revert();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Dispose leaves any pending values unwritten and raises no Changed.
    /// </summary>
    public void Dispose()
    {
        // Detaches every stand-in from its registry cvar without notifying anyone.
        foreach (StagedCVar staged in _staged.Values)
        {
            staged.Detach();
        }

        _staged.Clear();
        _order.Clear();
    }

    /// <summary>
    /// Re-positions a staged wrapper when its staged state flipped, keeping only
    /// pending values in the commit order.
    /// </summary>
    private void OnStaged(StagedCVar staged, bool pending)
    {
        // Remove first so a re-staged value moves to the end of the commit order instead of
        // keeping its old place.
        _order.Remove(staged);
        if (pending)
        {
            _order.Add(staged);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A registry cvar changed under the draft, such as a console edit; the
    /// stand-in has already handled it.
    /// </summary>
    private void OnUnderlyingChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The caller-facing stand-in the dialog builds its controls against: it
    /// mirrors the registry cvar - identity, help, flags, limits, default - but its
    /// value answers for the draft's pending state and changes notify the dialog's
    /// own subscribers. The registry cvar stays untouched until a commit writes it.
    /// </summary>
    private sealed class StagedCVar : ICVar
    {
        public StagedCVar(SettingsDraft draft, ICVar target)
        {
            Draft = draft;
            Target = target;
            Target.Changed += OnTargetChanged;
        }

        public event EventHandler<CVarChangedEventArgs>? Changed;

        public SettingsDraft Draft { get; }

        public ICVar Target { get; }

        /// <summary>The staged, not-yet-committed value text, or <see langword="null"/> when none is staged.</summary>
        public string? PendingText { get; private set; }

        public string Name => Target.Name;

        public string Help => Target.Help;

        public CVarOptions Flags => Target.Flags;

        public Type ValueType => Target.ValueType;

        public string ValueText => PendingText ?? Target.ValueText;

        public string DefaultText => Target.DefaultText;

        public string RangeText => Target.RangeText;

        public IReadOnlyList<string> ValueChoices => Target.ValueChoices;

        public bool IsDefault =>
            string.Equals(ValueText, DefaultText, StringComparison.Ordinal);

        public bool TrySetText(string text, out string? reason)
        {
            // Nothing reaches the registry here: a text the registry would not
            // accept is refused with a reason.
            if (!Target.TryNormalizeText(text, out string? normalized))
            {
                // An empty RangeText drops the expected-range clause from the reason.
                reason = Target.RangeText.Length == 0
                    ? $"'{text}' is not a valid value"
                    : $"'{text}' is not a valid value; expected {Target.RangeText}";
                return false;
            }

            reason = null;
            string shown = ValueText;

            // A value already committed stages nothing.
            string? candidate = string.Equals(normalized, Target.ValueText, StringComparison.Ordinal)
                ? null
                : normalized;
            // An unchanged pending state returns before OnStaged so the commit order and events
            // stay as they are.
            if (string.Equals(candidate, PendingText, StringComparison.Ordinal))
            {
                return true;
            }

            PendingText = candidate;
            Draft.OnStaged(this, PendingText is not null);
            // The event fires only when the shown value moved, e.g. withdrawing a pending value
            // equal in text to the registry's raises none.
            if (!string.Equals(shown, ValueText, StringComparison.Ordinal))
            {
                Changed?.Invoke(this, new CVarChangedEventArgs(this, shown, ValueText));
            }

            return true;
        }

        public bool MatchesText(string text)
        {
            return PendingText is null
                ? Target.MatchesText(text)
                : Target.TryNormalizeText(text, out string? normalized) &&
                    string.Equals(normalized, PendingText, StringComparison.OrdinalIgnoreCase);
        }

        public bool TryNormalizeText(string text, out string? normalized) =>
            Target.TryNormalizeText(text, out normalized);

        public void Reset()
        {
            // Stages the default rather than resetting the registry cvar.
            TrySetText(DefaultText, out _);
        }

        /// <summary>Clears a pending value without announcing it.</summary>
        public void ClearPending()
        {
            PendingText = null;
        }

        /// <summary>
        /// Announces a staged value the registry did not take, from the staged text
        /// to the text the registry holds.
        /// </summary>
        public void Echo(string shown)
        {
            Changed?.Invoke(this, new CVarChangedEventArgs(this, shown, ValueText));
        }

        /// <summary>Drops a pending value and announces the move back to the registry's text.</summary>
        public void Revert()
        {
            string? previous = PendingText;
            if (previous is null)
            {
                return;
            }

            PendingText = null;
            Changed?.Invoke(this, new CVarChangedEventArgs(this, previous, ValueText));
        }

        /// <summary>Unsubscribes from the registry cvar permanently.</summary>
        public void Detach()
        {
            Target.Changed -= OnTargetChanged;
            Changed = null;
        }

        /// <summary>
        /// The mirrored registry cvar changed outside the staging path: a registry
        /// value that now matches the pending text drops the staging, and while a
        /// value stays staged the move is not passed on to this stand-in's observers.
        /// </summary>
        private void OnTargetChanged(object? sender, CVarChangedEventArgs e)
        {
            // A registry change that reaches the pending text makes the staging redundant, so it
            // is withdrawn from the commit order.
            if (PendingText is not null && string.Equals(
                    PendingText, Target.ValueText, StringComparison.Ordinal))
            {
                PendingText = null;
                Draft.OnStaged(this, pending: false);
            }

            if (PendingText is null)
            {
                Changed?.Invoke(this, new CVarChangedEventArgs(this, e.PreviousText, e.CurrentText));
            }

            Draft.OnUnderlyingChanged();
        }
    }
}
