using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Animation;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Brings up a player's rig: a camera and body set in the world he moves through, and the
/// tuning <c>humanplayer.qvm</c> publishes for it.
/// </summary>
public static class Igi1PlayerRig
{
    /// <summary>
    /// A rig standing in <paramref name="world"/>: it collides with its solids, throws grenades and
    /// traces the terrain through its casts, finds its ladders and walks on the body set.
    /// </summary>
    public static PlayerCamera Build(Igi1PlayerWorld world, BoneAnimationSet body, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(body);
        var rig = new PlayerCamera(logger);
        rig.UseWalls(world.Solids);
        rig.GrenadeWalls = world.GrenadeWalls;
        rig.GrenadeTrace = world.GrenadeTrace;
        rig.TerrainTrace = world.TerrainTrace;
        rig.UseLadders(world.Ladders);
        rig.UseAnimations(body);
        return rig;
    }

    /// <summary>
    /// Runs <c>humanplayer.qvm</c> against the game's natives and keeps what it declared. Ids the
    /// script left unresolved are only reported: the weapon cycle may then name weapons that do
    /// not exist.
    /// </summary>
    public static HumanPlayerConfig ReadTuning(GameLoop game, ResourceRegistry resources, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(logger);
        var config = new HumanPlayerConfig(logger);
        config.Register(game.Natives);
        config.Load(resources, game.Natives);
        if (config.PlaceholderIds.Count > 0)
        {
            logger.Warning("Player", $"humanplayer.qvm left {config.PlaceholderIds.Count} id(s) unresolved; the weapon " +
                                     "cycle may name weapons that do not exist.");
        }

        return config;
    }

    /// <summary>
    /// Gives the rig the script's numbers, weapon cycle, ammunition limits and weapon categories.
    /// The numbers are returned for the player's life to take up; null when the script published
    /// none, and the rig keeps the retail defaults.
    /// </summary>
    public static HumanPlayerParameters? Tune(PlayerCamera rig, HumanPlayerConfig config, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(logger);
        if (config.Parameters is { } numbers)
            rig.UseParameters(numbers);
        else
            logger.Warning("Player", "humanplayer.qvm published no parameters; using the retail defaults.");
        rig.UseWeaponCycle(config.WeaponCycle);
        foreach (var (ammoId, limit) in config.AmmoLimits)
            rig.Weapons?.Ammunition.SetLimit(ammoId, limit);
        rig.Weapons?.UseCategories(config.Categories);
        return config.Parameters;
    }
}
