using FentaTec.Engine.Titles;

namespace FentaTec.Game.World;

/// <summary>
/// Describes a mission as found in a game installation: where its assets live, who it hands over
/// to when completed, and what the briefing shows. The set of missions is build configuration — it
/// enumerates directories on disk, so it belongs to the game, not to the engine.
/// </summary>
public sealed record MissionDescriptor(
    int Id,
    string Name,
    string Description,
    string Tag,
    int NextMissionId,
    string MissionDirectory,
    string CommonPackDirectory,
    string LevelPackDirectory,
    string CommonPackName,
    string LevelPackName,
    string BriefingSprite)
{
    /// <summary>Next-mission id meaning the mission is terminal — everything has been unlocked.</summary>
    public const int NextMissionUndefined = -1;

    /// <summary>The key of the global with the same value.</summary>
    public const string NextMissionUndefinedConstant = "MISSION_NEXT_MISSION_UNDEFINED";

    /// <summary>
    /// Id is the key both the catalogue lookup in the loader and the campaign walk in
    /// MissionProgression compare against, so it must be unique across the catalogue.
    /// </summary>
    public int Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public string Description { get; init; } = Description;

    /// <summary>The mission tag recorded in the player profile.</summary>
    public string Tag { get; init; } = Tag;

    /// <summary>The mission id unlocked on completion.</summary>
    public int NextMissionId { get; init; } = NextMissionId;

    /// <summary>The directory holding <c>desc.ini</c>, the scripts and the graphs.</summary>
    public string MissionDirectory { get; init; } = MissionDirectory;

    /// <summary>
    /// The directory holding the mission's common-pack terrain and scene databases — missions
    /// whose level pack is a copy of another still share their terrain.
    /// </summary>
    public string CommonPackDirectory { get; init; } = CommonPackDirectory;

    /// <summary>The directory holding the mission's level-specific pack.</summary>
    public string LevelPackDirectory { get; init; } = LevelPackDirectory;

    /// <summary>The common pack's base name inside <see cref="CommonPackDirectory"/>.</summary>
    public string CommonPackName { get; init; } = CommonPackName;

    /// <summary>The level pack's base name inside <see cref="LevelPackDirectory"/>.</summary>
    public string LevelPackName { get; init; } = LevelPackName;

    /// <summary>The briefing backdrop sprite archive entry.</summary>
    public string BriefingSprite { get; init; } = BriefingSprite;

    /// <summary>
    /// The packs the mission opens, in order: when non-empty it supersedes the
    /// <see cref="CommonPackDirectory"/>/<see cref="LevelPackDirectory"/>
    /// pair as the mission's pack set. Null on descriptors built directly.
    /// </summary>
    public IReadOnlyList<PackReference>? Packs { get; init; }

    /// <summary>The effective pack arguments: <see cref="Packs"/> when present, otherwise the built-in common+level pair.</summary>
    public IReadOnlyList<PackReference> PacksToOpen =>
        Packs is { Count: > 0 } packs
            ? packs
            : [new PackReference("LOCAL:" + CommonPackDirectory + "/", CommonPackName),
               new PackReference("LOCAL:" + LevelPackDirectory + "/", LevelPackName)];

    /// <summary>Where the <c>MISSION:</c> alias points while this mission is the one loaded.</summary>
    public string MissionAliasTarget => "LOCAL:" + MissionDirectory + "/";

    /// <summary>The base path of the terrain's resource files inside the mission directory.</summary>
    public string TerrainBasePath => MissionAliasTarget + "terrain/terrain";

    /// <summary>The gameplay/options mode the mission requests on load (mission <c>desc.ini</c>
    /// <c>gameMode</c>): <c>EASY</c>/<c>INTERMEDIATE</c>/<c>HARD</c>
    /// or empty when unset (the mission leaves the mode untouched).</summary>
    public string GameMode { get; init; } = string.Empty;

    /// <summary>
    /// This is the form the loader logs on load, for example "mission 3 'Name' (dir)", so its shape
    /// shows up in diagnostics.
    /// </summary>
    public override string ToString() =>
        $"mission {Id} '{Name}' ({MissionDirectory})";
}
