using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A rigid world object's collision: its mesh levels, position, orientation, scale and radius.
/// </summary>
public sealed class Igi2RigidObject : IWorldCollider, IAttachParent
{
    private IReadOnlyList<Igi2CollisionMesh> _meshes;

    /// <summary>The collision group of rigid objects.</summary>
    public const uint RigidGroup = 134217728u;

    public Igi2RigidObject(object owner, IReadOnlyList<Igi2CollisionMesh> meshes, float radius, bool isBuildingMesh)
    {
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _meshes = meshes ?? throw new ArgumentNullException(nameof(meshes));
        Radius = radius;
        IsBuildingMesh = isBuildingMesh;
    }

    public object Owner { get; }

    /// <summary>Position in the engine's world units.</summary>
    public Vector3d Position { get; set; }

    /// <summary>What marker chains on this object hang from: its own position and orientation.</summary>
    public Vector3d AttachPosition => Position;

    public IReadOnlyList<float> AttachOrientation => Orientation;

    /// <summary>The collision radius at unit scale.</summary>
    public float Radius { get; private set; }

    /// <summary>The radius stretched by the largest axis scale.</summary>
    public float BoundingRadius
    {
        get
        {
            var scale = Scale;
            float maxScale = scale.Y > scale.Z ? scale.Y : scale.Z;
            // Same as the reach in the line-of-sight box test: radius times the largest axis
            // scale.
            return ((X87Single)Radius * (X87Single)(maxScale < scale.X ? scale.X : maxScale)).F;
        }
    }

    public bool IsBuildingMesh { get; }

    /// <summary>The collision group this object belongs to.</summary>
    public uint Group { get; init; } = RigidGroup;

    /// <summary>Whether the object is in the world.</summary>
    public bool IsInWorld { get; set; } = true;

    /// <summary>The mesh at <paramref name="level"/>, or null past the last level.</summary>
    public Igi2CollisionMesh? Mesh(int level)
    {
        // The unsigned compare turns a negative level into null rather than throwing.
        return (uint)level < (uint)_meshes.Count ? _meshes[level] : null;
    }

    /// <summary>Traces <paramref name="trace"/> against this object (<see cref="Igi2RigidTrace"/>).</summary>
    public void NextZ(WorldLineTrace trace) => Igi2RigidTrace.Trace(this, trace);

    /// <summary>Called back when a trace against this object resolves.</summary>
    public Action<WorldLineTrace>? Traced { get; set; }

    public object? Handler { get; set; }

    /// <summary>The orientation as a row-major 3x3, identity by default.</summary>
    public float[] Orientation { get; }
    = [1f, 0, 0, 0, 1f, 0, 0, 0, 1f];

    /// <summary>The per-axis scale (identity default).</summary>
    public Vector3f Scale { get; set; } = new(1f, 1f, 1f);

    public bool IsLightmapped { get; set; }

    /// <summary>Replaces the mesh levels and the radius.</summary>
    public void ChangeModel(IReadOnlyList<Igi2CollisionMesh> meshes, float radius)
    {
        // Radius is replaced with the meshes; Scale, position and orientation are kept.
        _meshes = meshes ?? throw new ArgumentNullException(nameof(meshes));
        Radius = radius;
    }
}
