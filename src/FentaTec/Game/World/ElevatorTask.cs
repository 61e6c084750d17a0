using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Level;

namespace FentaTec.Game.World
{
    /// <summary>
    /// One lift as the level declares it (<c>Elevator</c>): its model, its
    /// position and orientation, speeds, sounds and wanted-floor fields,
    /// and the <see cref="PlacedElevator"/> that rides.
    /// </summary>
    public sealed class ElevatorTask : DeclaredLevelTask
    {
        public const string TypeName = "Elevator";

        /// <summary>Number of wanted-floor fields.</summary>
        public const int WantedFloorCount = 10;

        public ITaskRun<ElevatorTask>? Runner { get; set; }

        public PlacedElevator? Elevator { get; set; }

        /// <summary>The declared position, when there is one.</summary>
        public Vector3d? Position => this.TryGetValue("Position", out object? v) && v is Vector3d vec ? vec : null;

        /// <summary>
        /// Orientation is declared as a Vector3f and converted; a missing or differently typed
        /// value gives the identity.
        /// </summary>
        public Matrix3f Orientation => this.TryGetValue("Orientation", out object? v) && v is Vector3f r
            ? WorldScene.ToOrientation(r)
            : Matrix3f.Identity;

        /// <summary>The lift's model name.</summary>
        public string Model => this.Declared<string>("Model", string.Empty);

        /// <summary>The spline-object task id, when it has one.</summary>
        public int? SplineTaskId => this.TryGetValue("SplineObj taskid", out object? v) && v is int i ? i : null;
        /// <summary>
        /// Speed values are read as float and widened to double; each defaults to 1 when
        /// undeclared.
        /// </summary>
        public double MaxSpeed => this.Declared<float>("Max speed", 1);
        public double SpeedInertia => this.Declared<float>("Speed inertia", 1);
        /// <summary>
        /// Text fields default to an empty string when undeclared, so callers test for empty rather
        /// than null.
        /// </summary>
        public string CanStart => this.Declared<string>("Can start", string.Empty);
        public string FloorUp => this.Declared<string>("Floor up", string.Empty);
        public string FloorDown => this.Declared<string>("Floor down", string.Empty);
        public string StartSound => this.Declared<string>("Start sound", string.Empty);
        public string StopSound => this.Declared<string>("Stop sound", string.Empty);
        public string MoveSound => this.Declared<string>("Move sound", string.Empty);

        /// <summary>The declared "Wanted floor N" field.</summary>
        public string WantedFloor(int floor) => this.Declared<string>(
            FormattableString.Invariant($"Wanted floor {floor}"),
            string.Empty);

        public override void Run(LevelRun level)
        {
            ArgumentNullException.ThrowIfNull(level);
            // Without an assigned runner the level decides what to do with the lift.
            if (Runner is { } runner)
                runner.Run(this, level);
            else
                level.RunWithoutHandler(this);
        }
    }
}
