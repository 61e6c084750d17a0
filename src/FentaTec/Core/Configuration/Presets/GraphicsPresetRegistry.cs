namespace FentaTec.Core.Configuration.Presets;

/// <summary>
/// The graphics presets and the ICVars they manage: applying one sets every variable to the value
/// that level holds, a preset can be locked in place, and a change made to a variable afterwards
/// re-reads which preset is current.
/// </summary>
public sealed class GraphicsPresetRegistry
{
    public static GraphicsPresetRegistry Default { get; } = new();

    /// <summary>
    /// Each array holds one value text per preset level, indexed by the preset's numeric value:
    /// Vanilla 0, Enhanced 1, High 2, Ultra 3. A null entry means that level leaves the variable
    /// alone.
    /// </summary>
    private readonly Dictionary<ICVar, string?[]> _managed = new();
    /// <summary>
    /// Set while Apply or Restore writes variables, so their Changed events do not re-detect the
    /// preset halfway through.
    /// </summary>
    private bool _applying;

    public GraphicsPreset Current { get; private set; } = GraphicsPreset.Custom;

    public event EventHandler<GraphicsPreset>? PresetChanged;

    public GraphicsPreset? LockedPreset { get; private set; }

    public IReadOnlyCollection<ICVar> Managed => _managed.Keys;

    /// <summary>
    /// Registering a variable twice keeps the first set of values and subscribes only once, so the
    /// handler never runs twice per change.
    /// </summary>
    public TVar Define<TVar>(TVar variable, string vanilla, string enhanced, string high, string ultra) where TVar : ICVar
    {
        ArgumentNullException.ThrowIfNull(variable);
        if (_managed.TryAdd(variable, [vanilla, enhanced, high, ultra]))
        {
            variable.Changed += OnManagedVariableChanged;
        }

        return variable;
    }

    public int Apply(GraphicsPreset preset)
    {
        if (preset == GraphicsPreset.Custom)
        {
            return 0;
        }

        if (!IsAllowed(preset))
        {
            throw new InvalidOperationException($"The graphics preset is locked to {LockedPreset}; {preset} cannot be applied.");
        }

        // Custom is excluded above, so the level is always 0 to 3 and indexes the values array
        // directly.
        var level = (int)preset;
        var applied = 0;
        _applying = true;
        try
        {
            foreach (var (variable, values) in _managed)
            {
                // Null values are skipped, and a value the variable rejects is not counted, so the
                // result can be lower than the number of managed variables.
                string? value = values[level];
                if (value is not null && variable.TrySetText(value, out _))
                {
                    applied++;
                }
            }
        }
        finally
        {
            _applying = false;
        }

        // Current becomes the preset even when some values were rejected; it is not re-detected.
        SetCurrent(preset);
        return applied;
    }

    /// <summary>Apply the preset and refuse any other from then on.</summary>
    public int Lock(GraphicsPreset preset)
    {
        if (preset == GraphicsPreset.Custom)
        {
            throw new ArgumentOutOfRangeException(nameof(preset), preset, "Custom is a reading, not a preset to lock to.");
        }

        if (!IsAllowed(preset))
        {
            throw new InvalidOperationException($"The graphics preset is already locked to {LockedPreset}; it cannot be locked to {preset}.");
        }

        // The lock is set before applying, so Apply's own check passes for this preset and refuses
        // every other from then on.
        LockedPreset = preset;
        return Apply(preset);
    }

    /// <summary>
    /// The value text the variable holds in the locked preset, or <c>null</c> when no preset is
    /// locked or the variable is not managed.
    /// </summary>
    public string? LockedValue(ICVar variable)
    {
        ArgumentNullException.ThrowIfNull(variable);
        if (LockedPreset is not { } locked || !_managed.TryGetValue(variable, out string?[]? values))
        {
            return null;
        }

        return values[(int)locked];
    }

    /// <summary>Every managed variable's current value, and the preset it is recorded as.</summary>
    public GraphicsPresetSnapshot Capture()
    {
        var values = new List<(ICVar Variable, string? ValueText)>();
        // Only managed variables are recorded, in the dictionary's current enumeration order.
        values.AddRange(_managed.Keys.Select(static v => (v, (string?)v.ValueText)));
        return new GraphicsPresetSnapshot([.. values], Current);
    }

    public void Restore(GraphicsPresetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _applying = true;
        try
        {
            foreach (var (variable, valueText) in snapshot.Values)
            {
                // Rejected values are ignored, and the recorded preset is still restored as
                // Current.
                variable.TrySetText(valueText!, out _);
            }
        }
        finally
        {
            _applying = false;
        }

        SetCurrent(snapshot.Preset);
    }

    // The single place a preset is checked against the lock.
    public bool IsAllowed(GraphicsPreset preset)
    {
        // With no lock every preset is allowed. With a lock only that exact preset is, so Custom
        // is refused too.
        return LockedPreset is not { } locked || locked == preset;
    }

    public GraphicsPreset Detect()
    {
        SetCurrent(Recognise(static (variable, expected) => variable.MatchesText(expected)));
        return Current;
    }

    /// <summary>
    /// The lowest preset every managed variable already holds, or <see cref="GraphicsPreset.Custom"/>
    /// when none is held.
    /// </summary>
    public GraphicsPreset Recognise(Func<ICVar, string, bool> holds)
    {
        ArgumentNullException.ThrowIfNull(holds);
        // Levels are checked lowest first, so when the variables satisfy both Vanilla and High,
        // Vanilla wins. A variable with a null value at a level never blocks that level, and with
        // nothing managed the result is Vanilla.
        for (int level = 0; level < 4; level++)
        {
            bool holdsAll = true;
            foreach (var (variable, values) in _managed)
            {
                if (values[level] is { } expected && !holds(variable, expected))
                {
                    holdsAll = false;
                    break;
                }
            }

            if (holdsAll)
            {
                return (GraphicsPreset)level;
            }
        }

        return GraphicsPreset.Custom;
    }

    /// <summary>
    /// Variables whose value at this level is null are left out. Custom always gives an empty list.
    /// </summary>
    public IReadOnlyList<(ICVar Variable, string Value)> ValuesOf(GraphicsPreset preset)
    {
        var values = new List<(ICVar Variable, string Value)>();
        if (preset == GraphicsPreset.Custom)
        {
            return values;
        }

        foreach (var (variable, levels) in _managed)
        {
            if (levels[(int)preset] is { } value)
            {
                values.Add((variable, value));
            }
        }

        return values;
    }

    // A change made outside Apply or Restore re-reads which preset the variables now hold.
    private void OnManagedVariableChanged(object? sender, CVarChangedEventArgs e)
    {
        if (!_applying)
        {
            SetCurrent(Recognise(static (variable, expected) => variable.MatchesText(expected)));
        }
    }

    /// <summary>
    /// PresetChanged fires only on an actual change, so repeated detections of the same preset stay
    /// silent.
    /// </summary>
    private void SetCurrent(GraphicsPreset preset)
    {
        if (Current == preset)
        {
            return;
        }

        Current = preset;
        PresetChanged?.Invoke(this, preset);
    }
}

public sealed record GraphicsPresetSnapshot(IReadOnlyList<(ICVar Variable, string? ValueText)> Values, GraphicsPreset Preset);
