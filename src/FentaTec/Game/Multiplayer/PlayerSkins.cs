using FentaTec.Core.Configuration;

namespace FentaTec.Game.Multiplayer;

/// <summary>A model a player can appear as in co-op.</summary>
/// <param name="Id">How the player picks it — <c>coop_skin</c>.</param>
/// <param name="Name">The name shown in the pause menu.</param>
/// <param name="Model">The <c>.dff</c> to play it with.</param>
/// <param name="HomeLevel">The level whose <c>.ini</c> gives its animations.</param>
/// <param name="Skeleton">The level's <c>.3d</c> whose frame hierarchy the model's
/// render groups walk.</param>
public sealed record PlayerSkin(string Id, string Name, string Model, int HomeLevel, int Skeleton);

/// <summary>The models co-op players can wear.</summary>
[CVarContainer]
public static class PlayerSkins
{
    /// <summary>The game's own player.</summary>
    public static readonly PlayerSkin Default = new("jones", "Jones", "000_01_1", 1, 0);

    /// <summary>The looks a player can pick between.</summary>
    public static readonly IReadOnlyList<PlayerSkin> All =
    [
        Default,
        new("anya", "Anya", "015_01_1", 1, 6),
        new("ekk", "Ekk", "012_01_1", 12, 6),

        new("priboi", "Jach Priboi", "009_01_1", 6, 1),
        new("harrison", "Harrison", "021_01_1", 4, 1),

        new("spetsnaz", "Spetsnaz", "018_01_1", 9, 1),
        new("security", "Security", "019_01_1", 1, 1),
        new("sniper", "Sniper", "001_01_1", 1, 1),

        new("gunner", "Gunner", "011_02_1", 6, 1),
        new("rpg", "RPG Soldier", "013_01_1", 2, 2)
    ];

    /// <summary>
    /// Lookup ignores case, and an unknown or mistyped id falls back to Default instead of failing.
    /// </summary>
    public static PlayerSkin Of(string id)
        => All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? Default;

    /// <summary>
    /// The description lists every id from All, so adding a skin there updates the help text too.
    /// The default must stay an id present in All.
    /// </summary>
    public static readonly StringCVar Chosen = CVar.Text("coop_skin", Default.Id, CVarOptions.Archive,
        help: "The look worn in co-op: " + string.Join(", ", All.Select(s => s.Id)) + ".");
}
