using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.World;

/// <summary>
/// A placed <c>GenericPickup</c> task, reached and collected by the player. The weapon model drawn is the pickup's own
/// <c>Model</c> resource.
/// </summary>
public sealed class GenericPickup
{
    internal GenericPickup(DeclaredTask task, Vector3d position, Matrix3f orientation, string modelName)
    {
        Task = task;
        Position = position;
        Orientation = orientation;
        ModelName = modelName;
    }

    /// <summary>The reach test: horizontal distance below the pickup's model-derived marker.</summary>
    public double ReachRadius { get; internal set; } = 2867.2;

    public DeclaredTask Task { get; }

    public Vector3d Position { get; }

    public Matrix3f Orientation { get; }

    /// <summary>The pickup's model resource name.</summary>
    public string ModelName { get; }

    /// <summary>
    /// Set by the registry's reach test and writable through the isPickedUp script variable.
    /// </summary>
    public bool IsCollected { get; internal set; }
}
