using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Engine.Tasks;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>
/// Task_Train: lays a train and its carriages out along a railroad path.
/// </summary>
/// <remarks>
/// The task's <c>Position</c> is a distance along the path. Each frame the envelope's thrust
/// eases the applied thrust, which advances the position; the rake is then walked back car by car
/// by each car's model length, and every car is placed facing from its front point to its back one,
/// shifted by its displacement. Carriages are child train tasks of the rake's head. While the train
/// moves, the kill attachments on its model sweep the humans.
/// </remarks>
public sealed class Igi2TrainTask : Igi2Task, IIgi2Mover, IIgi2AnimTarget, IAttachParent, ISavedState
{
    /// <summary>
    /// The MAGIC.DAT type name that identifies a train.
    /// </summary>
    public const string TypeName = "Train";

    /// <summary>
    /// Channel value that leaves the ideal thrust unchanged.
    /// </summary>
    public const float HoldThrust = -1f;

    /// <summary>
    /// Factor from a thrust-scaled top speed in km/h to the track advance per tick.
    /// </summary>
    public const double KilometresPerHourToTicks = 37.925926208496094;

    /// <summary>
    /// The game's RailroadQTaskID script parameter: the level scripts reference the train by this
    /// integer rather than by name.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "RailroadQTaskID")]
    public int RailroadId { get; set; } = -1;

    /// <summary>
    /// The train's model name ("Model").
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// The share of the gap to the ideal thrust the applied thrust closes each frame ("Acceleration").
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Acceleration")]
    public float Acceleration { get; set; } = 0.05f;

