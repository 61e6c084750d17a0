/*
 * Animates a flock of birds and turns each bird into wing triangles for drawing. Prepare must run
 * first: it stores the random source, caps the bird count and gives each bird three starting
 * periods, and without it Run does nothing. Project sets the visibility flag from a depth. While
 * the flag is set, Run advances each bird's three counters, draws a new period for any counter
 * that passes its current one, and rebuilds the bird's position and heading from the three phases.
 * Wings reads the Position, Direction and counters that Run left and emits twelve vertices per
 * bird.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.World;

public sealed class Igi2BirdFlockTask : Igi2Task
{
    public const string TypeName = "BirdFlock";

    /// <summary>
    /// Prepare applies this cap to Individuals; setting the property through a script or
    /// TrySetScriptValue does not cap it.
    /// </summary>
    public const int MaximumBirds = 100;

    /// <summary>
    /// The names here match the ScriptParam labels and the TryGet and TrySet cases, and
    /// BindScriptParameters reads the values in this same order.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Radius (meter)", ScriptParamType.Real32),
        new TaskParameter("Cutoff Distance (meter)", ScriptParamType.Real32),
        new TaskParameter("Individuals (max 100)", ScriptParamType.Int32)
    ];

    private Igi2Bird[] _birds = [];

    /// <summary>
    /// Starts true, so a flock that is never projected still runs.
    /// </summary>
    private bool _isSeen = true;

    [ScriptParam(ScriptParamType.Real32, "Radius (meter)")]
    public float Radius { get; set; } = 100f;

    [ScriptParam(ScriptParamType.Real32, "Cutoff Distance (meter)")]
    public float CutoffDistance { get; set; } = 1000f;

    [ScriptParam(ScriptParamType.Int32, "Individuals (max 100)")]
    public int Individuals { get; set; } = 10;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    public IReadOnlyList<Igi2Bird> Birds => _birds;

    public bool IsSeen => _isSeen;

    public Igi2FlockRandom? Random { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Rebuilds the whole flock and discards any earlier birds. Each starting period is a 16-bit
    /// raw value times 1/65536, which lies in [0,1), then times 1200 plus 40. A raw value of 32768
    /// gives 0.5*1200+40 = 640, so periods start between 40 and about 1240.
    /// </summary>
    public void Prepare(Igi2FlockRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        Random = random;
        Individuals = Math.Min(Individuals, MaximumBirds);
        // A negative Individuals stays negative in the property but gives an empty array here, and
        // 150 becomes 100.
        _birds = new Igi2Bird[Math.Max(Individuals, 0)];
        for (int index = 0; index < _birds.Length; index++)
        {
            var bird = new Igi2Bird();
            for (int swing = 0; swing < 3; swing++)
                bird.Periods[swing] = X87Single.ToInt32((X87Single)(ushort)random.Random.NextRaw() * 1.52587890625e-5f * 1200f + 40f);
            _birds[index] = bird;
        }
    }

    /// <summary>
    /// The flock is visible when depth is at most CutoffDistance*4096; the default 1000 gives a
    /// limit of 4,096,000.
    /// </summary>
    public void Project(float depth) => _isSeen = ((X87Single)CutoffDistance * 4096f).F >= depth;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Skips the update when the flock is hidden or when Prepare has not yet supplied a random
        // source.
        if (!_isSeen || Random is not { } random)
            return;
        X87Single positionScale = (X87Single)Radius * 4096f;
        X87Single periodScale = (X87Single)Radius * 0.02f;
        foreach (var bird in _birds)
        {
            for (int swing = 0; swing < 3; swing++)
            {
                // Each counter rises by one per Run, and only when it passes its period is it
                // reset and given a new period.
                if (++bird.Counts[swing] <= bird.Periods[swing])
                    continue;
                bird.Counts[swing] = 0;
                // random30 lies in [20,60), and the new period is random30*Radius*0.02*30. With
                // Radius 100, a draw of 40 gives 40*2*30 = 2400 updates.
                X87Single random30 = (X87Single)(ushort)random.Random.NextRaw() * 1.52587890625e-5f * 40f + 20f;
                bird.Periods[swing] = X87Single.ToInt32(random30 * periodScale * 30f);
            }
            X87Single horizontal = Steps(bird, 0);
            X87Single vertical = Steps(bird, 1);
            X87Single lateral = Steps(bird, 2);
            // The new position comes only from the three phases and Radius, and it replaces the
            // old one. X and Y scale with Radius*4096, while Z uses the fixed 40960.
            var position = new Vector3f(
                ((Igi2SineTable.Sum(horizontal, vertical) * positionScale)).F,
                ((Igi2SineTable.Sum(vertical, lateral) * positionScale)).F,
                ((Igi2SineTable.Sum(horizontal, lateral, true) * 40960f)).F);
            var delta = new Vector3f(position.X - bird.Position.X, position.Y - bird.Position.Y, position.Z - bird.Position.Z);
            // Direction becomes the unit vector from the old position to the new one. If the bird
            // did not move, it stays the zero vector and no division by zero occurs.
            if (delta.X != 0f || delta.Y != 0f || delta.Z != 0f)
            {
                X87Single inverse = 1f / X87Single.Sqrt((X87Single)delta.X * delta.X + (X87Single)delta.Y * delta.Y + (X87Single)delta.Z * delta.Z);
                delta = new((inverse * delta.X).F, (inverse * delta.Y).F, (inverse * delta.Z).F);
            }
            bird.Direction = delta;
            bird.Position = position;
        }
    }

    /// <summary>
    /// Returns four triangles, twelve vertices, per bird in Birds order.
    /// </summary>
    public IReadOnlyList<Vector3f> Wings()
    {
        var result = new List<Vector3f>(_birds.Length * 12);
        foreach (var bird in _birds)
        {
            var wing = bird.Direction;
            var position = bird.Position;
            // span points against the heading and is 819.2 long for a unit heading.
            var span = new Vector3f(((X87Single)wing.X * -819.2000122070312f).F, ((X87Single)wing.Y * -819.2000122070312f).F, ((X87Single)wing.Z * -819.2000122070312f).F);
            float x = wing.Y;
            float y = -wing.X;
            // stroke is the normalized horizontal perpendicular (Y, -X) of the heading; a vertical
            // or zero heading leaves it zero.
            if (x != 0f || y != 0f)
            {
                X87Single inverse = 1f / X87Single.Sqrt((X87Single)x * x + (X87Single)y * y);
                float previousX = (inverse * wing.Y).F;
                y = (inverse * y).F;
                x = previousX;
            }
            var stroke = new Vector3f(((X87Single)x * 4096f).F, ((X87Single)y * 4096f).F, 0f);
            var outer = Add(position, span);
            var inner = Sub(position, span);
            var leading = Add(outer, stroke);
            var trailing = Sub(outer, stroke);
            var leadingTip = Add(leading, span);
            var trailingTip = Add(trailing, span);
            // Flap height follows the second counter's progress through its period, scaled by
            // 3276.8. It is added to Z of the four wing points only, so outer and inner stay where
            // they are.
            float flap = (Igi2SineTable.At((X87Single)(float)bird.Counts[1] / (float)bird.Periods[1] * 61440f) * 3276.800048828125f).F;
            leading = Flapped(leading, flap);
            trailing = Flapped(trailing, flap);
            leadingTip = Flapped(leadingTip, flap);
            trailingTip = Flapped(trailingTip, flap);
            // The first two triangles share the outer-inner edge, and the last two reach out to
            // the tips.
            result.AddRange(
            [
                outer, inner, trailing,
                inner, outer, leading,
                outer, leadingTip, leading,
                outer, trailing, trailingTip
            ]);
        }
        return result;
    }

    /// <summary>
    /// Individuals is stored here without the cap, which Prepare applies later.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Radius = reader.ReadReal32();
        CutoffDistance = reader.ReadReal32();
        Individuals = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Radius (meter)":
                value = Radius;
                return true;
            case "Cutoff Distance (meter)":
                value = CutoffDistance;
                return true;
            case "Individuals (max 100)":
                value = Individuals;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong boxed type returns false and changes nothing; a double for Radius, for
    /// example, fails the float test. Unknown names go to the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Radius (meter)":
                if (value is not float radius)
                    return false;
                Radius = radius;
                return true;
            case "Cutoff Distance (meter)":
                if (value is not float cutoffDistance)
                    return false;
                CutoffDistance = cutoffDistance;
                return true;
            case "Individuals (max 100)":
                if (value is not int individuals)
                    return false;
                Individuals = individuals;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// The phase is (count/period + π)*4096, so it tracks the counter's progress through its
    /// current period.
    /// </summary>
    private static X87Single Steps(Igi2Bird bird, int swing)
        => ((X87Single)(float)bird.Counts[swing] / (float)bird.Periods[swing] + MathF.PI) * 4096f;

    /// <summary>
    /// Lifts a point by flap along Z only.
    /// </summary>
    private static Vector3f Flapped(Vector3f tip, float flap)
        => new(tip.X, tip.Y, ((X87Single)flap + tip.Z).F);

    private static Vector3f Add(Vector3f a, Vector3f b)
        => new(((X87Single)a.X + b.X).F, ((X87Single)a.Y + b.Y).F, ((X87Single)a.Z + b.Z).F);

    private static Vector3f Sub(Vector3f a, Vector3f b)
        => new(((X87Single)a.X - b.X).F, ((X87Single)a.Y - b.Y).F, ((X87Single)a.Z - b.Z).F);
}
