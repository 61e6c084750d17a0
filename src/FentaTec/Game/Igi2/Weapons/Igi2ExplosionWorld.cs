/*
 * Turns explosion requests into live tasks on the shared DynamicTasks list and works out how much
 * blast damage reaches each target. Explode and New build a request and pass it to Start. Start
 * adjusts grenades that go off under water, adds an Igi2Explosion and its fragment pool to
 * Dynamic, and raises the AI event. GoOff, which Igi2Explosion calls, then adds fire balls, smoke
 * and fragments, plays the sound and hands an Igi2ExplosionHit to each registered target, which
 * can price it with Resolve. Nearly every random value comes from Random in a fixed order, so
 * adding, removing or reordering a draw changes what every later draw returns.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The IGI 2 explosion coordinator: the <see cref="IExplosionScene"/> binding that
/// turns an <see cref="Igi2ExplosionRequest"/> into a live <see cref="Igi2Explosion"/>
/// and carries the area blast damage. It supplies where fire-ball positions and
/// fragment velocities come from (sequential draws from one <see cref="IgiRandom"/>,
/// scaled by the explosion geometry), and the area blast damage, applied through the
/// live-target sinks with range falloff and shielding by the geometry in between.
/// </summary>
public sealed class Igi2ExplosionWorld : IIgi2GrenadeEffects, IExplosionScene
{
    /// <summary>
    /// Collects every ExplosionFireBall in the shared task list, including ones this instance did
    /// not spawn, into a new array on each read.
    /// </summary>
    public IReadOnlyList<ExplosionFireBall> FireBalls
        => [.. Dynamic.Tasks.OfType<ExplosionFireBall>()];

    public IReadOnlyList<ExplosionFragments> FragmentGroups
        => [.. Dynamic.Tasks.OfType<ExplosionFragments>()];

    public IgiRandom Random { get; }

    public DynamicTasks Dynamic { get; }

    /// <summary>
    /// Humans starts empty and Effects starts as an Igi2NoExplosionEffects instance; Particles,
    /// Water, Joined and FlashSight stay null until a caller sets them.
    /// </summary>
    public Igi2ExplosionWorld(IgiRandom random,
        Igi2.Collision.IIgi2CollisionQuery collision,
        Igi2.World.Igi2GameMaterials materials,
        DynamicTasks dynamic)
    {
        _collision = collision;
        _materials = materials;
        Random = random;
        Dynamic = dynamic;
        Humans = [];
        SmokeRandom = new Igi2.World.Igi2SmokeRandom();
        Effects = new Igi2NoExplosionEffects();
    }

    /// <summary>
    /// Used only by SmokeArea and FlashBang; area blast damage goes to Targets instead.
    /// </summary>
    public IReadOnlyList<Igi2.Humans.Igi2Human> Humans { get; set; }

    public Igi2.World.Igi2Particles? Particles { get; set; }

    public Igi2.World.Igi2SmokeRandom SmokeRandom { get; }

    /// <summary>
    /// Particles is read when the task is built, so set it before calling. The task draws from
    /// SmokeRandom rather than Random, so smoke never shifts the explosion draw sequence.
    /// </summary>
    public Igi2.World.Igi2SmokeTask Smoke(Vector3d position)
    {
        var smoke = new Igi2.World.Igi2SmokeTask
        {
            Position = position,
            Alpha = 0.5f,
            Gamma = 0.0f,
            MaxParticles = 30,
            Radius = 1.0f,
            MaxRandomAngle = MathF.PI,
            MinVelocity = 0.1f,
            MaxVelocity = 0.5f,
            Colour = new Vector3f(0.5f, 0.5f, 0.5f),
            LifeTime = 4.0f,
            FadeTime = 2.0f,
            FadeMode = 0,
            Sprite = 3,
            Size = 1.0f,
            SizeDelta = 0.6f,
            MinRotation = 0.0f,
            MaxRotation = 0.0f,
            Intensity = 1.0f,
            GenerateFactor = 6.0,
            Particles = Particles,
            Stream = SmokeRandom,
        };
        smoke.Prepare();
        return smoke;
    }

    /// <summary>
    /// Forwards to each human in Humans; an empty list does nothing.
    /// </summary>
    public void SmokeArea(Vector3d position, float range)
    {
        foreach (var human in Humans)
        {
            human.SmokeArea(position, range);
        }
    }

    /// <summary>
    /// All sounds, AI events and burn marks go through this, so replacing it redirects every effect
    /// from later explosions.
    /// </summary>
    public IIgi2ExplosionEffects Effects { get; set; }

    /// <summary>
    /// While null, Start skips the under-water check entirely.
    /// </summary>
    public Igi2.World.Igi2Water? Water { get; set; }

    private readonly List<IExplosionHitTarget> _targets = [];

    /// <summary>
    /// The live area blast damage sinks.
    /// </summary>
    public IReadOnlyList<IExplosionHitTarget> Targets => _targets;

    /// <summary>
    /// Cross-level targets that GoOff also hits, after the local targets.
    /// </summary>
    public LevelJoiners? Joined { get; set; }

    /// <summary>
    /// Null is rejected, but duplicates are not, so a target added twice is hit twice per blast;
    /// RemoveTarget takes out only the first occurrence.
    /// </summary>
    public void AddTarget(IExplosionHitTarget target)
        => _targets.Add(target ?? throw new ArgumentNullException(nameof(target)));

    public void RemoveTarget(IExplosionHitTarget target) => _targets.Remove(target);

    private readonly Igi2.Collision.IIgi2CollisionQuery _collision;
    private readonly Igi2.World.Igi2GameMaterials _materials;

    /// <summary>The collision groups the blast shielding trace tests against.</summary>
    public const uint BlastGroups = 0x98000002;

    public const double BlastLift = 409.6000061035156;

    public const int ShakeTime = 90;

    /// <summary>The AI event a grenade blast raises; also marks grenade requests.</summary>
    public const int GrenadeBlastEvent = 20;

    /// <summary>The sound played instead when a grenade goes off under water.</summary>
    public const string UnderwaterSound = "explo_water";

    /// <summary>How far the shielding trace steps past each surface it crosses.</summary>
    private const float StillStep = 40.96f;

    /// <summary>
    /// A single one-line trace shared by every Shield call; each loop pass overwrites its start,
    /// end, count and includes.
    /// </summary>
    private readonly WorldLineTrace _blast = new(1);

    /// <summary>
    /// Starts a grenade explosion with the grenade's fixed parameters.
    /// </summary>
    public void Explode(in Igi2GrenadeExplosion explosion)
        => New(explosion.Position, 1, 1, explosion.DamageFactor, explosion.FullRange,
            explosion.FalloffRange, 6144f, 3, 1, explosion.Ground, "1009_01_1", "explo_grenade",
            GrenadeBlastEvent, 1026, 204800f, null, explosion.Thrower,
            Igi2ExplosionFalloff.Exponential);

    /// <summary>
    /// Builds a request with a randomly tilted direction (three draws) and starts it.
    /// </summary>
    public Igi2Explosion New(Vector3d position, int count, int period, float damage,
        float fullRange, float falloffRange, float burnRange, int fragmentCount,
        int fireballCount, WorldIntersection ground, string fragmentModel, string sound,
        int aiEvent, int aiEventFlags, float aiEventRange, Igi2WeaponTypeTask? weaponType,
        IIgi2WeaponOwner? owner, Igi2ExplosionFalloff falloff)
    {
        // Three draws in X, Y, Z order give d-0.5, d-0.5 and d-0.3, so the direction leans upward;
        // draws of 0.5 each give (0, 0, 0.2), which Start normalises to straight up.
        var directionX = (Draw() - (X87Single)0.5).F;
        var directionY = (Draw() - (X87Single)0.5).F;
        var directionZ = (Draw() - (X87Single)0.3f).F;
        return Start(new Igi2ExplosionRequest(position, count, period, damage, fullRange,
            falloffRange, burnRange, fragmentCount, fireballCount, ground, fragmentModel,
            sound, aiEvent, aiEventFlags, aiEventRange,
            new Vector3f(directionX, directionY, directionZ), 1.5707964f, 272f, 1360f,
            weaponType, owner, falloff));
    }

    public Igi2Explosion Start(Igi2ExplosionRequest request) => Start(request, null);

    /// <summary>
    /// Spawns the explosion task and its fragment pool: under-water grenades lose their
    /// fire balls and change sound, the struck body gets a burn mark, and the pool's
    /// spin is drawn unless given.
    /// </summary>
    public Igi2Explosion Start(Igi2ExplosionRequest request, (float X, float Y, float Z)? spin)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only grenade-event requests are checked, and only while Water is set.
        if (request.AiEvent == GrenadeBlastEvent && Water is { } water)
        {
            var position = request.Position;
            // The probe sits 2048 units below the blast; if it is under water, the water effect
            // plays at the surface found.
            var probe = new Vector3d(position.X, position.Y,
                ((X87Single)position.Z - (X87Single)2048d).Value);
            if (water.IsUnderWater(probe, out _, out var surface))
            {
                water.ExplosionEffect(surface, request.Position);
                // The with-expression makes a copy, so the caller's request keeps its sound and
                // fire-ball count. A zero fire-ball count also suppresses the smoke in GoOff.
                request = request with { Sound = UnderwaterSound, FireballCount = 0 };
            }
        }

        // Normalised once for the task here; GoOff normalises the stored direction again before
        // using it for fragments.
        var direction = RigidBodyKernels.Normalise<X87Single>(request.Direction);
        var ground = request.Ground;
        // A null ground, or a hit on any other kind of object, leaves no burn mark.
        if (ground?.HitObject
            is Igi2.Collision.Igi2RigidObject or Igi2.Collision.Igi2SplineSegment)
        {
            Effects.BurnMark(ground, request.BurnRange);
        }

        // Passing a spin skips these three draws, which moves every later draw one step earlier in
        // the sequence by three.
        var (spinX, spinY, spinZ) = spin ?? (
            (Draw() * (X87Single)0.6283185f).F,
            (Draw() * (X87Single)0.6283185f).F,
            (Draw() * (X87Single)0.6283185f).F);

        // The fragment pool scale is FullRange times 0.00021972656, so a FullRange of 4096 gives
        // 0.9.
        var fragments = new ExplosionFragments(request.FragmentModel, 15,
            ((X87Single)request.FullRange * (X87Single)0.00021972656f).F,
            new Vector3f(spinX, spinY, spinZ));
        var explosion = new Igi2Explosion(this, request, direction, fragments);
        // The explosion task goes into Dynamic before its fragment pool.
        Dynamic.Add(explosion);
        Dynamic.Add(fragments);

        // -1 turns the AI event off. This path passes 1 as the last argument, while the public
        // AiEvent passes -1.
        if (request.AiEvent != -1)
        {
            Effects.AiEvent(request.AiEvent, request.AiEventFlags, request.Position,
                request.AiEventRange, 1);
        }

        return explosion;
    }

    /// <summary>
    /// The damage a target of the given radius takes from the hit: the range falloff,
    /// then the shielding by whatever lies between.
    /// </summary>
    public X87Single Resolve(in Igi2ExplosionHit hit, Vector3d target, float radius,
        object? self = null)
    {
        // A zero damage from Reach skips the shielding trace altogether.
        var damage = Reach(in hit, target, radius);
        if (damage.Value != 0d)
        {
            return Shield(in hit, hit.Position, target, damage, self);
        }

        return damage;
    }

    /// <summary>
    /// The range falloff: full damage inside the full range, then a linear (or squared,
    /// for exponential falloff) drop to zero across the falloff range.
    /// </summary>
    public static X87Single Reach(in Igi2ExplosionHit hit, Vector3d target, float radius)
    {
        // Distance is measured from the blast to the target centre, then shrunk by the target
        // radius and the full range. Example: FullRange 100, FalloffRange 200, radius 20 and
        // centre distance 220 give 100, which yields a scale of 0.5 (linear) or 0.25
        // (exponential).
        var origin = hit.Position;
        var dx = (X87Single)origin.X - (X87Single)target.X;
        var dy = (X87Single)origin.Y - (X87Single)target.Y;
        // dz is rounded to single precision before squaring while dx and dy are not; changing that
        // changes results in the last bits.
        var dz = ((X87Single)origin.Z - (X87Single)target.Z).F;
        var distance = (X87Single.Sqrt(dx * dx + dy * dy + (X87Single)dz * (X87Single)dz)
            - (X87Single)radius - (X87Single)hit.FullRange).F;

        // A distance of exactly 0 falls through to a scale of 1, which gives the same full damage.
        if (distance < 0f)
        {
            return (X87Single)hit.Damage;
        }

        // Written as a negated less-than so that a NaN distance, or a zero FalloffRange, yields no
        // damage instead of dividing.
        if (!(distance < hit.FalloffRange))
        {
            return (X87Single)0d;
        }

        var scale = (X87Single)1f - (X87Single)distance / (X87Single)hit.FalloffRange;
        if (hit.Falloff == Igi2ExplosionFalloff.Exponential)
        {
            scale *= scale;
        }

        return scale * (X87Single)hit.Damage;
    }

    /// <summary>
    /// Traces from the blast to the target, lifted off the ground, and spends the
    /// blast's penetration power on each material crossed; the damage is scaled by
    /// the power left.
    /// </summary>
    private X87Single Shield(in Igi2ExplosionHit hit, Vector3d origin, Vector3d target,
        X87Single damage, object? self)
    {
        // The penetration budget is FullRange/4096, so a FullRange of 8192 gives 2. Both trace
        // ends are raised by BlastLift so the ray runs above the ground.
        var power = ((X87Single)hit.FullRange * (X87Single)0.00024414062f).F;
        var remaining = power;
        var start = new Vector3d(origin.X, origin.Y,
            ((X87Single)origin.Z + (X87Single)BlastLift).Value);
        var end = new Vector3d(target.X, target.Y,
            ((X87Single)target.Z + (X87Single)BlastLift).Value);
        var stepX = ((X87Single)end.X - (X87Single)start.X).F;
        var stepY = ((X87Single)end.Y - (X87Single)start.Y).F;
        var stepZ = ((X87Single)end.Z - (X87Single)start.Z).F;
        var length = X87Single.Sqrt((X87Single)stepX * (X87Single)stepX
            + (X87Single)stepY * (X87Single)stepY
            + (X87Single)stepZ * (X87Single)stepZ).F;

        // With a zero-length ray, a zero budget, or an Igi2GenericTbaTask as the target, the
        // damage is returned unshielded.
        if (length == 0f || remaining == 0f || self is Igi2.Interaction.Igi2GenericTbaTask)
        {
            return damage;
        }

        // The includes are rebuilt on every call from this hit's owner and target, because _blast
        // is shared.
        _blast.Includes = Igi2GunShot.WeaponCollisionIncludes(
            new WeaponCollisionQuery(hit.Owner, self, 1f));
        // Scales the ray vector to a length of StillStep, which is how far each restart moves past
        // the last crossing.
        var step = (X87Single)StillStep / (X87Single)length;
        stepX = ((X87Single)stepX * step).F;
        stepY = ((X87Single)stepY * step).F;
        stepZ = (step * (X87Single)stepZ).F;

        while (true)
        {
            _blast.Starts[0] = start;
            _blast.Ends[0] = end;
            _blast.Count = 1;
            _collision.TraceLines(_blast, BlastGroups);
            var intersection = _blast.Intersections[0];
            if (!intersection.IsHit)
            {
                break;
            }

            // The entering material is used, or else the leaving one; a hit with neither ends the
            // trace and keeps the budget spent so far.
            var material = intersection.EnterMaterial ?? intersection.LeaveMaterial;
            if (material is not { } index)
            {
                break;
            }

            // A material index with no entry costs nothing, and the trace simply steps past it.
            var penetration = _materials[index]?.PenetrationPower ?? 0f;
            remaining = ((X87Single)remaining - (X87Single)penetration).F;
            // Once the budget is used up, the target is fully shielded and takes zero damage.
            if (remaining <= 0f)
            {
                remaining = 0f;
                break;
            }

            var crossed = intersection.Position;
            start = new Vector3d(
                ((X87Single)stepX + (X87Single)crossed.X).Value,
                ((X87Single)stepY + (X87Single)crossed.Y).Value,
                ((X87Single)stepZ + (X87Single)crossed.Z).Value);
        }

        // Damage scales by the share of the budget left. Example: budget 2 and one wall costing
        // 0.5 leave 1.5, so the target takes 0.75 of the damage.
        if (power != 0f)
        {
            return (X87Single)remaining / (X87Single)power * damage;
        }

        return damage;
    }

    /// <summary>
    /// The area blast driver: fire balls, smoke, fragments, sound and the damage sent
    /// to every live target.
    /// </summary>
    internal void GoOff(Igi2Explosion explosion)
    {
        var request = explosion.Request;
        var radius = (X87Single)request.FalloffRange + (X87Single)request.FullRange;
        // When both ranges are zero, the explosion produces nothing: no fire balls, sound,
        // fragments or damage.
        if (radius.Value == 0d)
        {
            return;
        }

        var r = radius.F;
        var position = request.Position;
        ExplosionFireBall? fireBall = null;
        // The first fire ball uses fixed timings and sits exactly at the blast position.
        if (request.FireballCount != 0)
        {
            fireBall = new ExplosionFireBall(position, r, 30, 24, 0, 30);
            Dynamic.Add(fireBall);
        }

        // The further fire balls: six draws each, scattered around the first.
        for (var k = 0; k < request.FireballCount - 1; k++)
        {
            // The loop only runs when FireballCount is at least 2, so fireBall is set. Each extra
            // ball lands within half the radius of the first on each axis.
            var size = Draw();
            var offsetX = Draw();
            var offsetY = Draw();
            var offsetZ = Draw();
            var life = Draw();
            var jitter = Draw();
            // For draws in 0..1, lifetime runs from half to all of the first ball's TotalLifetime,
            // and fade is 90% of it.
            var lifetime = X87Single.ToInt32((life + (X87Single)1f)
                * (X87Single)(double)fireBall!.TotalLifetime * (X87Single)0.5f);
            var origin = fireBall.Position;
            var at = new Vector3d(
                ((offsetX - (X87Single)0.5) * radius + (X87Single)origin.X).Value,
                ((offsetY - (X87Single)0.5) * radius + (X87Single)origin.Y).Value,
                ((offsetZ - (X87Single)0.5) * radius + (X87Single)origin.Z).Value);
            // Delays stagger by ball index. Example: with three balls and jitter 0.5, the delays
            // are 3 + 10 = 13 and then 3 + 20 = 23.
            var delay = X87Single.ToInt32(jitter * (X87Single)6f
                + (X87Single)(double)(k + 1) / (X87Single)(double)request.FireballCount
                * (X87Single)30f);
            var fade = X87Single.ToInt32((X87Single)0.9f * (X87Single)(double)lifetime);
            // For draws in 0..1, the radius ranges from 0.5 to 0.75 of the blast radius.
            var ballRadius = ((size * (X87Single)0.25f + (X87Single)0.5f) * (X87Single)r).F;
            Dynamic.Add(new ExplosionFireBall(at, ballRadius, lifetime, fade, delay, lifetime));
        }

        // With three balls this gives 60 - 20 - 1 + 60 = 99; with one ball or none it stays at 60.
        var smokeFactor = request.FireballCount > 1
            ? X87Single.ToInt32((X87Single)60f
                - (X87Single)60f / (X87Single)(double)request.FireballCount
                - (X87Single)1f + (X87Single)60f)
            : 60;
        // Smoke exists only alongside fire balls, so under-water grenades have none.
        if (request.FireballCount != 0)
        {
            Dynamic.Add(new ExplosionSmoke(Random, position,
                (radius * (X87Single)0.8999999761581421).F, smokeFactor));
        }

        if (request.FragmentCount != 0)
        {
            // Each fragment uses one speed draw between MinSpeed and MaxSpeed, two cone draws, one
            // raw draw that is discarded, and three orientation draws, all in that order.
            for (var i = 0; i < request.FragmentCount; i++)
            {
                var speed = (Draw() * ((X87Single)request.MaxSpeed - (X87Single)request.MinSpeed)
                    + (X87Single)request.MinSpeed).F;
                var direction = RandomUnitVectorInCone(
                    RigidBodyKernels.Normalise<X87Single>(explosion.Direction), request.MaxAlpha);
                var velocity = new Vector3f(
                    ((X87Single)direction.X * (X87Single)speed).F,
                    ((X87Single)direction.Y * (X87Single)speed).F,
                    ((X87Single)direction.Z * (X87Single)speed).F);
                Random.NextRaw();
                // A radius of 204.8 gives each fragment a scale of 0.1.
                explosion.Fragments.Add(NewFragment(position, velocity, 204.8f));
            }

            // Marked as started only once all fragments are in the pool.
            explosion.Fragments.IsStarted = true;
        }

        // The sound plays even when the request carries no damage.
        Effects.Sound(request.Sound, position);

        if (request.Damage == 0f)
        {
            return;
        }

        // The team comes from the owner when it is an Igi2Human, and is -1 otherwise.
        var hit = new Igi2ExplosionHit(this, position,
            (request.Owner as Igi2.Humans.Igi2Human)?.Team ?? -1, request.Damage,
            request.FullRange, request.FalloffRange, ShakeTime, request.WeaponType,
            request.Owner, request.Falloff);

        // The array snapshot lets a target add or remove targets during its hit without breaking
        // the loop.
        foreach (var target in _targets.ToArray())
        {
            if (target is IIgi2ExplosionTarget typed)
            {
                typed.ExplosionHit(in hit);
            }
            else
            {
                // Non-typed targets each get a fresh shared copy, so changes one makes through ref
                // never reach the next.
                var shared = hit.ToShared();
                target.ExplosionHit(ref shared);
            }
        }

        // Cross-level targets only ever receive the shared form, again as a fresh copy each.
        if (Joined is { ExplosionTargets: { Count: > 0 } cross })
        {
            foreach (var target in cross.ToArray())
            {
                var shared = hit.ToShared();
                target.ExplosionHit(ref shared);
            }
        }
    }

    public void Sound(string? sound, Vector3d position) => Effects.Sound(sound, position);

    public void AiEvent(int aiEvent, int flags, Vector3d position, float range)
        => Effects.AiEvent(aiEvent, flags, position, range, -1);

    /// <summary>
    /// Every draw in this class except the discarded NextRaw call passes through here, converted to
    /// X87Single.
    /// </summary>
    private X87Single Draw() => (X87Single)Random.NextDouble();

    /// <summary>
    /// A fragment with three small random orientation draws and the radius-derived scale.
    /// </summary>
    private ExplosionFragment NewFragment(Vector3d position, Vector3f velocity, float radius)
    {
        // Each angle is a draw times 0.03141593, so fragments start with only a slight random
        // tilt.
        var heading = (Draw() * (X87Single)0.03141593f).F;
        var pitch = (Draw() * (X87Single)0.03141593f).F;
        var roll = (Draw() * (X87Single)0.03141593f).F;
        return new ExplosionFragment
        {
            Position = position,
            Velocity = velocity,
            Orientation = EngineEuler.Rotation(roll, pitch, heading),
            Scale = ((X87Single)radius * (X87Single)0.00048828125f).F,
        };
    }

    /// <summary>
    /// A random unit vector inside the cone around <paramref name="axis"/>: two draws.
    /// </summary>
    private Vector3f RandomUnitVectorInCone(Vector3f axis, float cone)
    {
        // The draws go azimuth first, then offset. The local vector (x, y, 1) is normalised, so
        // with a cone of π/4 an offset draw of 0 gives the axis and 1 gives 45 degrees off it.
        var azimuth = Draw() * (X87Single)6.283185307179589;
        var magnitude = new X87Single(Math.Tan(cone)) * Draw();
        var x = (X87Single.Sin(azimuth) * magnitude).F;
        var yUnscaled = magnitude * X87Single.Cos(azimuth);
        var invLength = (X87Single)1d / X87Single.Sqrt((X87Single)x * (X87Single)x
            + yUnscaled * yUnscaled + (X87Single)1d);
        var sideWeight = ((X87Single)x * invLength).F;
        var axisWeight = invLength.F;
        var upWeight = yUnscaled * invLength;

        // The cross of the axis with world z.
        var zeroZ = (X87Single)axis.Z * (X87Single)0f;
        // This is axis × (0,0,1) = (axis.Y, -axis.X, 0). For a unit axis, its length is the axis's
        // horizontal length, which the 0.1 test checks before normalising.
        var side = new Vector3f(
            ((X87Single)axis.Y - zeroZ).F,
            (-((X87Single)axis.X - zeroZ)).F,
            ((X87Single)axis.X * (X87Single)0f - (X87Single)axis.Y * (X87Single)0f).F);
        Vector3f up;
        var sideLength = X87Single.Sqrt((X87Single)side.X * (X87Single)side.X
            + (X87Single)side.Y * (X87Single)side.Y
            + (X87Single)side.Z * (X87Single)side.Z).F;

        // When the axis is near vertical, the basis is built from the x axis instead. For an axis
        // of (0,0,1), basis becomes (0,-1,0) and side becomes (1,0,0).
        if (sideLength <= 0.1f)
        {
            var zeroX = (X87Single)axis.X * (X87Single)0f;
            var zeroY = (X87Single)axis.Y * (X87Single)0f;
            var basis = RigidBodyKernels.Normalise<X87Single>(new Vector3f(
                (zeroZ - zeroY).F,
                (-((X87Single)axis.Z - zeroX)).F,
                ((X87Single)axis.Y - zeroX).F));
            side = RigidBodyKernels.Normalise<X87Single>(new Vector3f(
                ((X87Single)axis.Y * (X87Single)basis.Z - (X87Single)basis.Y * (X87Single)axis.Z).F,
                (-((X87Single)axis.X * (X87Single)basis.Z - (X87Single)basis.X * (X87Single)axis.Z)).F,
                ((X87Single)basis.Y * (X87Single)axis.X - (X87Single)basis.X * (X87Single)axis.Y).F));
            up = basis;
        }
        else
        {
            var inverse = (X87Single)1d / (X87Single)sideLength;
            side = new Vector3f(
                ((X87Single)side.X * inverse).F,
                ((X87Single)side.Y * inverse).F,
                ((X87Single)side.Z * inverse).F);
            // up = side × axis, which completes a right-handed frame with side and axis.
            up = RigidBodyKernels.Normalise<X87Single>(new Vector3f(
                ((X87Single)side.Y * (X87Single)axis.Z - (X87Single)side.Z * (X87Single)axis.Y).F,
                (-((X87Single)side.X * (X87Single)axis.Z - (X87Single)side.Z * (X87Single)axis.X)).F,
                ((X87Single)side.X * (X87Single)axis.Y - (X87Single)side.Y * (X87Single)axis.X).F));
        }

        // Mixes the frame by the three weights; the result is a unit vector when axis, side and up
        // are orthonormal and the axis has unit length.
        return new Vector3f(
            ((X87Single)side.X * (X87Single)sideWeight + (X87Single)up.X * upWeight
                + (X87Single)axis.X * (X87Single)axisWeight).F,
            ((X87Single)side.Y * (X87Single)sideWeight + (X87Single)up.Y * upWeight
                + (X87Single)axis.Y * (X87Single)axisWeight).F,
            ((X87Single)side.Z * (X87Single)sideWeight + (X87Single)up.Z * upWeight
                + (X87Single)axis.Z * (X87Single)axisWeight).F);
    }

    /// <summary>
    /// Passed into every flash-bang hit; it may be null.
    /// </summary>
    public Igi2.Detection.Igi2DetectionWorld? FlashSight { get; set; }

    /// <summary>
    /// Spawns a flash-bang at <paramref name="position"/>, blinds the humans in its
    /// range and burn-marks the struck body.
    /// </summary>
    public void FlashBang(Vector3d position, WorldIntersection ground, int team)
    {
        // The task is added to Dynamic before Prepare runs, whereas Smoke prepares its task and
        // leaves adding it to the caller.
        var task = new Igi2FlashBang(this, position);
        Dynamic.Add(task);
        task.Prepare();

        var hit = new Igi2FlashBangHit(position, 122_880, team, FlashSight);
        foreach (var human in Humans)
        {
            human.FlashBang(in hit);
        }

        // Unlike Start, this uses a fixed burn range of 1024.
        if (ground.HitObject
            is Igi2.Collision.Igi2RigidObject or Igi2.Collision.Igi2SplineSegment)
        {
            Effects.BurnMark(ground, 1024f);
        }
    }

    /// <summary>
    /// The interface entry point forwards to the public Explode, so both routes build the same
    /// request.
    /// </summary>
    void IIgi2GrenadeEffects.Explode(in Igi2GrenadeExplosion explosion)
        => Explode(in explosion);
}
