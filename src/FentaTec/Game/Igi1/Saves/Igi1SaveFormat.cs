using FentaTec.Core.Configuration;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi1.Saves;

/// <summary>
/// The game's save format: the schema version, where the save slots are written, and the save context of a mission.
/// </summary>
public static class Igi1SaveFormat
{
    /// <summary>The save schema version.</summary>
    public const int Version = 1;

    /// <summary>The per-user folder the game names its mission saves under; see <see cref="Igi1SaveFormat.Slots"/>.</summary>
    public const string Folder = "saves/igi1";

    /// <summary>The container file extension, <c>.igisave</c>.</summary>
    public const string Extension = ".igisave";

    /// <summary>The id of the root task a save is written from.</summary>
    public const int RootId = -2;

    /// <summary>The environment variable that, when set, overrides the save directory.</summary>
    public const string DirectoryVariable = "FENTATEC_SAVES_DIR";

    /// <summary>The game half of a save context for <paramref name="world"/>.</summary>
    public static SaveContext Context(MissionWorld world) => new()
    {
        Version = Version,
        States = new Igi1SaveStates(world),
        Sections = [.. Igi1SaveStates.Sections(world)],
        RootId = RootId
    };

    /// <summary>Where this game keeps its save slots: under <see cref="DirectoryVariable"/> when set, else the user config directory.</summary>
    public static SaveSlots Slots()
    {
        // An empty variable counts as unset, so the user config directory is used.
        string? root = Environment.GetEnvironmentVariable(DirectoryVariable);
        // The slots carry the schema version, so a bump to Version changes what the slot store is
        // given.
        return new SaveSlots(root is { Length: > 0 } ? root : SettingsPaths.GetUserDirectory(), Folder, Extension, Version);
    }
}
