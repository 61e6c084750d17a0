/*
 * Holds up to 16 live M203 projectiles, moves each one step per Tick, and turns any projectile
 * whose step reaches a wall or a human into a detonation. Spawn validates the launch data and
 * converts it through M203Physics. Tick rebuilds Detonations on each call, so callers must read it
 * before the next Tick.
 */
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

public sealed class M203Simulation
{
    public const int MaximumLive = 16;
    private readonly List<M203ProjectileState> _projectiles = new();
    private readonly List<M203Detonation> _detonations = new();
    public IReadOnlyList<M203ProjectileState> Projectiles => _projectiles;
    public IReadOnlyList<M203Detonation> Detonations => _detonations;

    public bool Spawn(in M203Projectile projectile)
    {
        // Rejects the spawn when the list is full or when the speed or explosion radius is not
        // positive; an activation radius of zero is allowed.
        if (_projectiles.Count >= MaximumLive || projectile.MuzzleVelocityKilometresPerHour <= 0f ||
            projectile.ExplosionRadiusMetres <= 0f || projectile.ActivateRadiusMetres < 0f) {
            return false;
        }

        // Radii are stored in world units, so 5 m becomes 20,480; a default orientation is
        // replaced by one built from the direction.
        _projectiles.Add(new M203ProjectileState(projectile.Origin, M203Physics.LaunchVelocity(
                projectile.Direction, projectile.MuzzleVelocityKilometresPerHour), projectile.ModelName,
            projectile.ExplosionRadiusMetres * M203Physics.UnitsPerMetre,
            projectile.ActivateRadiusMetres * M203Physics.UnitsPerMetre,
            projectile.Orientation == default
                ? M203Physics.LaunchOrientation(projectile.Direction)
                : projectile.Orientation));
        return true;
    }

    public void Tick(WorldRayCast? walls, HumanRayCast? humans)
    {
        _detonations.Clear();
        // Walking backward keeps RemoveAt from shifting projectiles that have not yet been
        // visited.
        for (int index = _projectiles.Count - 1; index >= 0; index--) {
            M203ProjectileState projectile = _projectiles[index];
            projectile.PreviousPosition = projectile.Position;
            Vector3f velocity = projectile.Velocity;
            Vector3d position = projectile.Position;
            // Stepping works on copies: the velocity is stored back at once, but the position is
            // stored only if nothing is hit.
            ImpactRoundFlight.Step<X87>(ref velocity, ref position);
            projectile.Velocity = velocity;
            WorldRayHit wall = default;
            // Both casts span from the stored position to the stepped one, and a null delegate
            // means no hit of that kind.
            bool wallHit = walls != null && walls.Invoke(projectile.Position, position, out wall);
            HumanHit human = default;
            // A human hit counts only when there is no wall hit or when the human is nearer.
            bool humanHit = humans != null && humans.Invoke(projectile.Position, position, out human)
                            && (!wallHit || human.Distance < wall.Distance);
            if (humanHit || wallHit) {
                // Human hits supply no normal, so one is derived from the reversed velocity.
                Vector3f normal = humanHit
                    ? (projectile.Velocity * -1f).ReciprocalNormalizedOrSelf(float.Epsilon)
                    : wall.Normal;
                _detonations.Add(new M203Detonation(humanHit ? human.Position : wall.Position,
                    M203Physics.DamageFactor, projectile.ExplosionRadiusUnits, M203Physics.FalloffMetres,
                    normal, projectile.ActivateRadiusUnits));
                _projectiles.RemoveAt(index);
                continue;
            }

            projectile.Position = position;
            // Age counts the ticks completed without an impact.
            projectile.Age++;
        }
    }

    public void Clear()
    {
        _projectiles.Clear();
        _detonations.Clear();
    }
}

public sealed class M203ProjectileState
{
    internal M203ProjectileState(Vector3d position, Vector3f velocity, string modelName,
        float explosionRadiusUnits, float activateRadiusUnits, Matrix3f orientation)
    {
        Position = position;
        // PreviousPosition starts equal to Position until the first Tick overwrites it.
        PreviousPosition = position;
        Velocity = velocity;
        ModelName = modelName;
        ExplosionRadiusUnits = explosionRadiusUnits;
        ActivateRadiusUnits = activateRadiusUnits;
        Orientation = orientation;
    }

    public Vector3d Position { get; set; }

    public Vector3d PreviousPosition { get; set; }

    public Vector3f Velocity { get; set; }

    public string ModelName { get; }

    public float ExplosionRadiusUnits { get; }

    public float ActivateRadiusUnits { get; }

    public Matrix3f Orientation { get; }

    public int Age { get; set; }
}
