using FentaTec.Game.Level;

namespace FentaTec.Modding;

/// <summary>Changes to the level pipelines of one <typeparamref name="TBuild"/>, made through <see cref="IModBuilder.LevelSystems{TBuild}"/>.</summary>
public sealed class ModLevelSystems<TBuild> where TBuild : LevelBuild
{
    private readonly LevelSystemEdits _edits;

    internal ModLevelSystems(LevelSystemEdits edits) => _edits = edits;

    /// <summary>Puts <paramref name="build"/> at the end of the pipeline, under a name the mod chooses.</summary>
    public ModLevelSystems<TBuild> Add(string name, Action<TBuild> build)
        => Edit(systems => systems.Add(new LevelSystem<TBuild>(name, build)), build);

    /// <summary>Puts <paramref name="build"/> immediately before the system named <paramref name="existing"/>.</summary>
    public ModLevelSystems<TBuild> InsertBefore(string existing, string name, Action<TBuild> build)
        => Edit(systems => systems.InsertBefore(existing, new LevelSystem<TBuild>(name, build)), build, existing);

    /// <summary>Puts <paramref name="build"/> immediately after the system named <paramref name="existing"/>.</summary>
    public ModLevelSystems<TBuild> InsertAfter(string existing, string name, Action<TBuild> build)
        => Edit(systems => systems.InsertAfter(existing, new LevelSystem<TBuild>(name, build)), build, existing);

    /// <summary>Replaces the system named <paramref name="existing"/>, keeping its name.</summary>
    public ModLevelSystems<TBuild> Replace(string existing, Action<TBuild> build)
        => Edit(systems => systems.Replace(existing, new LevelSystem<TBuild>(existing, build)), build, existing);

    /// <summary>Takes the system named <paramref name="existing"/> out of the pipeline.</summary>
    public ModLevelSystems<TBuild> Remove(string existing)
    {
        ArgumentException.ThrowIfNullOrEmpty(existing);
        // Remove has no build delegate to check, so it records its edit directly instead of going
        // through Edit.
        _edits.Add<TBuild>(systems => systems.Remove(existing));
        return this;
    }

    /// <summary>
    /// Edits are only recorded here and applied to the pipeline later, so an unknown existing name
    /// cannot be detected at this point.
    /// </summary>
    private ModLevelSystems<TBuild> Edit(Action<LevelSystems<TBuild>> edit, Action<TBuild>? build, string? existing = null)
    {
        ArgumentNullException.ThrowIfNull(build);
        // Add passes no existing name; a null therefore means "none", while an empty string is
        // rejected.
        if (existing is not null)
            ArgumentException.ThrowIfNullOrEmpty(existing);
        _edits.Add(edit);
        return this;
    }
}
