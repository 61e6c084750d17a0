using System;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A shared impact-grenade fire task's effect parameters: the projectile's model and the
/// burst its detonation makes.
/// </summary>
/// <param name="Model">The <c>Model Name</c> tag's body model.</param>
/// <param name="Damage">The <c>Explosion Damage</c> tag, a flat figure.</param>
/// <param name="Radius">The <c>Explosion Radius</c> tag, in metres.</param>
public readonly record struct Igi2ImpactGrenadeParameters(string Model, float Damage, float Radius)
{
    /// <summary>
    /// Reads a fire-type task's parameters off its tag children; a missing figure is 1.
    /// </summary>
    public static Igi2ImpactGrenadeParameters Of(GameTask fireType)
    {
        // Tags absent from the children keep the defaults: an empty model name, damage 1 and
        // radius 1.
        ArgumentNullException.ThrowIfNull(fireType);

        string model = string.Empty;
        float damage = 1f;
        float radius = 1f;

        foreach (GameTask child in fireType.Children)
        {
            switch (child)
            {
                case Igi2TagItemString16Task text when text.TagName == "Model Name":
                    model = text.Value;
                    break;

                case Igi2TagItemReal32Task real when real.TagName == "Explosion Damage":
                    damage = real.Value;
                    break;

                // Only the last matching tag of each name counts, since each later match
                // overwrites the earlier.
                case Igi2TagItemReal32Task real when real.TagName == "Explosion Radius":
                    radius = real.Value;
                    break;
            }
        }

        return new Igi2ImpactGrenadeParameters(model, damage, radius);
    }
}

/// <summary>
/// A launched impact grenade &#8212; the <c>TASKTYPE_IMPACTGRENADE</c> projectile's world
/// task.
/// </summary>
/// <remarks>
/// The grenade flies under hurl physics, leaves a smoke trail, and at the first collision
/// along its path detonates with the <see cref="FragmentModel"/> fragments and the
/// <see cref="BlastSound"/> sound.
/// </remarks>
public sealed class Igi2ImpactGrenade : IDynamicTask
{
    /// <summary>
    /// The native launch factor the flight speed is scaled by.
    /// </summary>
    public const double MetresPerSecond = 136.53334045410156;

    /// <summary>The model the detonation's fragments are drawn from: the body model's
    /// <c>1009_01_1</c> alt-model child.</summary>
    public const string FragmentModel = "1009_01_1";

    /// <summary>The detonation sound.</summary>
    public const string BlastSound = "explo_proxy";

    private readonly Igi2ExplosionWorld _explosions;
    private readonly IIgi2CollisionQuery _collision;
    private readonly IIgi2WeaponOwner _shooter;
    private readonly Particle2DSystem? _trail;
    private readonly WorldLineTrace _path = new(1);
    private Vector3f _speed;

    /// <summary>Creates a flying impact grenade from its launch.</summary>
    public Igi2ImpactGrenade(
        in Igi2ProjectileLaunch launch,
        Igi2ImpactGrenadeParameters parameters,
        Igi2ExplosionWorld explosions,
        IIgi2CollisionQuery collision)
    {
        ArgumentNullException.ThrowIfNull(explosions);
        ArgumentNullException.ThrowIfNull(collision);

        _explosions = explosions;
        _collision = collision;
        _shooter = launch.Thrower;
        Parameters = parameters;
        Position = launch.Position;
        // The axes are copied, so later changes to the launch's array do not reach the grenade.
        Orientation = launch.Orientation.ToArray();

        // The flight speed: the launch speed times the native factor, along the
        // orientation's middle column (the other two columns enter only as a zero-weighted
        // term), in the native's x87 single arithmetic.
        float[] matrix = launch.Orientation;
        // Each column term is multiplied by zero, so only matrix entries 1, 4 and 7 set the
        // direction; for a launch speed of 1 and a middle column of (0, 1, 0) the velocity is (0,
        // 136.53334, 0).
        X87Single speed = (X87Single)launch.Speed * (X87Single)MetresPerSecond;
        X87Single x = ((X87Single)matrix[2] + (X87Single)matrix[0]) * (X87Single)0d + (X87Single)matrix[1];
        X87Single y = ((X87Single)matrix[5] + (X87Single)matrix[3]) * (X87Single)0d + (X87Single)matrix[4];
        X87Single z = ((X87Single)matrix[8] + (X87Single)matrix[6]) * (X87Single)0d + (X87Single)matrix[7];
        _speed = new Vector3f(
            ((X87Single)x.F * speed).F,
            ((X87Single)y.F * speed).F,
            (speed * (X87Single)z.F).F);

        // The smoke trail: smoke1.spr, 20-unit life, opacity 0.1.
        _trail = explosions.Particles?.New(
            "smoke1.spr", false, 0, default, new Vector3f(127f, 127f, 127f),
            614.4f, 614.4f, 819200f, 16777224, 0, 0.1f, 0f, 20, null);
    }

