using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// A human's geometry for gameplay batches. Each LOD is reused (not rebuilt) per spawned
/// human; every joint carries the region standing on it ("what part would be shot here").
/// </summary>
public sealed class Igi2BodyModel
{
    /// <summary>Magic-vertex index of the groin point.</summary>
    public const int GroinMagicVertex = 1;

    private readonly Igi2BoneMesh?[]? _meshes;

    /// <summary>The body's name.</summary>
    public string Name { get; }
    /// <summary>Deployed node names, index-aligned with the bone poses.</summary>
    public IReadOnlyList<string> BoneNames { get; }
    /// <summary><see cref="Igi2BoneBranches"/> index of "lower body".</summary>
    public int LowerBodyBone { get; }
    /// <summary>Index of "upper body".</summary>
    public int UpperBodyBone { get; }
    /// <summary>Index of "shoulders".</summary>
    public int ShouldersBone { get; }
    /// <summary>Index of "head".</summary>
    public int HeadBone { get; }
    /// <summary>Per-bone damage region, index-aligned with the bind pose.</summary>
    public IReadOnlyList<Igi2DamagePart> DamageParts { get; }
    /// <summary>
    /// The <see cref="GroinMagicVertex"/> position in model space, or null when there is
    /// no such magic point.
    /// </summary>
    public Vector3f? Groin { get; }
    /// <summary>Index of the <see cref="Igi2BodyModel.Groin"/> node in
    /// <see cref="BoneNames"/> — the bone it transforms with in the sampled pose. Zero
    /// (the root) when there is no groin node to move with.</summary>
    public int GroinBone { get; }

    /// <summary>The mesh of one LOD, or null when that level does not exist.</summary>
    public Igi2BoneMesh? Mesh(int level) =>
        _meshes is not null && (uint)level < (uint)_meshes.Length ? _meshes[level] : null;

    private Igi2BodyModel(
        string name,
        IReadOnlyList<string> boneNames,
        Igi2BoneMesh?[]? meshes,
        Igi2DamagePart[] parts,
        Vector3f? groin,
        int groinBone)
    {
        Name = name;
        BoneNames = boneNames;
        // The branch indices are looked up once by node name against the same names used for
        // DamageParts.
        LowerBodyBone = Igi2BoneBranches.IndexOf(boneNames, "lower body");
        UpperBodyBone = Igi2BoneBranches.IndexOf(boneNames, "upper body");
        ShouldersBone = Igi2BoneBranches.IndexOf(boneNames, "shoulders");
        HeadBone = Igi2BoneBranches.IndexOf(boneNames, "head");
        _meshes = meshes;
        DamageParts = parts;
        Groin = groin;
        GroinBone = groinBone;
    }

    /// <summary>
    /// Builds a body from a human .MEF: the bone hierarchy is marked with the damage regions.
    /// </summary>
    public static Igi2BodyModel From(string name, MefModel? model)
    {
        ArgumentNullException.ThrowIfNull(name);

        // No model means no body.
        if (model is null)
        {
            // Without a model, the body has no bones, no regions and no groin, and Mesh returns
            // null for every level.
            return new Igi2BodyModel(name, Array.Empty<string>(), null, Array.Empty<Igi2DamagePart>(), null, 0);
        }

        var boneNames = model.BoneNames;
        var hierarchy = model.BoneHierarchy;
        // There is one region per bone in the hierarchy, and the array is empty when the model has
        // no hierarchy.
        var parts = new Igi2DamagePart[hierarchy?.BoneCount ?? 0];
        if (hierarchy is not null)
        {
            // Each branch overwrites whatever earlier entries marked, so "center" goes first and
            // the limbs and head below it take their own regions. Bones on no listed branch keep
            // the default Igi2DamagePart.
            foreach (var (bone, part) in DamageBranches)
            {
                var marked = Igi2BoneBranches.Mark(hierarchy, Igi2BoneBranches.IndexOf(boneNames, bone), true);
                for (var i = 0; i < parts.Length; i++)
                {
                    if (marked[i])
                    {
                        parts[i] = part;
                    }
                }
            }
        }

        Vector3f? groin = null;
        var groinBone = 0;
        // The point is passed by ref, so it must be initialised before the call.
        var point = default(Vector3f);
        // The groin is kept only when both the magic vertex and its bone are found. Otherwise
        // Groin is null and GroinBone stays at 0.
        if (model.TryGetMagicVertex(GroinMagicVertex, out point) &&
            model.TryGetMagicVertexBone(GroinMagicVertex, out var groinNode) &&
            groinNode <= parts.Length)
        {
            groin = point;
            groinBone = groinNode;
        }

        // The render sphere is copied through the init-only setters after construction, so the
        // empty body keeps a zero sphere.
        return new Igi2BodyModel(
            name, boneNames, Igi2BoneMesh.Of(model), parts, groin, groinBone)
        {
            RenderSphereCentre = model.RenderSphereCentre,
            RenderSphereRadius = model.RenderSphereRadius
        };
    }