    /// <summary>
    /// Top speed at full thrust, in km/h ("MaxSpeed").
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "MaxSpeed")]
    public float MaxSpeed { get; set; } = 200f;

    /// <summary>
    /// The "Original thrust" script parameter: the thrust the train starts with.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Original thrust")]
    public float OriginalThrust { get; set; }

    /// <summary>
    /// The "Position" script parameter: the distance along the path the train starts at.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Position")]
    public float OriginalPosition { get; set; }

    /// <summary>
    /// Whether the train runs backwards along the path ("Flip Direction").
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Flip Direction")]
    public bool FlipDirection { get; set; }

    /// <summary>
    /// Lateral shift of each car body from the track centreline ("Displacement X").
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Displacement X")]
    public float DisplacementX { get; set; }

    /// <summary>
    /// Vertical shift of each car body from the track line ("Displacement Z").
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Displacement Z")]
    public float DisplacementZ { get; set; }

    /// <summary>
    /// The sound loop's script expression ("Play Sound"): while it evaluates non-zero each run
    /// sustains the train sound at the train's position, ending it as soon as the expression
    /// goes inactive.
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Play Sound")]
    public string PlaySound { get; set; } = string.Empty;

    /// <summary>
    /// -1 marks that Run has not executed yet, so the first level tick always runs.
    /// </summary>
    private int _runTick = -1;
    private Igi2SplinePath? _path;
    private float _length;
    private Igi2TrainTask[] _rake = [];
    private float _realThrust;
    private float _idealThrust;
    private float _speed;
    private float _position;
    private Vector3d _at;
    private Vector3d _lastAt;
    /// <summary>
    /// Row-major 3×3 matrix that starts as the identity. Rows() turns it back into a Matrix3f.
    /// </summary>
    private float[] _orientation = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
    private float[] _lastOrientation = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
    private Igi2Pose? _built;
    private bool _isValidPosition;
    /// <summary>
    /// int.MinValue never matches a real flow tick, so the first Place always captures the previous
    /// pose.
    /// </summary>
    private int _movedTick = int.MinValue;
    private LevelExpression? _playSound;
    private Igi2Sound? _sound;
    /// <summary>
    /// Number of carriages behind the head. It chooses which loop sound plays.
    /// </summary>
    private int _carriages;

    /// <summary>
    /// Whether the train is a carriage of a rake rather than its head.
    /// </summary>
    public bool IsCarriage => Parent is Igi2TrainTask;

    /// <summary>
    /// Gets the train's length.
    /// </summary>
    public float Length => _length;

    /// <summary>
    /// Gets the thrust applied this frame.
    /// </summary>
    public float Thrust => _realThrust;

    /// <summary>
    /// Gets the thrust the envelope is steering towards.
    /// </summary>
    public float IdealThrust => _idealThrust;

    /// <summary>
    /// Gets the train's advance along the track this frame.
    /// </summary>
    public float Speed => _speed;

    /// <summary>
    /// Gets the train's position along the track.
    /// </summary>
    public float Distance => _position;

    /// <summary>
    /// Gets the train sound the loop is sustaining, or <c>null</c> when it is silent.
    /// </summary>
    public Igi2Sound? Sound => _sound;

    /// <summary>
    /// Gets the soundset the loop's sound is created from.
    /// </summary>
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>
    /// Gets or sets the resolver from a model name to its MEF model.
    /// </summary>
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>
    /// Prepares the rake: measures the train, collects its carriages, resets the run state and,
    /// when a path is given, lays the rake out on it.
    /// </summary>
    /// <param name="models">Resolver from a model name (no extension) to its MEF model.</param>
    /// <param name="path">The path it stands on, or <c>null</c> when its head lays it out.</param>
    public void Prepare(Func<string, MefModel?> models, Igi2SplinePath? path)
    {
        ArgumentNullException.ThrowIfNull(models);
        Models = models;
        // A model that cannot be measured gives length 0. UpdateAnimData raises it to 1 on later
        // frames.
        _length = Igi2Train.TryMeasure(Model, models, out float length) ? length : 0f;
        // The head comes first and the child trains follow in child order. Move relies on this
        // order to lay out the cars.
        _rake = [this, .. Children.OfType<Igi2TrainTask>()];
        _carriages = _rake.Length - 1;
        _position = OriginalPosition;
        _realThrust = 0f;
        _idealThrust = 0f;
        _isValidPosition = false;
        foreach (Igi2TrainTask car in _rake.Skip(1))
        {
            // Carriages get a null path. Only the head walks the path, and it places the carriages
            // itself.
            car.Prepare(models, null);
        }
        _path = IsCarriage ? null : path;
        if (_path is not null)
        {
            // int.MinValue is used as the flow tick for this first layout. The loop below then
            // sets each car's last pose equal to its current pose, so the first frame shows no
            // movement.
            Move(int.MinValue);
            foreach (Igi2TrainTask car in _rake)
            {
                car._built = Igi2Pose.FromMatrix(car._at, Rows(car._orientation));
                car._lastAt = car._at;
                car._lastOrientation = [.. car._orientation];
            }
        }
    }

    private IReadOnlyList<Igi2RigidObject> _solids = [];

    /// <summary>
    /// Binds the level's shared solid list, rebuilding the kill attachments.
    /// </summary>
    /// <param name="solids">The level's shared solids.</param>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        _solids = solids ?? throw new ArgumentNullException(nameof(solids));
        // If the resolver, the MAGIC.DAT data or the train's model is missing, the train carries
        // no kill attachments. Bind must run after Models and Magic are set, or the zones stay
        // empty.
        _deathZones = Models is not { } models || Magic is not { } magic
            || models(Model) is not { } model
            ? []
            : Igi2DeathZone.Find(model, magic, models, solids);
    }

    /// <summary>
    /// Gets the kill attachments this train carries: one per attachment of its model that
    /// MAGIC.DAT types as a <see cref="Igi2DeathZone.TypeName"/>.
    /// </summary>
    public IReadOnlyList<Igi2DeathZone> DeathZones => _deathZones;
    private IReadOnlyList<Igi2DeathZone> _deathZones = [];

    /// <summary>
    /// Gets the rake this train leads: the train itself followed by every carriage in child order.
    /// </summary>
    public IReadOnlyList<Igi2TrainTask> Rake => _rake;

    /// <summary>Gets or sets the humans a swept-on DeathZone kills.</summary>
    public IReadOnlyList<Igi2Human> Humans { get; set; } = [];

    /// <summary>Gets the channels the train sound is driven by: loudness, then whether the train is under thrust.</summary>
    public IReadOnlyList<float> SoundChannels { get; } = new float[2];

    /// <summary>
    /// Gets the level's MAGIC.DAT, set before the level runs.
    /// </summary>
    public Igi2MagicObjTypes? Magic { get; set; }

    /// <summary>
    /// Gets a train's built pose: where the layout put its body.
    /// </summary>
    public Igi2Pose Built => _built ?? Igi2Pose.FromMatrix(_at, Matrix3f.Identity);

    /// <summary>Gets the train's current position.</summary>
    public Vector3d CurrentPosition => _at;

    /// <summary>Gets the train's current orientation, row by row.</summary>
    public IReadOnlyList<float> CurrentOrientation => _orientation;

    /// <summary>Gets the position attached objects follow.</summary>
    public Vector3d AttachPosition => _at;

    /// <summary>Gets the orientation attached objects follow, row by row.</summary>
    public IReadOnlyList<float> AttachOrientation => _orientation;

    /// <summary>Gets the train's position before its last move.</summary>
    public Vector3d LastPosition => _lastAt;

    /// <summary>Gets the train's orientation before its last move, row by row.</summary>
    public IReadOnlyList<float> LastOrientation => _lastOrientation;

    int IIgi2Mover.Id => Id;

    /// <summary>
    /// Per-frame envelope update: takes the ideal thrust from the program's first channel unless it
    /// holds <see cref="HoldThrust"/>, eases the applied thrust towards it and advances the train
    /// along the track; the first frame resets the run state instead.
    /// </summary>
    public void UpdateAnimData(Igi2AnimUpdate update)
    {
        // Only Program is checked. The ideal thrust is read before the first-frame reset below, so
        // a reset on frame 0 discards it.
        ArgumentNullException.ThrowIfNull(update.Program);

        float ideal = update.Program.Channels[0];
        if (ideal != HoldThrust)
        {
            _idealThrust = ideal;
        }
        if (update.Time == 0)
        {
            // The second channel is written with -2 on the first frame only.
            update.Program.WriteChannel(1, -2f);
            _position = OriginalPosition;
            _realThrust = 0f;
            _idealThrust = 0f;
            _isValidPosition = false;
            // The rake is laid out at the start position while thrust is still 0. The original
            // thrust is applied only after this, so the first frame does not move the train.
            Move(update.FlowTick);
            // The first frame's advance uses the raw constant. For example, MaxSpeed 200 and
            // thrust 0.5 give 200 × 0.5 × 37.93 ≈ 3792.6.
            _speed = ((X87Single)MaxSpeed * (X87Single)OriginalThrust * (X87Single)KilometresPerHourToTicks).F;
            _idealThrust = OriginalThrust;
            _realThrust = OriginalThrust;
        }
        else
        {
            // Applies to later frames only, so a train that could not be measured still gets a
            // non-zero length.
            if (Length == 0)
            {
                _length = 1f;
            }
            // Closes a fixed share of the gap each frame. With ideal 1, applied 0 and Acceleration
            // 0.05, the applied thrust becomes 0.05, then 0.0975, and so on. An Acceleration of 0
            // freezes the thrust, and 1 jumps straight to the ideal.
            _realThrust = (((X87Single)_idealThrust - (X87Single)_realThrust) * (X87Single)Acceleration + (X87Single)_realThrust).F;
            // 4096000 × 9.259259e-06 ≈ 37.926, which is the same factor as
            // KilometresPerHourToTicks, written as two terms here.
            _speed = ((X87Single)_realThrust * (X87Single)MaxSpeed * (X87Single)4096000d * (X87Single)9.259259059035685e-06).F;
            // A flipped train runs towards smaller distances. The stored speed keeps its sign.
            _position = ((X87Single)(FlipDirection ? -_speed : _speed) + (X87Single)_position).F;
            Move(update.FlowTick);
        }
    }

    /// <summary>
    /// Sustains the train sound while <see cref="PlaySound"/> holds, runs the children, then lets
    /// the kill attachments sweep the humans while the train moves.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        int tick = level.LevelFlow?.Tick ?? 0;
        // Run does its work at most once per flow tick, even when called more than once.
        if (tick == _runTick)
        {
            return;
        }
        _runTick = tick;
        // The expression is compiled on first use and kept. A later change to PlaySound does not
        // recompile it.
        _playSound ??= Igi2LevelExpressions.Create(PlaySound, Name, level.Natives);
        if (!_playSound.IsEmpty && LevelExpression.Truncate(level.Evaluate(_playSound)) != 0)
        {
            // The sound is created once and then only sustained. It follows _at through the
            // callback, so it tracks the train without being recreated.
            _sound ??= Sounds?.New(
                _carriages != 0 ? "train_loop_1" : "train_loop_2", _at, () => _at,
                null, () => SoundChannels);
        }
        else
        {
            // The sound is deleted as soon as the expression is empty or evaluates to 0.
            _sound?.Delete();
            _sound = null;
        }
        // A carriage follows its head's thrust.
        float thrust = Parent is Igi2TrainTask head ? head._realThrust : _realThrust;
        float loudness = ((X87Single)thrust * (X87Single)5d).F;
        float[] channels = (float[])SoundChannels;
        // Loudness is held within 0.8 to 1. Thrust 0.1 gives 0.5, which is raised to 0.8. Thrust
        // 0.3 gives 1.5, which is cut to 1.
        channels[0] = loudness >= 0.8f ? MathF.Min(loudness, 1f) : 0.8f;
        // Any thrust above 0.001 counts as under thrust. Negative thrust counts as off.
        channels[1] = thrust > 0.001f ? 1f : 0f;
        // Children run after the sound channels are set and before the sweep.
        level.RunChildren(this);
        // Carriages use the head's speed, because only the head advances.
        float speed = Parent is Igi2TrainTask lead ? lead._speed : _speed;
        // A stopped train never kills. The sweep uses the current pose, not the previous one.
        if (_deathZones.Count > 0 && speed != 0f)
        {
            Igi2Pose vehicle = Igi2Pose.FromMatrix(_at, Rows(_orientation));
            foreach (Igi2DeathZone zone in _deathZones)
            {
                // Only the speed's size matters to the zone, so it is passed as an X component.
                // Negative speeds have the same length as positive ones.
                zone.HitTest(vehicle, new Vector3f(speed, 0f, 0f), Humans);
            }
        }
    }

    /// <summary>
    /// Deletes the train sound the loop owns.
    /// </summary>
    public void Remove()
    {
        _sound?.Delete();
        _sound = null;
    }

    private void Move(int flowTick)
    {
        // Carriages have no path, so only a rake's head lays cars out.
        if (_path is null || _rake.Length == 0)
        {
            return;
        }
        float[] distances = new float[_rake.Length];
        for (int i = 0; i < _rake.Length; i++)
        {
            // Each car's length is negated so the cars are walked back behind the head. A flipped
            // train walks forward instead.
            distances[i] = FlipDirection ? _rake[i]._length : -_rake[i]._length;
        }
        // TryWalk must return one more centre than there are cars, because car i uses centres i
        // and i+1. If the walk fails, every car keeps its old pose.
        if (!_path.TryWalk(_position, distances, out Vector3d[] centres))
        {
            return;
        }
        // Saved before the head is placed, because Place sets the flag to true.
        bool wasValid = _isValidPosition;
        _rake[0].Place(centres[0], centres[1], flowTick);
        for (int i = 1; i < _rake.Length; i++)
        {
            // A carriage's flag is cleared when the head had no valid position before this move.
            _rake[i]._isValidPosition &= wasValid;
            _rake[i].Place(centres[i], centres[i + 1], flowTick);
        }
    }

    private void Place(Vector3d front, Vector3d back, int flowTick)
    {
        // The previous pose is captured only on the first Place of each flow tick. Further moves
        // in the same tick keep the pose from before the tick.
        if (flowTick != _movedTick)
        {
            _movedTick = flowTick;
            _lastAt = _at;
            // This is a copy, because the array below is replaced and not overwritten.
            _lastOrientation = [.. _orientation];
        }
        Matrix3f basis = Igi2Train.Facing(front, back);
        // The displacements shift the front point in the facing frame. The car's position is not
        // the midpoint between its ends.
        _at = Igi2Train.Offset(front, basis, DisplacementX, DisplacementZ);
        _orientation =
        [
            basis.M11, basis.M12, basis.M13,
            basis.M21, basis.M22, basis.M23,
            basis.M31, basis.M32, basis.M33,
        ];
        _isValidPosition = true;
        // Collision solids follow the car only after Bind has supplied solids and a resolver has
        // been set.
        if (_solids.Count > 0 && Models is { } models)
        {
            Igi2CollisionWorld.Repose(
                _solids, models, Model, Igi2Pose.FromMatrix(_at, basis), Magic);
        }
    }

    private static Matrix3f Rows(float[] m) => new(
        m[0], m[1], m[2],
        m[3], m[4], m[5],
        m[6], m[7], m[8]);

    /// <summary>
    /// Writes the train's pose and run state.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Igi2ModelObjState.Write(writer, _at, _orientation, true);
        writer.Real(_realThrust);
        writer.Real(_idealThrust);
        writer.Real(_speed);
        writer.Real(_position);
    }

    /// <summary>
    /// Reads the train's run state and, for a rake's head, lays the rake out again.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The pose data is read so the stream stays aligned, but the values are discarded. The
        // pose is rebuilt from the distance.
        Igi2ModelObjState.Read(reader);
        _realThrust = reader.Real();
        _idealThrust = reader.Real();
        _speed = reader.Real();
        _position = reader.Real();
        if (!IsCarriage)
        {
            // Carriages do not lay themselves out. The head's Move places them, so it relies on
            // every carriage being restored before this.
            Move(int.MinValue);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real32),
        new TaskParameter("Original thrust", ScriptParamType.Real32),
        new TaskParameter("RailroadQTaskID", ScriptParamType.Int32),
        new TaskParameter("Model", ScriptParamType.VarString),
        new TaskParameter("Acceleration", ScriptParamType.Real32),
        new TaskParameter("MaxSpeed", ScriptParamType.Real32),
        new TaskParameter("Flip Direction", ScriptParamType.Bool8),
        new TaskParameter("Displacement X", ScriptParamType.Real32),
        new TaskParameter("Displacement Z", ScriptParamType.Real32),
        new TaskParameter("Play Sound", ScriptParamType.LevelExpression),
    ];

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Fields are read in the order of GeneratedScriptParameters, which differs from the order
        // they are declared in.
        OriginalPosition = reader.ReadReal32();
        OriginalThrust = reader.ReadReal32();
        RailroadId = reader.ReadInt32();
        Model = reader.ReadString();
        Acceleration = reader.ReadReal32();
        MaxSpeed = reader.ReadReal32();
        FlipDirection = reader.ReadBool8();
        DisplacementX = reader.ReadReal32();
        DisplacementZ = reader.ReadReal32();
        PlaySound = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = OriginalPosition;
                return true;
            case "Original thrust":
                value = OriginalThrust;
                return true;
            case "RailroadQTaskID":
                value = RailroadId;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Acceleration":
                value = Acceleration;
                return true;
            case "MaxSpeed":
                value = MaxSpeed;
                return true;
            case "Flip Direction":
                value = FlipDirection;
                return true;
            case "Displacement X":
                value = DisplacementX;
                return true;
            case "Displacement Z":
                value = DisplacementZ;
                return true;
            case "Play Sound":
                value = PlaySound;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                // Each case requires the exact boxed type. For example, a double given for a
                // Real32 parameter is rejected.
                if (value is float position)
                {
                    OriginalPosition = position;
                    return true;
                }
                return false;
            case "Original thrust":
                if (value is float thrust)
                {
                    OriginalThrust = thrust;
                    return true;
                }
                return false;
            case "RailroadQTaskID":
                if (value is int railroadId)
                {
                    RailroadId = railroadId;
                    return true;
                }
                return false;
            case "Model":
                if (value is string model)
                {
                    Model = model;
                    return true;
                }
                return false;
            case "Acceleration":
                if (value is float acceleration)
                {
                    Acceleration = acceleration;
                    return true;
                }
                return false;
            case "MaxSpeed":
                if (value is float maxSpeed)
                {
                    MaxSpeed = maxSpeed;
                    return true;
                }
                return false;
            case "Flip Direction":
                if (value is bool flip)
                {
                    FlipDirection = flip;
                    return true;
                }
                return false;
            case "Displacement X":
                if (value is float displacementX)
                {
                    DisplacementX = displacementX;
                    return true;
                }
                return false;
            case "Displacement Z":
                if (value is float displacementZ)
                {
                    DisplacementZ = displacementZ;
                    return true;
                }
                return false;
            case "Play Sound":
                if (value is string playSound)
                {
                    PlaySound = playSound;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
