using System.Text.RegularExpressions;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

// The judge for the actor-transform read: whether a task is cut-scene
// driven (the player is shelved during a cut scene, so its task becomes
// its child's, and `PlayerTransform()` abstains rather than answer for
// the runner task standing in for it) or a *vehicle* (a plane/heli/train
// installs the ride handler that carries the player — its real position
// is its pilot's own task, and answering with the vehicle would just trip
// the seam vehicles at every level opening's first ride). Identity is
// ancestry, all of it: `CutSceneTask` groups (or a `$C O_OP_TRIGGER(0x47)`
// container here), and vehicle-typed groups carrying the *pilot's*
// transform — Train2's `Train-klanick stops`, E0Yl03's Train, E1In04's
// begins-with-"Heli" heli and the_plane. Anonymous level-script idle
// containers have none of it and answer stock.
public static partial class CinematicActor
{
    // The cut-scene tell on a case-0 container: the level's own authoring
    // label. The wider opcode-47 containers (N2Fr01's "Friendly Forces")
    // are matched by evaluated activation: an actor boundary gated only by
    // CutScene_*.isRun / nTick / !isFinished is cin.trigger machinery,
    // never stock AIHuman actor AI. Boolean preconditions such as
    // does_escape_player and player_is_alive remain ordinary actor
    // gates.
    // Identity is ancestry — `CutSceneTask` groups, and vehicle-typed groups
    // (plane, heli, train) carrying the *player's* transform: a ride handler
    // over the player would answer the runner task standing in for it with
    // the vehicle's own position. Anonymous level-script idle containers
    // have neither ancestor — stock. See the class doc.
    public static bool IsStaged(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The task itself is not checked, only its ancestors, so a vehicle or cut-scene task is
        // not staged by its own type.
        for (var ancestor = task.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ancestor is CutSceneTask)
            {
                return true;
            }

            if (IsVehicle(ancestor))
            {
                return true;
            }

            // Either an authored cut-scene label or an activation condition gated on a cut scene
            // running marks the container.
            if (ancestor is ConditionalContainerTask container &&
                (IsCutsceneContainer(container.Label) ||
                 ActiveCutsceneCondition().IsMatch(container.Condition)))
            {
                return true;
            }
        }

        return false;
    }

    // A visibly moving platform or transport (case 0x05/0x08): the speed
    // discriminator is read off the class name, like the vehicle check.
    // Helis/planes are vehicles; only car/train-klanick/
    // elevator-w1 actually travel.
    public static bool IsMovingPlatform(GameTask task)
    {
        // Type names match exactly and case-sensitively; Heli and Plane are vehicles here but not
        // moving platforms.
        return task is DeclaredTask declared &&
            (declared.Type?.Name is "Train" or "Car" or "Elevator");
    }

    // The vehicle-typed declared tasks: the player's transform abstains
    // for these and for their descendants (Train2's plane pilot).
    public static bool IsVehicle(GameTask task)
    {
        return task is DeclaredTask declared &&
            declared.Type?.Name is "Train" or "Heli" or "Plane" or "Car";
    }

    private static bool IsCutsceneContainer(string label)
    {
        // Substring matches, ignoring case, so any label containing these phrases counts.
        return label.Contains("cutscene", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("cut scene", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("cut-scene", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("Friendly Forces", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("Guys running for heli", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("Harrison & Men in Heli", StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(
        @"(?:^|[(&|])\s*CutScene_[0-9]+\.(?:isRun|nTick)\b|!\s*CutScene_[0-9]+\.isFinished\b",
        RegexOptions.CultureInvariant)]
    private static partial Regex ActiveCutsceneCondition();
}