    /// <summary>The authored render sphere's centre in model space.</summary>
    public Vector3f RenderSphereCentre { get; private init; }
    /// <summary>The authored render sphere's radius.</summary>
    public float RenderSphereRadius { get; private init; }

    /// <summary>World centre and (unexpanded) radius of the body's cull sphere.</summary>
    public (Vector3d Center, float Radius) CullSphere(
        Matrix3f orientation, Vector3d position, Vector3f rootTranslation)
    {
        // The root translation shifts the sphere centre in model space before the orientation is
        // applied, and the radius is returned unscaled. For example, with centre (0,0,1), root
        // (0,0.5,0), identity orientation and position (10,0,0), the centre is (10,0.5,1).
        var local = RenderSphereCentre + rootTranslation;
        return (new Vector3d(
            position.X + (orientation.M11 * local.X + orientation.M12 * local.Y + orientation.M13 * local.Z),
            position.Y + (orientation.M21 * local.X + orientation.M22 * local.Y + orientation.M23 * local.Z),
            position.Z + (orientation.M31 * local.X + orientation.M32 * local.Y + orientation.M33 * local.Z)), RenderSphereRadius);
    }

    /// <summary>
    /// The groin magic point placed at a pose: the bind magic vertex through its bone's
    /// sampled motion. Without a pose (or a groin point) this is the model origin.
    /// </summary>
    public Vector3d GroinPosition(
        BonePose? pose, Matrix3f orientation, Vector3d position)
    {
        var local = Groin;
        var localX = 0f;
        var localY = 0f;
        var localZ = 0f;
        // Without a groin point, without a pose, or when GroinBone is not below the pose's bone
        // count, the local point stays at zero and the result is just the world position.
        if (local is { } point && pose is not null && (uint)GroinBone < (uint)pose.BoneCount)
        {
            var r = pose.Rotations[GroinBone];
            var t = pose.Positions[GroinBone];
            // Every product and sum goes through X87Single, and the terms are added Z, Y, X in
            // that order. Floating-point addition is not associative, so reordering the terms or
            // dropping the casts changes the low bits of the result.
            localX = ((X87Single)r.M13 * (X87Single)point.Z + (X87Single)r.M12 * (X87Single)point.Y + (X87Single)r.M11 * (X87Single)point.X).F;
            localY = ((X87Single)r.M23 * (X87Single)point.Z + (X87Single)r.M22 * (X87Single)point.Y + (X87Single)r.M21 * (X87Single)point.X).F;
            localZ = ((X87Single)r.M33 * (X87Single)point.Z + (X87Single)r.M32 * (X87Single)point.Y + (X87Single)r.M31 * (X87Single)point.X).F;
            // The bone's sampled translation is added after its rotation is applied, so the bind
            // point turns about the bone's origin and then moves with it.
            localX = ((X87Single)t.X + (X87Single)localX).F;
            localY = ((X87Single)t.Y + (X87Single)localY).F;
            localZ = ((X87Single)t.Z + (X87Single)localZ).F;
        }

        // worldX and worldY stay X87Single until they are added to the position, while worldZ is
        // narrowed with .F first. Changing either path changes how the result rounds.
        var worldX = (X87Single)localZ * (X87Single)orientation.M13 + (X87Single)localY * (X87Single)orientation.M12 + (X87Single)localX * (X87Single)orientation.M11;
        var worldY = (X87Single)localZ * (X87Single)orientation.M23 + (X87Single)localY * (X87Single)orientation.M22 + (X87Single)localX * (X87Single)orientation.M21;
        var worldZ = ((X87Single)localZ * (X87Single)orientation.M33 + (X87Single)localY * (X87Single)orientation.M32 + (X87Single)localX * (X87Single)orientation.M31).F;

        return new Vector3d(
            (worldX + (X87Single)position.X).Value,
            (worldY + (X87Single)position.Y).Value,
            ((X87Single)worldZ + (X87Single)position.Z).Value);
    }

    /// <summary>
    /// Node names and the damage region marked on each one's branch; later entries
    /// overwrite what earlier ones marked.
    /// </summary>
    public static IReadOnlyList<(string Bone, Igi2DamagePart Part)> DamageBranches { get; } =
        [
            ("center", Igi2DamagePart.UpperBody),
            ("head", Igi2DamagePart.Head),
            ("upper left arm", Igi2DamagePart.LeftUpperArm),
            ("lower left arm", Igi2DamagePart.LeftLowerArm),
            ("left hand", Igi2DamagePart.LeftHand),
            ("upper right arm", Igi2DamagePart.RightUpperArm),
            ("lower right arm", Igi2DamagePart.RightLowerArm),
            ("right hand", Igi2DamagePart.RightHand),
            ("upper left leg", Igi2DamagePart.LeftUpperLeg),
            ("lower left leg", Igi2DamagePart.LeftLowerLeg),
            ("left foot", Igi2DamagePart.LeftFoot),
            ("upper right leg", Igi2DamagePart.RightUpperLeg),
            ("lower right leg", Igi2DamagePart.RightLowerLeg),
            ("right foot", Igi2DamagePart.RightFoot)
        ];
}
