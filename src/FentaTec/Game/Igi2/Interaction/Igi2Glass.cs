using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// A breakable pane of glass.
/// <para/>
/// Breaking takes the pane's model out of its solid. To put the pane back, it
/// keeps its own copy of its real meshes and gives them to the solid again.
/// </summary>
public sealed class Igi2Glass : IIgi2WeaponHitTarget, IIgi2ExplosionTarget
{
    private readonly IReadOnlyList<Igi2CollisionMesh> _meshes;
    private readonly float _radius;

    public Igi2Glass(Igi2RigidObject solid, string key, MefModel? model, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        Solid = solid ?? throw new ArgumentNullException(nameof(solid));
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Model = model;
        var meshes = new List<Igi2CollisionMesh>();
        // Takes the solid's meshes up to the first null, at most eight, so the pane can be put
        // back after its model is removed.
        meshes.AddRange(Enumerable.Range(0, 8)
            .Select(solid.Mesh)
            .TakeWhile(mesh => mesh is not null));
        _meshes = meshes;
        _radius = solid.Radius;
        // The low 16 bits of the random draw scale into 0.75..1.5; for example 32768 gives 0.5 *
        // 0.75 + 0.75 = 1.125.
        Threshold = (float)((ushort)random.NextRaw() / 65536d * 0.75 + 0.75);
        // The pane becomes the solid's hit handler, so hits on the solid reach WeaponHit and
        // PhysicsHit.
        solid.Handler = this;
    }

    public Igi2RigidObject Solid { get; }
    /// <summary>The name the pane is saved and found under.</summary>
    public string Key { get; }
    /// <summary>What it draws. It may be null.</summary>
    public MefModel? Model { get; }
    public float Damage { get; private set; }
    /// <summary>0.75..1.5.</summary>
    public float Threshold { get; }
    public bool IsBroken { get; private set; }
    public bool IsRemoved { get; private set; }

    /// <summary>What breaking it does: the sound, and the fragments.</summary>
    public Action<Igi2GlassShatter>? Shattered { get; set; }

    public Igi2ExplosionWorld? Explosions { get; set; }

    public void WeaponHit(in Igi2WeaponHit hit)
    {
        // NaN compares false both ways, so a NaN sums under the bar and the
        // pane does nothing.
        Damage = ((X87Single)hit.Damage + (X87Single)Damage).F;
        // Damage keeps adding after the break, but the shatter fires only once.
        if (Damage >= Threshold && !IsBroken)
        {
            IsBroken = true;
            // The shot, scaled for the debris.
            var v = hit.ShotVector;
            // For example a shot vector of (1000, 0, 0) gives a push of (7, 0, 0).
            var push = new Vector3f(
                ((X87Single)v.X * (X87Single)0.007f).F,
                ((X87Single)v.Y * (X87Single)0.007f).F,
                ((X87Single)v.Z * (X87Single)0.007f).F);
            Shattered?.Invoke(new Igi2GlassShatter(this, IsLocalImpact: true,
                hit.Intersection.Position, push, Force: 0f, Spread: 0f));
        }
    }

    /// <summary>
    /// The centre is the model's offset carried into world space by the
    /// object's own matrix.
    /// </summary>
    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        var model = Model;
        // A pane with no model has no sphere to test, so explosions never reach it.
        if (model is null)
            return;

        var o = Solid.Orientation;
        var c = model.RenderSphereCentre;
        // Row-major 3x3 orientation times the sphere centre offset.
        var x = (X87Single)o[1] * (X87Single)c.Y + (X87Single)o[2] * (X87Single)c.Z + (X87Single)c.X * (X87Single)o[0];
        var y = (X87Single)o[4] * (X87Single)c.Y + (X87Single)o[3] * (X87Single)c.X + (X87Single)o[5] * (X87Single)c.Z;
        var z = (X87Single)o[7] * (X87Single)c.Y + (X87Single)o[6] * (X87Single)c.X + (X87Single)o[8] * (X87Single)c.Z;
        var centre = new Vector3d(
            (x + (X87Single)Solid.Position.X).Value,
            (y + (X87Single)Solid.Position.Y).Value,
            ((X87Single)z.F + (X87Single)Solid.Position.Z).Value);

        var damage = hit.Resolve(centre, model.RenderSphereRadius, this);
        Damage = (damage + (X87Single)Damage).F;
        // Any nonzero explosion damage breaks the pane, whatever the threshold.
        if (damage.Value != 0d && !IsBroken)
        {
            IsBroken = true;
            Shattered?.Invoke(new Igi2GlassShatter(this, IsLocalImpact: false,
                hit.Position, default, hit.Damage, 409.6f));
        }
    }

    /// <summary>
    /// A physics impact driving the damage past the threshold — the fragments.
    /// </summary>
    public void PhysicsHit(Vector3d at)
    {
        if (IsBroken)
            return;
        IsBroken = true;
        // Damage is set to the threshold rather than added, so the saved damage shows just enough
        // to break.
        Damage = Threshold;
        Shattered?.Invoke(new Igi2GlassShatter(this, IsLocalImpact: false,
            at, default, 12288f, 204.8f));
    }

    /// <summary>
    /// The model comes out one loop after it breaks, because the solid is
    /// being walked by the caller's for-each right now.
    /// </summary>
    public void Run()
    {
        if (IsBroken && !IsRemoved)
        {
            Explosions?.RemoveTarget(this);
            // An empty mesh list with radius 0 takes the pane out of collision.
            Solid.ChangeModel([], 0f);
            IsRemoved = true;
        }
    }

    /// <remarks>
    /// Restoring puts the model back and clears the flag again.
    /// </remarks>
    public void SetBroken(bool isBroken)
    {
        if (isBroken)
        {
            // Marking broken leaves the model in place; Run removes it on the next loop.
            IsBroken = true;
            return;
        }
        if (IsRemoved)
        {
            Explosions?.AddTarget(this);
            // Gives the solid back the meshes and radius copied at construction.
            Solid.ChangeModel(_meshes, _radius);
            IsRemoved = false;
        }
        IsBroken = false;
    }
}

/// <summary>
/// What broke, for the sound and the fragments.
/// </summary>
/// <param name="Point">Where it hit: the shot point, the explosion, or the impact point.</param>
/// <param name="Velocity">The shot, pre-scaled by 0.007f — 0 on the other two paths.</param>
public readonly record struct Igi2GlassShatter(
    Igi2Glass Glass,
    bool IsLocalImpact,
    Vector3d Point,
    Vector3f Velocity,
    float Force,
    float Spread);
