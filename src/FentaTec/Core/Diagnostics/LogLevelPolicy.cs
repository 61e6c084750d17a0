using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// The per-category threshold the <see cref="LogRouter"/> filters against.
///
/// A record is emitted only when its level is at or above the effective threshold of its category,
/// and the effective threshold is the override whose category is the longest dotted-prefix of the
/// record's category, falling back to <see cref="Default"/>. <c>"Download"</c> matches
/// <c>"Download"</c> and <c>"Download.Orchestrator"</c> but not <c>"Downloader"</c>.
///
/// Overrides are an immutable map swapped whole under the policy's own gate, and resolved answers are
/// memoized per category - both reset by any change.
/// </summary>
public sealed class LogLevelPolicy
{
    /// <summary>Primary selector. A level (<c>"Debug"</c>) or <c>category=level</c> pairs, comma-separated (<c>"Download=Debug,Warning"</c>).</summary>
    public const string EnvironmentVariable = "FENTATEC_LOG";

    /// <summary>Read when <see cref="EnvironmentVariable"/> is not set.</summary>
    public const string LegacyEnvironmentVariable = "FENTATEC_LOG_VERBOSITY";

    /// <summary>
    /// Guards only writers, so each swap of the default or the overrides also swaps the cache;
    /// readers take no lock and read the volatile fields.
    /// </summary>
    private readonly Lock _gate = new();

    private volatile LogLevel _default;
    private volatile ImmutableDictionary<string, LogLevel> _overrides
        = ImmutableDictionary.Create<string, LogLevel>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Memoized answers, replaced by a fresh empty cache on every change rather than cleared, so a
    /// reader holding the old cache never sees a mix of old and new answers.
    /// </summary>
    private volatile ConcurrentDictionary<string, LogLevel> _resolved = NewCache();

    public LogLevelPolicy(LogLevel defaultLevel = LogLevel.Information)
    {
        _default = defaultLevel;
    }

    /// <summary>The threshold for categories with no matching override.</summary>
    public LogLevel Default
    {
        get => _default;
        set
        {
            using Lock.Scope _ = _gate.EnterScope();
            // Setting the same level keeps the cache, so applying a spec that repeats the current
            // default costs nothing.
            if (_default == value)
            {
                return;
            }

            _default = value;
            // Every category may resolve to the default, so no cached answer survives a default
            // change.
            _resolved = NewCache();
        }
    }

    /// <summary>The explicit per-category overrides.</summary>
    public IReadOnlyDictionary<string, LogLevel> Overrides => _overrides;

    /// <summary>
    /// Built with <see cref="FromEnvironment"/> from a spec (<see cref="EnvironmentVariable"/> or the
    /// legacy alias) that names a bare default level.
    /// </summary>
    public bool IsPinned { get; private set; }

    /// <summary>
    /// The policy the process starts with: <paramref name="fallback"/> as the default, with the
    /// environment spec applied over it when one is set.
    /// </summary>
    public static LogLevelPolicy FromEnvironment(LogLevel fallback)
    {
        string? spec = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(spec))
        {
            // The legacy variable is read only when the primary is unset or blank, so a blank
            // primary does not hide it.
            spec = Environment.GetEnvironmentVariable(LegacyEnvironmentVariable);
        }

        LogLevelPolicy policy = new(fallback);
        if (string.IsNullOrWhiteSpace(spec))
        {
            return policy;
        }

