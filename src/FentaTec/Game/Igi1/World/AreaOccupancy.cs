using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// IGI-1 occupant selection for the objective area test: the cut-scene view
/// while one plays, else the player, else the free view.
/// </summary>
public static class AreaOccupancy
{
    /// <summary>
    /// Returns units: the cut-scene or free view in metres is scaled by 4096; the player is already
    /// in units.
    /// </summary>
    public static Vector3d? AreaActivationOccupant(
        Vector3d? playerUnits,
        Vector3d? cutsceneViewMetres,
        Vector3d? freeViewMetres = null)
    {
        if (cutsceneViewMetres is { } cutsceneView)
        {
            // The cut-scene view takes precedence even when a player position exists.
            return cutsceneView * 4096d;
        }
        if (playerUnits is { } player)
        {
            return player;
        }
        return freeViewMetres is { } freeView
            ? (Vector3d?)(freeView * 4096d)
            : null;
    }

    /// <summary>
    /// While a cut-scene view is active, the player's own position also
    /// counts as an occupant; otherwise there is no extra occupant.
    /// </summary>
    public static Vector3d? AreaActivationExtraOccupant(
        Vector3d? playerUnits,
        Vector3d? cutsceneViewMetres)
    {
        // Returns the player only alongside a cut-scene, so the player still counts while the
        // camera occupies the view.
        return cutsceneViewMetres is not null && playerUnits is { } player
            ? (Vector3d?)player
            : null;
    }

    public static void TickAreaActivations(
        MissionObjectiveRuntime? objectives,
        Vector3d? playerUnits,
        int playerTeam,
        Vector3d? cutsceneViewMetres,
        Vector3d? freeViewMetres,
        bool playerAlive)
    {
        // With no objective runtime, nothing is ticked.
        objectives?.TickLevelState(
            AreaActivationOccupant(playerUnits, cutsceneViewMetres, freeViewMetres),
            playerTeam,
            AreaActivationExtraOccupant(playerUnits, cutsceneViewMetres),
            playerAlive);
    }

    /// <summary>
    /// Handles the Game_CutsceneDelete native by clearing transient
    /// projectiles and returning 1; returns null for any other native.
    /// </summary>
    public static QvmValue? TryHandleCutsceneCleanupNative(
        string name,
        Action clearTransientProjectiles)
    {
        ArgumentNullException.ThrowIfNull(clearTransientProjectiles);
        // Ordinal, so names that differ only in case are not handled.
        if (!string.Equals(name, "Game_CutsceneDelete", StringComparison.Ordinal))
        {
            return null;
        }
        clearTransientProjectiles();
        // Returns a 1 result to the script after the projectiles are cleared.
        return QvmValue.FromInt32(1);
    }
}
