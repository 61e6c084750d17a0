/*
 * Pairs a level task with a placed pickup whose collected flag goes through state exchange; the
 * task reports pickup by reading that flag.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

// A generic pickup task bound from the level's task data.
public sealed class GenericPickupTask : DeclaredLevelTask
{
    public const string TypeName = "GenericPickup";
    public GenericPickup Pickup { get; set; }
    /// <summary>
    /// With no pickup bound, this reports false rather than throwing.
    /// </summary>
    public bool IsPickedUp => Pickup?.IsCollected ?? false;

    public override void Run(LevelRun level)
    {
        // Running only checks that the level is non-null and changes nothing else.
        ArgumentNullException.ThrowIfNull(level);
    }
}

// A placed pickup and its saved collected flag.
public sealed class GenericPickup : IExchangedState, ISavedState
{
    public GenericPickup(DeclaredTask task, Vector3d position, Matrix3f orientation, string modelName)
    {
        this.Task = task;
        this.Position = position;
        this.Orientation = orientation;
        this.ModelName = modelName;
    }
    public DeclaredTask Task { get; }
    public Vector3d Position { get; }
    public Matrix3f Orientation { get; }
    public string ModelName { get; }
    public double ReachRadius { get; set; } = 2867.2;
    public bool IsCollected { get; set; }
    /// <summary>
    /// The collected flag is the only exchanged field; the value returned for the current flag
    /// replaces it.
    /// </summary>
    void IExchangedState.Exchange(StateExchange exchange) => IsCollected = exchange.Bool(IsCollected);
}
