using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// A soldier's body as a detection candidate: its feet and eyes, whether it keeps low, and
/// whether its task is active.
/// </summary>
public sealed class Igi1SoldierBody(SoldierView view, Func<bool> crouching) : IHumanBodyState
{
    public Vector3d Feet => view.Position;

    public Vector3d Eyes
    {
        get
        {
            Vector3d feet = view.Position;
            // The crouch delegate is read on every query, so the eye height follows the soldier's
            // current posture.
            return feet with { Z = feet.Z + Igi1HumanAi.DetectionMarkAboveFeet(crouching()) };
        }
    }

    public bool IsKeepingLow => crouching();

    /// <summary>
    /// Activity comes from the soldier's task only, with no presence check like the player's.
    /// </summary>
    public bool IsActive => ConditionalContainerGate.IsTaskActive(view.Soldier);
}
