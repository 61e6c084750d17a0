/*
 * Turns one declared smoke task into a particle emitter. The constructor reads the task's values
 * once, with fixed defaults. Bind creates a Particle2DSystem from them. Each Run shifts old
 * particles if the plume moved, refreshes the generate factor and passes every setting to the
 * SmokePlumeEmitter. Follow may move Position between runs to carry the plume along with an
 * ancestor task.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

public sealed class Igi1SmokePlume
{
    private readonly SmokePlumeEmitter<X87> _emitter = new();
    /// <summary>
    /// Run moves existing particles by the distance the plume travelled since its previous call;
    /// _moved is false until the first Run after Bind, so no stale offset from an earlier system is
    /// applied.
    /// </summary>
    private Vector3d _lastPosition;
    private bool _moved;
    private GameTask? _carrier;
    private Vector3d _local;

    internal Igi1SmokePlume(DeclaredTask task)
    {
        Task = task;
        Position = Vector(task, "Position");
        float alpha = Real(task, "Alpha", 0);
        // Direction is the M13, M23 and M33 entries of RotationZ(Gamma) times RotationX(Alpha);
        // with both angles missing it comes out as (0, 0, 1).
        Matrix3f pose = Matrix3f.RotationZ(Real(task, "Gamma", 0)) * Matrix3f.RotationX(alpha);
        Direction = new Vector3f(pose.M13, pose.M23, pose.M33);
        MaxParticles = (int)Real(task, "Number of Particles", 100);
        Radius = Real(task, "Radius", 0);
        MaxRandomAngle = Real(task, "Maximum Random Angle", 0.7853982f);
        MinVelocity = Real(task, "Minimum Velocity", 4.5f);
        MaxVelocity = Real(task, "Maximum Velocity", 6);
        Colour = task.TryGetValue("Colour", out object? colour) && colour is Vector3f vector
            ? vector
            : new Vector3f(2, 2, 2);
        LifeTime = Real(task, "Life Time", 0.5f);
        FadeTime = Real(task, "Fade Time", 1);
        FadeMode = (int)Real(task, "Fade Mode", 0);
        Sprite = (int)Real(task, "Sprite index", 3);
        Size = Real(task, "Particle Size", 0.5f);
        SizeDelta = Real(task, "Particle Size Delta", 2.6666667f);
        MinRotation = Real(task, "Minimum Rotation Speed", 0);
        MaxRotation = Real(task, "Maximum Rotation Speed", 0);
        Intensity = Real(task, "Intensity", 1);
        GenerateFactor = Real(task, "Initial generate factor value", 30);
        GenerateExpression = task.TryGetValue("Generate factor", out object? generate) && generate is string expression
            ? expression
            : string.Empty;
        // Only a boxed true turns this on; a missing key, false or a value of any other type
        // leaves it off.
        MovesParticles = task.TryGetValue("Move Particles", out object? move) && move is true;
    }

    public DeclaredTask Task { get; }
    public Vector3d Position { get; private set; }

    public void Follow(Func<GameTask, (Vector3d Position, Matrix3f Pose)?> pose)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // The first ancestor for which pose returns a value becomes the carrier for good; if none
        // does, the search repeats on the next call.
        if (_carrier is null)
            for (GameTask? parent = Task.Parent; parent is not null; parent = parent.Parent)
                if (pose(parent) is { } start)
                {
                    _carrier = parent;
                    // The offset is stored through the start pose, then mapped back through the
                    // transposed current pose on this and every later call.
                    _local = start.Pose.Transform(Position - start.Position);
                    break;
                }
        if (_carrier is not null && pose(_carrier) is { } current)
            Position = current.Position + current.Pose.Transposed().Transform(_local);
    }
    public Vector3f Direction { get; }
    public int MaxParticles { get; }
    public float Radius { get; }
    public float MaxRandomAngle { get; }
    public float MinVelocity { get; }
    public float MaxVelocity { get; }
    public Vector3f Colour { get; }
    public float LifeTime { get; }
    public float FadeTime { get; }
    public int FadeMode { get; }
    public int Sprite { get; }
    public float Size { get; }
    public float SizeDelta { get; }
    public float MinRotation { get; }
    public float MaxRotation { get; }
    public float Intensity { get; }
    public double GenerateFactor { get; set; }
    public string GenerateExpression { get; }
    public bool MovesParticles { get; }
    public Particle2DSystem? System { get; private set; }

    public void Bind(Particle2DModule module)
    {
        ArgumentNullException.ThrowIfNull(module);
        string texture = SmokePlume.SpriteFor(Sprite);
        // A Size of 0.5 gives 0.5 × 4096 = 2048, and the default colour channel of 2 gives 2 × 63
        // = 126.
        float size = ((X87)Size * (X87)4096d).F;
        var look = new Particle2DLook(
            texture,
            false,
            module.FramesOf(texture),
            0,
            new Vector3f(((X87)Colour.X * (X87)63f).F, ((X87)Colour.Y * (X87)63f).F,
                ((X87)Colour.Z * (X87)63f).F),
            size,
            size,
            409600,
            SmokePlume.TransparencyFor(FadeMode) | 0x40000,
            0);
        System = module.New(look, Vector3f.Zero, ((X87)SizeDelta * (X87)0.033333335f).F,
            MaxParticles, null);
        System.IsSelfDestruct = false;
        _moved = false;
    }

    public void Run(IgiRandom random, LevelExpressionRuntime? expressions)
    {
        ArgumentNullException.ThrowIfNull(random);
        Particle2DSystem? system = System;
        if (system is null) return;
        if (_moved && MovesParticles) system.MoveParticles(Position - _lastPosition);
        _moved = true;
        _lastPosition = Position;
        // If the expression is empty, the runtime is null or evaluation fails, GenerateFactor
        // keeps its last value, which scripts may also have set through vGenerateFactor.
        if (GenerateExpression.Length > 0 && expressions?.TryEvaluateReal(
            GenerateExpression,
            Task,
            out double factor) == true)
            GenerateFactor = factor;
        // Times are multiplied by 30: a Life Time of 0.5 gives 15, and a Fade Time of 1 gives 30 /
        // Intensity, so 30 at Intensity 1 and 15 at Intensity 2.
        _emitter.Emit(system, random, GenerateFactor, Position, Radius, Direction,
            MaxRandomAngle, MinVelocity, MaxVelocity, Intensity,
            MinRotation, MaxRotation,
            (int)((X87)LifeTime * (X87)30d).Value,
            (int)((X87)FadeTime * (X87)30d / (X87)Intensity).Value);
    }

    private static Vector3d Vector(DeclaredTask task, string name) =>
        task.TryGetValue(name, out object? value) && value is Vector3d point ? point : default;

    /// <summary>
    /// Float, double, int and short values all come back as float; a missing key or a value of any
    /// other type gives fallback.
    /// </summary>
    private static float Real(DeclaredTask task, string name, float fallback) =>
        task.TryGetValue(name, out object? value) ? value switch
        {
            float result => result,
            double result => (float)result,
            int result => result,
            short result => result,
            _ => fallback,
        } : fallback;
}
