/*
 * Vehicle task type with a sound text value and a flag for train children; Run returns false.
 */
using System.Linq;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

public sealed class TrainTask : VehicleTask
{
    public const string TypeName = "Train";

    public string PlaySound => DeclaredTaskValues.TextOrEmpty(this, "Play Sound");

    /// <summary>
    /// True when any direct child is a train task; false with no children.
    /// </summary>
    public bool PullsWagons => Children.Any(child => child is TrainTask);

    private protected override bool Run(LevelVehicles vehicles)
    {
        return false;
    }
}