    /// <summary>The fire-type task's effect parameters (model, damage, radius).</summary>
    public Igi2ImpactGrenadeParameters Parameters { get; }

    /// <summary>The projectile's absolute world position.</summary>
    /// <remarks>
    /// Kept in doubles so the flight stays exact across a large map.
    /// </remarks>
    public Vector3d Position { get; private set; }

    /// <summary>The projectile axes the launch handed over.</summary>
    public float[] Orientation { get; }

    /// <summary>The current flight velocity.</summary>
    public Vector3f Speed => _speed;

    /// <inheritdoc />
    public bool Run()
    {
        Vector3d start = Position;
        Vector3d end = start;
        // One hurl-physics step, in the x87 single arithmetic the native runs.
        ImpactRoundFlight.Step<X87Single>(ref _speed, ref end);
        Position = end;

        // One segment from the old position to the new, the shooter's own parts invisible
        // to itself.
        _path.Starts[0] = start;
        _path.Ends[0] = end;
        _path.Count = 1;
        // The shooter is passed as both owner and weapon holder, so the trace ignores the shooter
        // and the grenade cannot detonate on whoever fired it.
        _path.Includes = Igi2GunShot.WeaponCollisionIncludes(new WeaponCollisionQuery(_shooter, _shooter, 1f));
        _collision.TraceLines(_path, uint.MaxValue);

        WorldIntersection hit = _path.Intersections[0];

        // Only the first segment's intersection is tested; a hit ends the task by returning false,
        // so the grenade detonates once.
        if (hit.IsHit)
        {
            // The impact detonation: a radius of 2048 times the fire type's, the alt
            // fragments and the explo_proxy sound, with linear falloff.
            float radius = ((X87Single)Parameters.Radius * (X87Single)2048d).F;
            _explosions.New(
                hit.Position, 1, 1, Parameters.Damage, radius, radius, 4096f, 3, 1,
                hit, FragmentModel, BlastSound, 20, 1026, 512f * 600f, null, _shooter, Igi2ExplosionFalloff.Linear);
            return false;
        }

        // The trail puff: a random age and opacity, and a small random tilt about a fixed
        // bias.
        Particle2DSystem? trail = _trail;
        if (trail is not null)
        {
            IgiRandom random = _explosions.Random;

            // The draw lies in [0, 1), so the factor lies in [0.15, 0.9), and the 4.096e6 and
            // 9.259e-6 product is about 37.93, giving an age in about [5.69, 34.13).
            float age = ((Draw(random) * (X87Single)0.75 + (X87Single)0.15) * (X87Single)4.096e+06
                * (X87Single)9.259259059035685e-06).F;
            // For a draw in [0, 1) the opacity lies in [0.35, 0.7).
            float opacity = ((Draw(random) + (X87Single)1d) * (X87Single)0.35).F;
            X87Single tilt = Draw(random);
            // The two half-offsets span (-1, 1), so the tilt is the fixed bias plus up to about
            // 0.052 either way.
            float pitch = ((tilt - (X87Single)0.5 + tilt - (X87Single)0.5) * (X87Single)0.05235987901687622
                + (X87Single)0.012799081392586231).F;

            trail.AddParticle(Position, new Vector3f(0f, 0f, age), opacity, pitch, 0f, 1f, 7, 7);
        }

        return true;
    }

    /// <summary>A random fraction in [0, 1) from the low 16 bits of the generator.</summary>
    private static X87Single Draw(IgiRandom random)
        => (X87Single)(double)(ushort)random.NextRaw() * (X87Single)(1.0 / 65536);
}
