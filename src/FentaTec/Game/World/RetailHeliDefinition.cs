using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Parsed retail helicopter definition.</summary>
public sealed class RetailHeliDefinition {
    /// <summary>
    /// Mass of the helicopter body.
    /// </summary>
    public float Mass { get; set; }

    /// <summary>Ten-word helicopter-handling record.</summary>
    public float[] Record { get; set; } = new float[10];

    /// <summary>Retail Aero_Gridhandle input carried by the helicopter-handling record.</summary>
    public Wing[] Aero { get; set; } = [];

    /// <summary>
    /// Thresholds below which the body may sleep, as with cars.
    /// </summary>
    public float SleepSpeed { get; set; }
    public float SleepSpin { get; set; }
}
