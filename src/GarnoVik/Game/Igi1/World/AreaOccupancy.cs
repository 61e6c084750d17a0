/*
 * Chooses the position that counts as inside for area activations and hands it to the mission
 * objectives each tick. A cutscene camera wins over the player, and the player over the free view.
 * Metre positions are scaled by 4096 into mission units. It also handles the Game_CutsceneDelete
 * native by clearing transient projectiles.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi1.World;

// Who counts as inside for area activations: the cutscene camera first, then the player, then the free view.
public static class AreaOccupancy
{
    public static Vector3d? AreaActivationOccupant(
        Vector3d? playerUnits,
        Vector3d? cutsceneViewMetres,
        Vector3d? freeViewMetres = null)
    {
        // With a cutscene camera at (1, 0, 2) metres the result is (4096, 0, 8192) units whatever
        // the player holds; the free view is used only when both others are null.
        return cutsceneViewMetres.HasValue
            ? cutsceneViewMetres.Value * 4096
            : playerUnits.HasValue
                ? playerUnits.Value
                : freeViewMetres.HasValue ? freeViewMetres.Value * 4096 : null;
    }

    // While a cutscene camera is the occupant, the player counts as a second one.
    public static Vector3d? AreaActivationExtraOccupant(Vector3d? playerUnits, Vector3d? cutsceneViewMetres)
    {
        return cutsceneViewMetres.HasValue && playerUnits.HasValue ? playerUnits.Value : null;
    }

    public static void TickAreaActivations(
        MissionObjectiveRuntime? objectives,
        Vector3d? playerUnits,
        int playerTeam,
        Vector3d? cutsceneViewMetres,
        Vector3d? freeViewMetres,
        bool playerAlive)
    {
        objectives?.TickLevelState(
            AreaActivationOccupant(playerUnits, cutsceneViewMetres, freeViewMetres),
            playerTeam,
            AreaActivationExtraOccupant(playerUnits, cutsceneViewMetres),
            playerAlive);
    }

    public static QvmValue? TryHandleCutsceneCleanupNative(string name, Action clearTransientProjectiles)
    {
        ArgumentNullException.ThrowIfNull(clearTransientProjectiles);

        // Null means this native is not handled here; a matching name clears projectiles and
        // returns 1.
        if (!string.Equals(name, "Game_CutsceneDelete", StringComparison.Ordinal))
        {
            return null;
        }

        clearTransientProjectiles();
        return QvmValue.FromInt32(1);
    }
}
