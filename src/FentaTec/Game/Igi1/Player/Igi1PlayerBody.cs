using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The detection candidate an alerted soldier's perception test scores the player against:
/// the player's feet and eyes, whether the player keeps low, and whether the player is active.
/// </summary>
public sealed class Igi1PlayerBody(Func<PlayerCamera?> rig, HumanTask task) : IHumanBodyState
{
    /// <summary>
    /// With no rig the feet fall back to the default vector.
    /// </summary>
    public Vector3d Feet => rig()?.Body.Position ?? default;

    public Vector3d Eyes
    {
        get
        {
            Vector3d feet = Feet;
            bool crouched = rig()?.Body.IsCrouched ?? false;
            // The eye mark depends on crouching, so the eye height changes as the player keeps
            // low.
            return feet with { Z = feet.Z + Igi1HumanAi.DetectionMarkAboveFeet(crouched) };
        }
    }

    public bool IsKeepingLow => rig()?.Body.IsCrouched ?? false;

    /// <summary>
    /// Inactive while there is no rig, whatever the task state.
    /// </summary>
    public bool IsActive => rig() is not null && ConditionalContainerGate.IsTaskActive(task);
}