        policy.TryApply(spec);
        // Pinned only when some bare entry parses as a level; "Download=Debug" alone, or an
        // unparseable bare word, leaves it false.
        policy.IsPinned = spec
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(static entry => !entry.Contains('=', StringComparison.Ordinal)
                && TryParseLevel(entry, out _));
        return policy;
    }

    /// <summary>
    /// Case-insensitive parse of a level name or one of its aliases, after trimming. Anything else,
    /// such as <c>"info   foo"</c>, is rejected rather than guessed at.
    /// </summary>
    public static bool TryParseLevel(string? text, out LogLevel level)
    {
        // Trim before matching, so " debug " parses; a null input falls through to the false
        // return.
        switch (text?.Trim().ToUpperInvariant())
        {
            case "TRACE" or "TRC" or "ALL":      level = LogLevel.Trace; return true;
            case "DEBUG" or "DBG":               level = LogLevel.Debug; return true;
            case "INF" or "INFORMATION" or "INFO" or "VERBOSE":
                                                 level = LogLevel.Information; return true;
            case "WRN" or "WARN" or "WARNING" or "MINIMAL":
                                                 level = LogLevel.Warning; return true;
            case "ERROR" or "ERR":               level = LogLevel.Error; return true;
            case "FATAL" or "FTL":               level = LogLevel.Fatal; return true;
            case "OFF" or "NONE":                level = LogLevel.None; return true;
        }

        // The default value is returned only alongside false; callers must check the result before
        // using the level.
        level = default;
        return false;
    }

    /// <summary>
    /// Translates a retired verbosity value. <see cref="LogVerbosity.Verbose"/> maps to
    /// <see cref="LogLevel.Information"/> rather than <see cref="LogLevel.Debug"/>.
    /// </summary>
    public static LogLevel LevelFor(LogVerbosity verbosity) => verbosity switch
    {
        LogVerbosity.Off => LogLevel.None,
        LogVerbosity.Minimal => LogLevel.Warning,
        _ => LogLevel.Information,
    };

    /// <summary>
    /// Applies a comma-separated spec: entries are either a bare level (sets the default) or
    /// <c>category=level</c>. Unrecognized entries are skipped and reported through the return value so
    /// the host can surface them without a throw.
    /// </summary>
    public bool TryApply(string spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        bool allValid = true;
        // Commas and semicolons both separate entries, and blank entries are dropped, so
        // "Debug;;Download=Trace" gives two entries.
        foreach (string entry in spec.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = entry.IndexOf('=', StringComparison.Ordinal);
            if (separator < 0)
            {
                if (TryParseLevel(entry, out LogLevel bare))
                {
                    // Later bare levels win: in "Debug,Warning" the default ends as Warning.
                    Default = bare;
                }
                else
                {
                    allValid = false;
                }

                continue;
            }

            // An entry like "=Debug" gives an empty category and counts as invalid rather than
            // overriding everything.
            string category = entry[..separator].Trim();
            if (category.Length > 0 && TryParseLevel(entry[(separator + 1)..], out LogLevel level))
            {
                SetOverride(category, level);
            }
            else
            {
                allValid = false;
            }
        }

        return allValid;
    }

    /// <summary>
    /// Adds, replaces, or (with <c>null</c>) removes the override for one category.
    /// <para>
    /// A category is dot-separated, so the prefix <c>Download</c> covers both
    /// <c>Download</c> and <c>Download.Orchestrator</c>.
    /// </para>
    /// </summary>
    public void SetOverride(string category, LogLevel? level)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        using Lock.Scope _ = _gate.EnterScope();
        // A null level removes the override, so the category falls back to its nearest ancestor or
        // the default.
        _overrides = level is { } value
            ? _overrides.SetItem(category, value)
            : _overrides.Remove(category);
        _resolved = NewCache();
    }

    /// <summary>The effective threshold for a category. This is the router's hot path.</summary>
    public LogLevel LevelFor(string category)
    {
        // Reads one cache and writes back to that same one; if a change swaps caches meanwhile,
        // the answer lands in the discarded cache and is not kept.
        ConcurrentDictionary<string, LogLevel> snapshot = _resolved;
        if (snapshot.TryGetValue(category, out LogLevel cached))
        {
            return cached;
        }

        LogLevel resolved = Resolve(category);
        // TryAdd, not an indexer set: two racing resolvers compute the same value, and the first
        // one stored stays.
        snapshot.TryAdd(category, resolved);
        return resolved;
    }

    private static ConcurrentDictionary<string, LogLevel> NewCache() =>
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="prefix"/> names <paramref name="category"/> or one of its dotted ancestors.</summary>
    private static bool Covers(string prefix, string category)
    {
        // Equal lengths need an exact match, so "Download" covers "download" but not "Downloax".
        if (category.Length == prefix.Length)
        {
            return category.Equals(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // The character after the prefix must be a dot; this is what keeps "Download" from
        // covering "Downloader".
        return category.Length > prefix.Length
            && category[prefix.Length] == '.'
            && category.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private LogLevel Resolve(string category)
    {
        // One snapshot for the whole scan, so a concurrent SetOverride cannot split the lookup
        // across two maps.
        ImmutableDictionary<string, LogLevel> overrides = _overrides;
        if (overrides.IsEmpty)
        {
            return _default;
        }

        string? best = null;
        foreach (string prefix in overrides.Keys)
        {
            // The longest prefix wins: with "Download" and "Download.Orchestrator",
            // "Download.Orchestrator.Queue" takes the latter.
            if ((best is null || prefix.Length > best.Length) && Covers(prefix, category))
            {
                best = prefix;
            }
        }

        return best is not null ? overrides[best] : _default;
    }
}
