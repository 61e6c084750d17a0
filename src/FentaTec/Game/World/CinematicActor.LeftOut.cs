using System;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

public static partial class CinematicActor
{
    [GeneratedRegex(@"(?:^|[(&|])\s*CutScene_[0-9]+\.(?:isRun|nTick)\b|!\s*CutScene_[0-9]+\.isFinished\b",
        RegexOptions.CultureInvariant)]
    private static partial Regex ActiveCutsceneCondition();

    public static bool IsStaged(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        for (GameTask? current = task.Parent; current is not null; current = current.Parent)
        {
            if (current is CutSceneTask)
                return true;

            // A scripted vehicle is the actor itself; authored triggers within its
            // body graph must not recursively capture it before its sequence starts.
            if (IsVehicle(current))
                return true;

            // In the original executable, actors placed under the cutscene sentinel are
            // hidden until a director launches CutScene_N (FUN_008de1b0). The decorative
            // wrapper may not be declared as a CutSceneTask and instead uses either a
            // label or a nested condition naming its cutscene's running state.
            if (current is ConditionalContainerTask conditional &&
                (IsCutsceneContainer(conditional.Label) ||
                 ActiveCutsceneCondition().IsMatch(conditional.Condition)))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsVehicle(GameTask task)
    {
        return task is DeclaredTask { Type.Name: "Train" or "Heli" or "Plane" or "Car" };
    }

    // Moving terrain and vehicles carry their bound actors. A scripted doorway is not
    // a platform; its occupants must retain their own capsule-ground gravity.
    public static bool IsMovingPlatform(GameTask task)
    {
        return task is DeclaredTask { Type.Name: "Train" or "Car" or "Elevator" };
    }

    private static bool IsCutsceneContainer(string label)
    {
        return label.Contains("cutscene", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("cut scene", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("cut-scene", StringComparison.OrdinalIgnoreCase) ||
               // Original IGI cutscene wrappers are not always told apart by the word
               // "cutscene" in their human-readable labels. The retail PC map names these
               // primary vehicle-animation wrappers explicitly; keeping them staged protects
               // the primary helicopter/train/plane animations from being racy-initialized.
               label.Contains("Friendly Forces", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("Guys running for heli", StringComparison.OrdinalIgnoreCase) ||
               label.Contains("Harrison & Men in Heli", StringComparison.OrdinalIgnoreCase);
    }
}
