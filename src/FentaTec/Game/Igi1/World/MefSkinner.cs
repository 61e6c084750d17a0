using FentaTec.Core.Graphics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Deforms a skinned model's local geometry by its skeleton pose.
///
/// <para><paramref name="model"/> is the limb's first LOD, std::MefModel::MefModel +422-513.
/// A grown action mesh is copied as it is read, so this works on the local
/// source and never touches what the model still owns. <paramref name="scale"/>
/// is 1/512 when the node does not carry std::Model::resize_coord, 1 when it
/// does, +528-571.</para>
/// </summary>
public static class MefSkinner
{
    /// <summary>std::MefModel::MefModel +422-443.</summary>
    public const int MaximumVertices = 4000;

    /// <summary>Whether the model is in the skinned format, `DAT_00871244 == 1`.</summary>
    public static bool IsSkinned(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Format == MefMeshFormat.Skinned && model.SkinInfluences.Length > 0;
    }

    /// <summary>The highest bone index any influence reaches, `_DAT_00ce357c`.</summary>
    public static int HighestBone(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.HighestSkinBone;
    }

    /// <summary>
    /// Skin a model into `destination`.
    ///
    /// <para><paramref name="pose"/> is the frame's world pose and
    /// <paramref name="model"/> the limb's first LOD.
    /// <paramref name="destination"/> needs <see cref="MefModel.BaseVertexCount"/>
    /// vertices; each extra influence adds onto it, so it must hold the limb and nothing
    /// from another. Returns the vertices written.</para>
    /// </summary>
    public static int Skin(MefModel model, BonePose pose, float scale, Span<Vertex3D> destination)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(pose);
        if (!IsSkinned(model))
        {
            throw new ArgumentException("The model is not in the skinned format.", nameof(model));
        }

        var vertexCount = model.BaseVertexCount;
        if (destination.Length < vertexCount)
        {
            throw new ArgumentException(
                $"The model needs {vertexCount} vertices but {destination.Length} were given.",
                nameof(destination));
        }

        var highest = HighestBone(model);
        // The pose must cover every bone any influence names, the extra ones included, so the
        // lookups below never run past its arrays.
        if (highest >= pose.BoneCount)
        {
            throw new ArgumentException(
                $"The model reaches bone {highest} but the pose has {pose.BoneCount}.",
                nameof(pose));
        }

        var vertices = model.Vertices;
        var influences = model.SkinInfluences;
        var rotations = pose.Rotations;
        var positions = pose.Positions;

        // The first BaseVertexCount influences pair one to one with the vertices; each writes its
        // vertex fresh, so destination's earlier contents never matter for these slots.
        for (var vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
        {
            var vertex = vertices[vertexIndex];
            var influence = influences[vertexIndex];
            var rotation = rotations[influence.BoneIndex];
            var translation = positions[influence.BoneIndex];
            var position = Rotate(rotation, vertex.Position);

            // The weight scales the translated position as well; a vertex with weight 0.5 lands at
            // half its posed point until the extra influences add the rest.
            destination[vertexIndex] = new Vertex3D(
                new Core.Numerics.Vector3f(
                    (position.X + translation.X) * influence.Weight * scale,
                    (position.Y + translation.Y) * influence.Weight * scale,
                    (position.Z + translation.Z) * influence.Weight * scale),
                Rotate(rotation, vertex.Normal),
                vertex.DiffuseU,
                vertex.DiffuseV,
                0f,
                0f);
        }

        // Then the extra influences, which carry no vertex of their own and add
        // their weighted share onto the vertex they target, +498-513.
        for (var influenceIndex = vertexCount; influenceIndex < influences.Length; influenceIndex++)
        {
            var influence = influences[influenceIndex];
            // An influence aimed past the base vertices is skipped rather than written outside the
            // limb's slots.
            if (influence.TargetVertex >= vertexCount)
            {
                continue;
            }

            // Each extra influence reads the vertex at its own index, so the model's vertex array
            // must run as long as its influences.
            var vertex = vertices[influenceIndex];
            var position = Rotate(rotations[influence.BoneIndex], vertex.Position);
            var translation = positions[influence.BoneIndex];
            var target = destination[influence.TargetVertex];
            destination[influence.TargetVertex] = new Vertex3D(
                new Core.Numerics.Vector3f(
                    target.Position.X + influence.Weight * (position.X + translation.X) * scale,
                    target.Position.Y + influence.Weight * (position.Y + translation.Y) * scale,
                    target.Position.Z + influence.Weight * (position.Z + translation.Z) * scale),
                target.Normal,
                target.DiffuseU,
                target.DiffuseV,
                target.LightmapU,
                target.LightmapV);
        }

        // Always the base count, however many extra influences were added onto it.
        return vertexCount;
    }

    private static Core.Numerics.Vector3f Rotate(Core.Numerics.Matrix3f m, Core.Numerics.Vector3f v) =>
        new(
            (m.M11 * v.X) + (m.M12 * v.Y) + (m.M13 * v.Z),
            (m.M21 * v.X) + (m.M22 * v.Y) + (m.M23 * v.Z),
            (m.M31 * v.X) + (m.M32 * v.Y) + (m.M33 * v.Z));
}
