/*
 * Queues up to fifteen instantaneous bullets. When Run is called, it traces each one as a line
 * through world collision, moving from surface to surface while its penetration power lasts, and
 * records every surface entered or left. CreateProjectile or AddInstant must fill the queue before
 * Run. Run asks the world to evaluate the shot, builds the include filter, traces every queued
 * bullet and then clears the queue. Each hit calls the struck object's weapon handler immediately
 * and can trigger the impact sound and AI event, and textured bullets draw a tracer once every
 * sixth time. Only after a bullet's whole path is traced are its records handed to
 * Igi2GunShotEffect, which turns them into fragments, splashes, holes and smoke.
 * FindHearableIntersections reads the same queue, so it only sees bullets added since the last
 * Run.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Weapons
{
    /// <summary>
    /// Traces accepted shots through the level's collision geometry.
    /// </summary>
    public sealed class Igi2GunShot
    {
        /// <summary>
        /// Caps the queue; AddInstant drops bullets beyond this count but still counts them in
        /// BulletsFired.
        /// </summary>
        public const int MaxInstants = 15;
        public const int DefaultMaxEffects = 10;
        /// <summary>
        /// Value TracerCountdown is reset to after each tracer, so with 5 one textured bullet in
        /// six is drawn.
        /// </summary>
        public const int TracerInterval = 5;
        /// <summary>
        /// After each hit, the next trace segment starts this far past the hit point along the
        /// bullet direction.
        /// </summary>
        private const float StepLength = 40.96f;
        /// <summary>
        /// Type, flags and radius of the AI event that Enter sends until an impact sound has played
        /// in the current Run.
        /// </summary>
        public const int StrikeEvent = 42;
        public const int StrikeFlags = 1026;
        public const float StrikeRadius = 40960;
        /// <summary>
        /// Base collision groups for the trace; Run adds the 0x80000000 bit unless IgnoreTerrain is
        /// set.
        /// </summary>
        const uint ObjectGroups = 0x58000003;
        const string MissileType = "Missile";
        /// <summary>
        /// Owners with these type names are skipped by the trace only when their LevelId matches
        /// the Id of the shooter task or of the Ignore task; other type names pass this filter
        /// regardless of task.
        /// </summary>
        static readonly HashSet<string> CarriedEvaluators = new(StringComparer.Ordinal)
        {
            "ExplodeObject", "Terminal", "AlarmControl", "SCameraControl", "Bomb",
            "Generator", "GenericTBA", "PlaceExplosiveTBA", "Mine", "Radio", "Car"
        };
        /// <summary>
        /// Effect recorded when the hit material is null or has no enter or leave effect; Create
        /// does nothing for a record whose effect has null Parameters.
        /// </summary>
        static readonly Igi2MaterialEffect NoEffect = new(512, null);
        readonly List<Igi2GunShotInstant> _instants = new(MaxInstants);
        /// <summary>
        /// One-line trace reused for every segment of every bullet, so its single intersection slot
        /// is rewritten on each call.
        /// </summary>
        readonly WorldLineTrace _trace = new(1);
        /// <summary>
        /// Penetration records for the bullet being traced, cleared at the start of each Trace and
        /// turned into effects at its end.
        /// </summary>
        readonly List<Igi2GunShotHitRecord> _hits = new();

        /// <summary>
        /// Gets or sets the maximum penetration effect records kept per bullet (10 by default).
        /// </summary>
        public int MaxEffects { get; set; } = DefaultMaxEffects;
        /// <summary>
        /// Task whose Id, like the shooter's, makes solids of the carried type names invisible to
        /// the trace.
        /// </summary>
        public object? Ignore { get; set; }
        /// <summary>
        /// Gets or sets optional maximum distance from the gun-shot origin that can be hit.
        /// </summary>
        public float RangeLimit { get; set; }
        public Igi2GunShotOptions Options { get; set; }
        /// <summary>
        /// Incremented by every AddInstant call, including calls that hit the MaxInstants cap;
        /// nothing here resets it.
        /// </summary>
        public int BulletsFired { get; private set; }
        /// <summary>
        /// Gets or sets the countdown until the next tracer (5 by default; it does not reset
        /// at the end of a gun shot).
        /// </summary>
        public int TracerCountdown { get; private set; } = TracerInterval;
        public IReadOnlyList<Igi2GunShotInstant> Instants => _instants;

        /// <summary>
        /// Takes the direction from orientation elements 1, 4 and 7, the second column of a
        /// row-major 3×3 array. With LimitRange set, an effective range of 100 and a RangeLimit of
        /// 60 give 60, which AddInstant then scales to 245760.
        /// </summary>
        public void CreateProjectile(in Igi2ProjectileLaunch launch, Igi2GunShotParameters parameters)
        {
            float[] orientation = launch.Orientation;
            X87Single range = new(launch.EffectiveRange);
            if ((Options & Igi2GunShotOptions.LimitRange) != 0 && RangeLimit < range.F) range = new(RangeLimit);
            AddInstant(launch.Position, new Vector3f(orientation[1], orientation[4], orientation[7]),
                range.F, parameters.DamageFactor, parameters.PenetrationPower, launch.WeaponType, launch.AmmoType);
        }
        public void AddInstant(Vector3d position, Vector3f direction, float effectiveRange, float damageFactor, float penetrationPower,
            Igi2WeaponTypeTask weaponType, Igi2AmmoTypeTask ammoType)
        {
            ArgumentNullException.ThrowIfNull(weaponType);
            // Stores the range multiplied by 4096 (100 becomes 409600); the trace end point,
            // hearing tests and damage falloff all use this scaled value.
            if (_instants.Count < MaxInstants)
                _instants.Add(new()
                {
                    Position = position, Direction = direction, Range = (new X87Single(effectiveRange) * 4096).F, DamageFactor = damageFactor,
                    Penetration = penetrationPower, WeaponType = weaponType, AmmoType = ammoType
                });
            BulletsFired++;
        }

        /// <summary>
        /// Traces, clears, and consumes the pending instantaneous shots.
        /// </summary>
        public void Run(IIgi2WeaponOwner? shooter, float hitProbability, IIgi2GunShotWorld world, IIgi2GunShotEffects effects)
        {
            ArgumentNullException.ThrowIfNull(world);
            ArgumentNullException.ThrowIfNull(effects);
            // With no shooter or no queued bullets, the queue is discarded without calling the
            // world.
            if (shooter is null || _instants.Count == 0) { _instants.Clear(); return; }
            world.EvaluateGunShot(this, shooter);
            uint groups = ObjectGroups | ((Options & Igi2GunShotOptions.IgnoreTerrain) == 0 ? 0x80000000 : 0);
            WeaponCollisionQuery query = new(shooter, Ignore, hitProbability);
            // Resets the shared trace settings on every Run, because the same WorldLineTrace
            // object is kept between shots.
            _trace.Mesh = 0; _trace.TracePortals = false; _trace.IgnoreMaterial = 0;
            _trace.Includes = WeaponCollisionIncludes(query);
            // Shared by all bullets of this Run, so once a sound has played, later impacts play
            // none and send no AI event.
            bool rung = false;
            foreach (Igi2GunShotInstant bullet in _instants) Trace(bullet, shooter, groups, world, effects, ref rung);
            _instants.Clear();
        }

        /// <summary>
        /// Returns the trace's include predicate. Targets that implement IWeaponCollisionTarget
        /// decide for themselves. Because the lambda captures query, any change they make through
        /// the ref persists for later calls of the same predicate. Unknown owners are always
        /// included.
        /// </summary>
        public static Func<object, bool> WeaponCollisionIncludes(WeaponCollisionQuery query) => owner => owner switch
        {
            IWeaponCollisionTarget target => target.EvaluateWeaponCollision(ref query),
            Igi2CollisionOwner solid => EvaluateSolid(solid, in query),
            _ => true
        };
        /// <summary>
        /// Missiles are never hit. A carried-type solid is excluded only when it is the shooter's
        /// or the Ignore task's own object.
        /// </summary>
        static bool EvaluateSolid(Igi2CollisionOwner solid, in WeaponCollisionQuery query)
        {
            if (solid.TypeName == MissileType) return false;
            return !CarriedEvaluators.Contains(solid.TypeName) || (!IsTask(query.Shooter, solid.LevelId) && !IsTask(query.Ignore, solid.LevelId));
        }
        /// <summary>
        /// False for null or for anything that is not an Igi2Task.
        /// </summary>
        static bool IsTask(object? task, int levelId) => task is Igi2Task weaponTask && weaponTask.Id == levelId;

        /// <summary>
        /// Finds active-bullet terminal points that are within the hearing threshold of a target.
        /// </summary>
        public int FindHearableIntersections(Vector3d target, Span<Vector3d> into)
        {
            int length = 0;
            foreach (Igi2GunShotInstant bullet in _instants)
            {
                // Stops once the span is full, so later bullets are not tested; the return value
                // is the number of points written.
                if (length >= into.Length) break;
                // The segment vector is Range times direction; for a unit direction and Range
                // 409600 the end lies 409600 units from Position.
                X87Single x = new X87Single(bullet.Range) * new X87Single(bullet.Direction.X);
                X87Single y = new X87Single(bullet.Range) * new X87Single(bullet.Direction.Y);
                X87Single z = new X87Single(bullet.Range) * new X87Single(bullet.Direction.Z);
                if (Hear(bullet.Position, x, y, z, target, out Vector3d point)) into[length++] = point;
            }
            return length;
        }

        /// <summary>
        /// Performs the sphere-hearing predicate for a host-owned segment.
        /// </summary>
        public static bool Hears(Vector3d origin, Vector3d end, Vector3d target, out Vector3d point)
        {
            // Converts the end point into an offset from origin, which Hear expects.
            return Hear(origin, new X87Single(end.X) - origin.X, new X87Single(end.Y) - origin.Y, new X87Single(end.Z) - origin.Z, target, out point);
        }

        /// <summary>
        /// Returns true when the segment comes within 8192 of the target. It checks the start
        /// first, then the end, then the point of the segment closest to the target; point receives
        /// whichever passed.
        /// </summary>
        static bool Hear(Vector3d p0, X87Single vx, X87Single vy, X87Single vz, Vector3d target, out Vector3d point)
        {
            point = p0;
            // Negating the comparison also treats a NaN distance as near, returning the start
            // point.
            if (!(Igi2AiMath.DistanceInRegister(p0, target).Value >= 8192)) return true;
            point = new((vx + p0.X).Value, (vy + p0.Y).Value, (vz + p0.Z).Value);
            if (Igi2AiMath.DistanceInRegister(point, target).Value < 8192) return true;

            // Squared length divided by 4096; a zero-length segment returns false because both
            // endpoints were already found far away.
            X87Single denominator = vz * vz * new X87Single(1 / 4096f) + vy * vy * new X87Single(1 / 4096f) + vx * vx * new X87Single(1 / 4096f);
            if (!(denominator.Value > 0)) return false;
            // Projection parameter of the target onto the segment; the 1/4096 factors cancel in
            // the quotient. For v = (100, 0, 0) and a target 50 units along x from p0, ratio is
            // 0.5.
            X87Single ratio = (((X87Single)target.Y - p0.Y) * vy * new X87Single(1 / 4096f) + ((X87Single)target.Z - p0.Z) * vz * new X87Single(1 / 4096f) + ((X87Single)target.X - p0.X) * vx * new X87Single(1 / 4096f)) / denominator;
            // A closest point outside the segment means the nearest candidates were the endpoints,
            // which already failed.
            if (!(ratio.Value >= 0) || !(ratio.Value <= 1)) return false;
            point = new((vx * ratio + p0.X).Value, (vy * ratio + p0.Y).Value, (vz * ratio + p0.Z).Value);
            return Igi2AiMath.DistanceInRegister(point, target).Value < 8192;
        }

        void Trace(Igi2GunShotInstant bullet, IIgi2WeaponOwner shooter, uint groups, IIgi2GunShotWorld world, IIgi2GunShotEffects effects, ref bool rung)
        {
            Vector3f direction = bullet.Direction;
            // Step vector of length 40.96 for a unit direction, added to each hit position to
            // start the next segment.
            float dx = (new X87Single(direction.X) * StepLength).F, dy = (new X87Single(direction.Y) * StepLength).F, dz = (new X87Single(direction.Z) * StepLength).F;
            Vector3d origin = bullet.Position;
            Vector3d end = new((new X87Single(origin.X) + new X87Single(bullet.Range) * direction.X).Value,
                (new X87Single(origin.Y) + new X87Single(bullet.Range) * direction.Y).Value,
                (new X87Single(origin.Z) + new X87Single(bullet.Range) * direction.Z).Value);
            if ((Options & Igi2GunShotOptions.Drop) != 0)
                end = new(end.X, end.Y, (new X87Single(end.Z) - new X87Single(bullet.Range) * 0.0002f).Value);

            Vector3d start = origin, currentEnd = origin;
            float penetrationAtMuzzle = bullet.Penetration;
            float travelled = 0;
            // A bullet with zero penetration is never traced, and its tracer runs from origin to
            // origin.
            bool complete = bullet.Penetration == 0;
            _hits.Clear();
            while (!complete)
            {
                // Every segment runs from the advanced origin to the same fixed end point.
                _trace.Starts[0] = origin; _trace.Ends[0] = end;
                WorldIntersection hit = _trace.Intersections[0];
                // Clears both materials so a value from the previous segment cannot be mistaken
                // for this hit's.
                hit.EnterMaterial = null; hit.LeaveMaterial = null;
                world.Collision.TraceLines(_trace, groups);
                if (!hit.IsHit) { currentEnd = end; break; }
                X87Single dxHit = new X87Single(hit.Position.X) - origin.X, dyHit = new X87Single(hit.Position.Y) - origin.Y, dzHit = new X87Single(hit.Position.Z) - origin.Z;
                // Adds the distance from this segment's origin to the hit, so the 40.96 gaps
                // between segments are not counted.
                travelled = (X87Single.Sqrt(dxHit * dxHit + dyHit * dyHit + dzHit * dzHit) + travelled).F;
                // A terrain hit ends the bullet whatever Enter or Leave return. The
                // non-short-circuit | still runs them, so damage and records for that hit are
                // kept.
                bool continuesHeld = hit.HitObject is Igi2TerrainCollider;
                if (hit.EnterMaterial is { } row)
                    complete = Enter(bullet, hit, row, origin, end, travelled, penetrationAtMuzzle, shooter, world, effects, ref rung) | continuesHeld;
                else
                    complete = Leave(bullet, hit, world) | continuesHeld;
                // Next segment origin: the hit position plus the step vector.
                origin = new((new X87Single(dx) + hit.Position.X).Value, (new X87Single(dy) + hit.Position.Y).Value, (new X87Single(dz) + hit.Position.Z).Value);
                currentEnd = hit.Position;
            }
            // The tracer goes from the muzzle to the last hit, or to the full end point when the
            // final segment missed.
            DrawTracer(bullet, start, currentEnd, shooter, effects);
            foreach (Igi2GunShotHitRecord record in _hits)
                Igi2GunShotEffect.Create(record, bullet.WeaponType, world, shooter.Random, effects);
        }

        bool Enter(Igi2GunShotInstant bullet, WorldIntersection hit, int row, Vector3d start, Vector3d end, float travelled,
            float penetrationAtMuzzle, IIgi2WeaponOwner shooter, IIgi2GunShotWorld world, IIgi2GunShotEffects effects, ref bool rung)
        {
            X87Single distanceRatio = new X87Single(bullet.Penetration) / penetrationAtMuzzle;
            // Damage falls linearly to 70% at full Range and scales with remaining penetration.
            // For example, DamageFactor 10, half the range travelled and penetration at half its
            // muzzle value give 0.85 × 10 × 0.5 = 4.25.
            float damage = (((X87Single)1 - new X87Single(travelled) / bullet.Range * new X87Single(0.3f)) * new X87Single(bullet.DamageFactor) * distanceRatio).F;
            // Passed to the hit as its normal: the vector from the current segment origin to the
            // fixed end point.
            Vector3f normal = new((new X87Single(end.X) - start.X).F, (new X87Single(end.Y) - start.Y).F, (new X87Single(end.Z) - start.Z).F);
            // The hit object's Handler takes precedence over its Owner.
            object? target = hit.HitObject?.Handler ?? hit.HitObject?.Owner;
            if (target is IWeaponHitTarget simulation)
            {
                Igi2WeaponHit weaponHit = new(hit, damage, normal, shooter, bullet.WeaponType, bullet.AmmoType, null);
                // Igi2-aware targets receive the hit as is; other IWeaponHitTarget implementations
                // get a shared WeaponHit by ref.
                if (simulation is IIgi2WeaponHitTarget runtimeTarget) runtimeTarget.WeaponHit(in weaponHit);
                else { WeaponHit shared = weaponHit.ToShared(); simulation.WeaponHit(ref shared); }
            }
            Igi2GameMaterial? material = world.Materials[row];
            if (!rung)
            {
                uint choice = shooter.Random.NextRaw();
                // The raw random value modulo 6 picks one of six sounds; a null material or entry
                // plays an empty sound name.
                string? sound = material?.BulletHitSounds[(int)(choice % 6)];
                // rung becomes true only if NewSound reports success, so a failed sound lets the
                // next Enter try again.
                rung = effects.NewSound(sound ?? string.Empty, hit.Position);
                effects.SendAiEvent(new Igi2WeaponAiEvent(StrikeEvent, StrikeFlags, StrikeRadius, hit.Position, new(
                    (new X87Single((double)bullet.Direction.X) * -1f).F, (new X87Single((double)bullet.Direction.Y) * -1f).F, (new X87Single((double)bullet.Direction.Z) * -1f).F),
                    shooter.Team, shooter, null));
            }
            float pierceAmount = material?.PenetrationPower ?? 0;
            float penetration = (new X87Single(bullet.Penetration) - pierceAmount).F;
            bullet.Penetration = penetration;
            // At the record cap, penetration has already been reduced but no record is added and
            // the bullet stops.
            if (_hits.Count >= MaxEffects) return true;
            // Penetration 3 against material power 2 leaves 1 and continues; against power 3 it
            // leaves 0 and stops.
            bool continues = penetration > 0;
            _hits.Add(new(material?.BulletEnterEffect ?? NoEffect, Copy(hit), Reflect(bullet.Direction, hit.Normal), penetration, continues));
            return !continues;
        }
        bool Leave(Igi2GunShotInstant bullet, WorldIntersection hit, IIgi2GunShotWorld world)
        {
            // A leaving hit without a leave material ends the bullet.
            if (hit.LeaveMaterial is not { } row) return true;
            Igi2GameMaterial? material = world.Materials[row];
            float amount = material?.PenetrationPower ?? 0;
            // If the material absorbs all remaining penetration, the bullet stops without
            // subtracting it or recording an exit.
            if (_hits.Count >= MaxEffects || bullet.Penetration <= amount) return true;
            bullet.Penetration = (new X87Single(bullet.Penetration) - amount).F;
            _hits.Add(new(material?.BulletLeaveEffect ?? NoEffect, Copy(hit), bullet.Direction, bullet.Penetration, true));
            return false;
        }

        void DrawTracer(Igi2GunShotInstant bullet, Vector3d start, Vector3d end, IIgi2WeaponOwner shooter, IIgi2GunShotEffects effects)
        {
            // Weapons without a tracer texture never draw one and leave the countdown untouched.
            if (bullet.WeaponType.TracerTexture.Length == 0) return;
            // The countdown persists across Runs; starting from 5, five textured bullets are
            // skipped and the sixth draws.
            if (TracerCountdown != 0)
            {
                TracerCountdown--;
                return;
            }
            effects.Tracer(new Igi2Tracer(start, end, shooter, bullet.WeaponType.TracerTexture + ".tex", bullet.WeaponType.TracerVelocityMps));
            TracerCountdown = TracerInterval;
        }

        /// <summary>
        /// Mirror reflection of the bullet direction about the normalised surface normal, d −
        /// 2(d·n)n. A zero normal returns d unchanged. For d = (0, 0, −1) and n = (0, 0, 1) the
        /// result is (0, 0, 1).
        /// </summary>
        static Vector3f Reflect(Vector3f direction, Vector3f normal)
        {
            float nx = normal.X, ny = normal.Y, nz = normal.Z;
            if (nx != 0 || ny != 0 || nz != 0)
            {
                X87Single sx = nx, sy = ny, sz = nz;
                X87Single norm = 1.0 / X87Single.Sqrt(sx * sx + sy * sy + sz * sz);
                nx = (sx * norm).F; ny = (sy * norm).F; nz = (sz * norm).F;
            }
            X87Single ix = new X87Single(direction.X) * -1f, iy = new X87Single(direction.Y) * -1f, iz = new X87Single(direction.Z) * -1f;
            float fz = iz.F;
            X87Single dot = iz * nz + iy * ny + ix * nx;
            float reflectedX = (new X87Single(nx) * dot + new X87Single(nx) * dot - ix).F;
            float reflectedY = (new X87Single((dot * ny + dot * ny).F) - iy).F;
            float reflectedZ = (new X87Single((dot * nz + dot * nz).F) - new X87Single(fz)).F;
            return new(reflectedX, reflectedY, reflectedZ);
        }

        /// <summary>
        /// Records need their own copy because hit is the trace's single intersection slot,
        /// rewritten on the next segment.
        /// </summary>
        static WorldIntersection Copy(WorldIntersection hit)
        {
            WorldIntersection copy = new();
            copy.CopyFrom(hit);
            return copy;
        }
    }

    /// <summary>
    /// Converts one recorded penetration step into scene effects.
    /// </summary>
    public static class Igi2GunShotEffect
    {
        const double SmokeOffset = 491.52f;
        const float FragmentSpan = (float)(Math.PI / 5);

        /// <summary>
        /// Turns one record into effects. The hit object must be present and the effect must have
        /// parameters. Particle effects on non-boned objects spawn one or two fragments. Water gets
        /// only a splash. Otherwise a bullet hole is placed, and sometimes smoke. Random draws
        /// happen in the fixed order fragment count, three angles, smoke coin.
        /// </summary>
        public static void Create(Igi2GunShotHitRecord record, Igi2WeaponTypeTask weaponType, IIgi2GunShotWorld world,
            IgiRandom random, IIgi2GunShotEffects effects)
        {
            ArgumentNullException.ThrowIfNull(record);
            ArgumentNullException.ThrowIfNull(weaponType);
            ArgumentNullException.ThrowIfNull(world);
            ArgumentNullException.ThrowIfNull(random);
            ArgumentNullException.ThrowIfNull(effects);

            Igi2GunShotEffectParameters? parameters = record.Effect.Parameters;
            if (parameters is null || record.Intersection.HitObject is not { } hitObject) return;
            bool bonedTarget = world.IsBoned(hitObject);
            if (parameters.IsParticle && !bonedTarget)
            {
                // The low bit of one raw draw gives 1 or 2 fragments.
                int choice = (int)random.NextRaw() & 1;
                int fragments = choice + 1;
                float yaw = Angle(random);
                float pitch = Angle(random);
                float roll = Angle(random);
                effects.Fragments(new Igi2ImpactFragments(record.Intersection.Position, fragments, parameters.Model, record.Direction,
                    (yaw, pitch, roll)));
            }
            if (world.IsWater(hitObject))
            {
                // Water returns early, so it never gets holes or smoke.
                effects.WaterSplash(new Igi2WaterSplash(record.Intersection, record.Penetration, parameters));
                return;
            }
            // A continuing bullet uses the penetrating hole when one is named; otherwise, and
            // always for stopping bullets, the non-penetrating hole is used. An empty name places
            // no hole.
            string hole = record.Continues && parameters.PenetratingBulletHole.Length != 0
                ? parameters.PenetratingBulletHole : parameters.NonPenetratingBulletHole;
            if (hole.Length != 0)
                effects.BulletHole(new Igi2BulletHoleMark(hitObject, record.Intersection, hole, parameters.BulletHoleSize));
            // Smoke needs a smoke effect on a non-boned object and then appears on half of the raw
            // draws' low bits.
            if (parameters.IsSmoke && !bonedTarget && (random.NextRaw() & 1) != 0)
            {
                X87Single actualSize = new((double)weaponType.SmokeParticleSize), scale = new(4096f);
                effects.Smoke(Smoke(record, (actualSize * scale).F, random));
            }
        }

        /// <summary>
        /// Scales NextDouble by π/5; a draw of 0.5 gives π/10.
        /// </summary>
        static float Angle(IgiRandom random) => (new X87Single(random.NextDouble()) * FragmentSpan).F;

        static Igi2ImpactSmoke Smoke(Igi2GunShotHitRecord record, float size, IgiRandom random)
        {
            Vector3f unnormalizedNormal = record.Intersection.Normal;
            X87Single normalX = unnormalizedNormal.X, normalY = unnormalizedNormal.Y, normalZ = unnormalizedNormal.Z;
            // Normalises the surface normal only when it is non-zero; a zero normal leaves the
            // smoke on the hit point.
            if (normalX.Value != 0 || normalY.Value != 0 || normalZ.Value != 0)
            {
                X87Single reciprocal = 1d / X87Single.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
                normalX = reciprocal * normalX; normalY = reciprocal * normalY; normalZ = reciprocal * normalZ;
            }

            Vector3d origin = record.Intersection.Position;
            X87Single zOffset = normalZ * SmokeOffset;
            // Places the smoke 491.52 units out along the normal. A floor hit at z 0 with normal
            // (0, 0, 1) puts it at z 491.52, and a size of 4096 raises the emitter a further 1024.
            Vector3d position = new((normalX * SmokeOffset + origin.X).Value, (normalY * SmokeOffset + origin.Y).Value, (zOffset + origin.Z).Value);
            Vector3d emitter = new(position.X, position.Y, (new X87Single((double)size) * 0.25 + position.Z).Value);
            X87Single velocityBase = new X87Single(random.NextDouble()) * 0.75 + 0.15;
            // With a draw of 0.5, velocityBase is 0.525 and velocity is about 19.91; acceleration
            // is 1.25 times that, about 24.89.
            float velocity = (velocityBase * 4096000f * 9.259259E-06f).F;
            float speed = (new X87Single(random.NextDouble()) * 0.25 + 0.75).F;
            float turn = Spin(random);
            float acceleration = (new X87Single((double)velocity) * 1.25f).F;
            float spin = Spin(random);
            return new Igi2ImpactSmoke(size, position, emitter, velocity, acceleration, speed, turn, spin);
        }

        static float Spin(IgiRandom random)
        {
            // Centres the draw on zero, doubles it against 0.05235988 and adds 0.012799081; a draw
            // of 0.5 gives exactly 0.012799081.
            X87Single signed = new X87Single(random.NextDouble()) - 0.5f;
            return (signed * 0.05235988f + signed * 0.05235988f + 0.012799081f).F;
        }
    }
}
