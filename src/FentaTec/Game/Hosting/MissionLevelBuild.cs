using System;
using System.Collections.Generic;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Level;
using FentaTec.Game.World;

namespace FentaTec.Game.Hosting;

public class MissionLevelBuild : LevelBuild
{
    readonly Dictionary<Type, object> _made = [];

    public MissionLevelBuild(
        LevelUpdateWalker walker,
        IServiceCatalog services,
        LoadedMission loaded,
        LevelTask levelRoot,
        int id,
        bool promoted,
        MissionState world)
        : base(walker, services)
    {
        // The walker is also passed to the base as the level run, so Run and Walker refer to the
        // same object.
        Walker = walker;
        Mission = world ?? throw new ArgumentNullException(nameof(world));
        Loaded = loaded ?? throw new ArgumentNullException(nameof(loaded));
        LevelRoot = levelRoot ?? throw new ArgumentNullException(nameof(levelRoot));
        Id = id;
        Promoted = promoted;
    }

    public MissionState Mission { get; }
    public LevelUpdateWalker Walker { get; }
    public LoadedMission Loaded { get; }
    public LevelTask LevelRoot { get; }
    public int Id { get; }
    public bool Promoted { get; }
    public MissionStringResolver? MissionText { get; set; }

    /// <summary>Whatever a level's loader stood up per mission for a system to find again,
    /// by type - the ground field, the object field, the ray caster. A system asks for the
    /// field rather than for the walker, so which of the two a mission runs against is not
    /// something a bypass has to remember.</summary>
    public void Keep<T>(T value)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        // One value per exact type: a second Keep of the same type replaces the first, and lookups
        // do not match base types.
        _made[typeof(T)] = value;
    }

    /// <summary>
    /// Returns null when nothing of this exact type was kept.
    /// </summary>
    public T? Kept<T>() where T : class
        => _made.TryGetValue(typeof(T), out object? made) ? (T)made : null;

    public WorldScene? Scene { get; set; }
    public ObjectCollisionIndex? Solids { get; set; }
    public WorldTraceCast? WorldTrace { get; set; }
    // Checked script graphs alongside the scripts, shared intact down a mission.
    public Dictionary<int, GraphFile>? Graphs { get; set; }
}
