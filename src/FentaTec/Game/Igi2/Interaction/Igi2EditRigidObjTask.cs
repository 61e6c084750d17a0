/*
 * Keeps a rigid object's live pose apart from its script placement. The live pose is a position
 * plus a flat rotation array. OnParsed seeds the live pose from the Position and Orientation
 * parameters. After that, path riding, attachment updates and loaded state all move the object
 * through Ride. Ride saves the previous pose once per tick, stores the new one, reposes any bound
 * collision solids and then updates attached children. Run notices a tick with no Ride and makes
 * the last pose equal the current one, so LastPosition and CurrentPosition match while the object
 * is at rest.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Paths;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;
using FentaTec.Game.Saves;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>A rigid level object that follows a path guide or an attached parent and carries its collision solids along.</summary>
public sealed class Igi2EditRigidObjTask : Igi2Task, FentaTec.Game.Igi2.World.IIgi2PlacedTask, IIgi2Mover, FentaTec.Game.World.IAttachParent, FentaTec.Game.Igi2.Paths.IIgi2PathRider, FentaTec.Game.Igi2.Flow.IIgi2CameraTarget, IIgi2Carried, IIgi2Attached, FentaTec.Game.Saves.ISavedState
{
    /// <summary>
    /// Live rotation as the flat array EngineEuler.Rotation returns. Ride reads indexes 0 to 8 of
    /// it into a Matrix3f, so it must hold at least nine values.
    /// </summary>
    private float[] _orientation = EngineEuler.Rotation(0f, 0f, 0f);
    private Vector3d _position, _lastPosition;
    private float[] _lastOrientation = EngineEuler.Rotation(0f, 0f, 0f);
    /// <summary>
    /// Tick of the latest Ride. Starting at int.MinValue means the first Ride at any real tick
    /// counts as a new tick and saves the previous pose.
    /// </summary>
    private int _movedTick = int.MinValue;
    private bool _isMoving;
    private readonly Igi2Attachment _attachment = new();
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();
    /// <summary>
    /// Filled by Built on first read and never cleared here, so later changes to Position or
    /// Orientation do not show in Built.
    /// </summary>
    private Igi2Pose _built;

    public const string TypeName = "EditRigidObj";

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Int32, "RenderGroup")]
    public int RenderGroup { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Protect from shadows")]
    public bool IsProtectFromShadows { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Excluded from clipping against portals")]
    public bool IsExcludedFromPortalClipping { get; set; }

    public Func<string, MefModel> Models { get; set; }
    public Igi2MagicObjTypes Magic { get; set; }
    public Igi2SplinePathGuideTask Guide { get; private set; }
    /// <summary>
    /// The zero vector while Connect has not set a guide.
    /// </summary>
    public Vector3f ParentSpeed => Guide?.Velocity ?? default;
    public Igi2Pose Built => _built ??= Igi2Pose.FromAngles(Position, Orientation);
    public Vector3d CurrentPosition => _position;
    public IReadOnlyList<float> CurrentOrientation => _orientation;
    public Vector3d LastPosition => _lastPosition;
    public IReadOnlyList<float> LastOrientation => _lastOrientation;
    public Vector3d CameraTargetPosition => _position;
    public IReadOnlyList<float> CameraTargetOrientation => _orientation;
    public Vector3d AttachPosition => _position;
    public IReadOnlyList<float> AttachOrientation => _orientation;

    /// <summary>
    /// Replaces the solid list that Ride reposes; null throws and leaves the old list in place.
    /// </summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        _solids = solids ?? throw new ArgumentNullException(nameof(solids));
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // A Ride happened on an earlier tick but not this one, so the object has stopped. Example:
        // Ride at tick 10, then Run at tick 11 with no Ride, clears _isMoving and LastPosition
        // becomes CurrentPosition.
        if (_isMoving && level.Ticks != _movedTick)
        {
            _isMoving = false;
            _lastPosition = _position;
            // Copied so the last pose and the live pose never share one array.
            _lastOrientation = _orientation.ToArray();
        }

        level.RunChildren(this);
    }

    public void Ride(Vector3d position, IReadOnlyList<float> orientation, int tick)
    {
        ArgumentNullException.ThrowIfNull(orientation);
        _isMoving = true;
        // Only the first Ride in a tick saves the previous pose. Later Rides in the same tick
        // overwrite only the current pose, so LastPosition stays the pose from before that tick.
        if (tick != _movedTick)
        {
            _movedTick = tick;
            _lastPosition = _position;
            _lastOrientation = _orientation.ToArray();
        }

        // Copied so later changes by the caller to its list cannot alter this pose.
        _orientation = orientation.ToArray();
        _position = position;
        // Solids move only when Bind gave a non-empty list and Models is set. The pattern also
        // captures Models in a local.
        if (_solids.Count > 0 && Models is Func<string, MefModel> models)
        {
            float[] rotation = _orientation;
            // The solid pose is built from the live rotation matrix, not from the Euler
            // Orientation parameter.
            var solidPose = Igi2Pose.FromMatrix(
                _position,
                new Matrix3f(rotation[0], rotation[1], rotation[2], rotation[3], rotation[4], rotation[5], rotation[6], rotation[7], rotation[8]));
            Igi2CollisionWorld.Repose(_solids, models, Model, solidPose, Magic);
        }

        // Children update only after this object's own pose and solids are final.
        Igi2Attachment.UpdateChildren(this);
    }

    public bool AttachTo(FentaTec.Game.World.IAttachParent parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // Once Connect has set a guide, attaching is refused and false is returned.
        if (Guide != null)
        {
            return false;
        }

        _attachment.Attach(parent, _position, _orientation);
        return true;
    }

    public void UpdateAttachment()
    {
        // Rides only when the attachment yields a pose. A rigid-object parent lends its Ride tick,
        // so this child saves its last pose in the same tick as the parent. Any other parent
        // passes this object's own last tick, which counts as the same tick and leaves
        // LastPosition unchanged.
        if (_attachment.TryResolve(out Vector3d position, out float[] orientation))
        {
            Ride(position, orientation, (_attachment.Parent as Igi2EditRigidObjTask)?._movedTick ?? _movedTick);
        }
    }

    /// <summary>
    /// Null throws; the guide is also what makes AttachTo refuse.
    /// </summary>
    public void Connect(Igi2SplinePathGuideTask guide) => Guide = guide ?? throw new ArgumentNullException(nameof(guide));

    int IIgi2Mover.Id => Id;
    /// <summary>
    /// Returns false for unknown names, and also for Model if it has been set to null.
    /// </summary>
    public bool TryGetValue(string name, out object value)
    {
        value = name switch
        {
            "Position" => Position,
            "Orientation" => Orientation,
            "Model" => Model,
            "RenderGroup" => RenderGroup,
            "Protect from shadows" => IsProtectFromShadows,
            "Excluded from clipping against portals" => IsExcludedFromPortalClipping,
            _ => null
        };
        return value != null;
    }

    protected override void OnParsed()
    {
        Vector3f orientation = Orientation;
        // Converts the parsed Euler angles X, Y, Z into the live rotation. It also sets the last
        // pose equal to the current one, so the object does not appear to move on its first tick.
        _orientation = EngineEuler.Rotation(orientation.X, orientation.Y, orientation.Z);
        _position = Position;
        _lastPosition = _position;
        _lastOrientation = _orientation.ToArray();
    }

    public bool IsSaved
    {
        get
        {
            // Walks up the parent chain and returns true at the first ancestor whose type name is
            // "Dynamic". It returns false after the root.
            for (FentaTec.Engine.Tasks.GameTask p = Parent; p != null; p = p.Parent)
                if (p.Type.Name == "Dynamic")
                    return true;
            return false;
        }
    }

    public void WriteState(StateWriter writer)
    {
        Igi2ModelObjState.Write(writer, _position, _orientation, true);
    }

    public void ReadState(StateReader reader)
    {
        (Vector3d position, float[] orientation, _) = Igi2ModelObjState.Read(reader);
        // Passes the current _movedTick, so the loaded pose replaces the current pose without
        // saving a last pose. Solids and children are still updated, and the _isMoving flag set by
        // Ride makes the next Run at a later tick copy the loaded pose into the last pose.
        Ride(position, orientation, _movedTick);
    }


    protected override IReadOnlyList<FentaTec.Engine.Tasks.TaskParameter> ScriptParameters => GeneratedScriptParameters;
    /// <summary>
    /// Listed in the same order BindScriptParameters reads them.
    /// </summary>
    private static readonly FentaTec.Engine.Tasks.TaskParameter[] GeneratedScriptParameters = new FentaTec.Engine.Tasks.TaskParameter[] { new FentaTec.Engine.Tasks.TaskParameter("Position", FentaTec.Engine.Tasks.ScriptParamType.Real64x3), new FentaTec.Engine.Tasks.TaskParameter("Orientation", FentaTec.Engine.Tasks.ScriptParamType.Real32x9), new FentaTec.Engine.Tasks.TaskParameter("Model", FentaTec.Engine.Tasks.ScriptParamType.VarString), new FentaTec.Engine.Tasks.TaskParameter("RenderGroup", FentaTec.Engine.Tasks.ScriptParamType.Int32), new FentaTec.Engine.Tasks.TaskParameter("Protect from shadows", FentaTec.Engine.Tasks.ScriptParamType.Bool8), new FentaTec.Engine.Tasks.TaskParameter("Excluded from clipping against portals", FentaTec.Engine.Tasks.ScriptParamType.Bool8) };
    /// <summary>
    /// Reads values in a fixed order. Reading one out of order would shift every later value into
    /// the wrong property.
    /// </summary>
    protected override void BindScriptParameters(FentaTec.Engine.Tasks.ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        RenderGroup = reader.ReadInt32();
        IsProtectFromShadows = reader.ReadBool8();
        IsExcludedFromPortalClipping = reader.ReadBool8();
    }

    /// <summary>
    /// Known names return true even when the value is null.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Model": value = Model; return true;
            case "RenderGroup": value = RenderGroup; return true;
            case "Protect from shadows": value = IsProtectFromShadows; return true;
            case "Excluded from clipping against portals": value = IsExcludedFromPortalClipping; return true;
        }
        return base.TryGetScriptValue(name, out value);
    }

    /// <summary>
    /// A known name with a value of the wrong type returns false without trying the base class.
    /// Setting Position or Orientation here does not move the live pose, which is seeded only by
    /// OnParsed.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d t0) { Position = t0; return true; } return false;
            case "Orientation": if (value is Vector3f t1) { Orientation = t1; return true; } return false;
            case "Model": if (value is string t2) { Model = t2; return true; } return false;
            case "RenderGroup": if (value is int t3) { RenderGroup = t3; return true; } return false;
            case "Protect from shadows": if (value is bool t4) { IsProtectFromShadows = t4; return true; } return false;
            case "Excluded from clipping against portals": if (value is bool t5) { IsExcludedFromPortalClipping = t5; return true; } return false;
        }
        return base.TrySetScriptValue(name, value);
    }
}
