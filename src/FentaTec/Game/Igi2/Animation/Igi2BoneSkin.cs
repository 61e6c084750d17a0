using System;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// An organic model's weighted mesh: each vertex moved by up to four bone influences
/// against the bind pose, with optional morph targets blended in first.
/// </summary>
public sealed partial class Igi2BoneSkin
{
    /// <summary>The most influence slots a vertex carries.</summary>
    public const int MaximumInfluences = 4;

    /// <summary>
    /// A weight byte of 255 maps to 1.0; for example, 128 maps to about 0.502.
    /// </summary>
    private static readonly float InverseByte = 1f / 255f;

    /// <summary>The bind pose's absolute positions, one per bone.</summary>
    private readonly Vector3f[] _bind;
    /// <summary>The vertices' rest positions.</summary>
    private readonly Vector3f[] _positions;
    private readonly MefVertex[] _vertices;
    /// <summary>
    /// Each bone entry packs up to four bone indices, one per byte with slot 0 in the lowest byte,
    /// so a bone index is limited to 0 through 255.
    /// </summary>
    private readonly uint[] _bones;
    /// <summary>
    /// The weights are packed the same way, one byte per slot.
    /// </summary>
    private readonly uint[] _weights;
    /// <summary>
    /// This holds the index of the last used slot, from 0 to 3, so the slot count is this value
    /// plus one.
    /// </summary>
    private readonly byte[] _lastSlot;
    // The morph targets, null when the model carries none.
    private MefMorph? _morph;
    // Scratch the size of the vertex count for the morphed positions.
    private Vector3f[]? _morphed;

    private Igi2BoneSkin(Vector3f[] bind, Vector3f[] positions, MefVertex[] vertices,
        uint[] bones, uint[] weights, byte[] lastSlot)
    {
        _bind = bind; _positions = positions; _vertices = vertices;
        _bones = bones; _weights = weights; _lastSlot = lastSlot;
    }

    /// <summary>How many vertices the skin moves.</summary>
    public int VertexCount => _positions.Length;

    /// <summary>How many bones the bind pose covers.</summary>
    public int BoneCount => _bind.Length;

    /// <summary>The bind pose -- one absolute position per bone.</summary>
    public ReadOnlySpan<Vector3f> BindPositions => _bind;

    /// <summary>The rest mesh -- every vertex at its rest position.</summary>
    public ReadOnlySpan<Vector3f> RestPositions => _positions;

    /// <summary>The bind pose's absolute positions: each bone's translation summed along its parents.</summary>
    public static Vector3f[] BindPositionsOf(Igi2BoneHierarchy hierarchy)
    {
        ArgumentNullException.ThrowIfNull(hierarchy);
        System.Collections.Generic.IReadOnlyList<Vector3f> translations = hierarchy.Translations;
        System.Collections.Generic.IReadOnlyList<int> parents = hierarchy.Parents;
        Vector3f[] absolute = new Vector3f[hierarchy.BoneCount];
        // A single forward pass requires each parent to come before its children.
        for (int i = 0; i < absolute.Length; i++)
        {
            Vector3f local = translations[i];
            int parent = parents[i];
            if (parent < 0)
            {
                absolute[i] = local;
                continue;
            }
            Vector3f above = absolute[parent];
            // Only translations are summed and parent rotations are ignored, so this gives the
            // unrotated bind pose.
            absolute[i] = new Vector3f(((X87Single)local.X + (X87Single)above.X).F,
                ((X87Single)local.Y + (X87Single)above.Y).F, ((X87Single)local.Z + (X87Single)above.Z).F);
        }
        return absolute;
    }

    /// <summary>One vertex's influences, slot by slot -- the bone index and its weight byte;
    /// returns the number of slots.</summary>
    public int Influences(int vertex, Span<int> bones, Span<byte> weights)
    {
        // The spans must hold at least this many entries, up to MaximumInfluences.
        int slots = _lastSlot[vertex] + 1;
        for (int slot = 0; slot < slots; slot++)
        {
            bones[slot] = (int)(_bones[vertex] >>> (8 * slot)) & 0xFF;
            weights[slot] = (byte)(_weights[vertex] >> (8 * slot));
        }
        return slots;
    }

    /// <summary>
    /// One skinned pass: every vertex moved by its weighted influences, scaled into
    /// <paramref name="destination"/> with its normal turned by its first bone and its texture
    /// coordinates copied through; returns the vertex count.
    /// </summary>
    public int Skin(BonePose pose, float scale, Span<Vertex3D> destination) =>
        Skin(pose, scale, destination, default);

    /// <summary>
    /// <see cref="Skin"/>, first blending the morph targets by <paramref name="morphWeights"/>
    /// when the model carries any.
    /// </summary>
    public int Skin(BonePose pose, float scale, Span<Vertex3D> destination, ReadOnlySpan<float> morphWeights)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // Bone indices in the skin reach at most _bind.Length - 1, so a shorter pose would index
        // out of range.
        if (pose.BoneCount < _bind.Length) throw new ArgumentException(
            $"The skin covers {_bind.Length} bones but the pose has {pose.BoneCount}.", nameof(pose));
        int count = _positions.Length;
        if (destination.Length < count) throw new ArgumentException(
            $"The skin needs {count} vertices but {destination.Length} were given.", nameof(destination));
        System.ReadOnlySpan<Vector3f> positions = _positions;
        MefMorph? morph = _morph;
        if (morph != null && morphWeights.Length > 0)
        {
            // The scratch buffer is allocated once and reused; it is refilled from the rest
            // positions every call, so morphs never accumulate across calls.
            _morphed ??= new Vector3f[count];
            _positions.CopyTo(_morphed, 0);
            // When Apply returns false, the rest positions are used unchanged.
            if (morph.Apply(morphWeights, _morphed)) positions = _morphed;
        }
        ReadOnlySpan<Matrix3f> r = pose.Rotations;
        ReadOnlySpan<Vector3f> t = pose.Positions;
        for (int vertex = 0; vertex < count; vertex++)
        {
            Vector3f own = positions[vertex];
            int last = _lastSlot[vertex];
            X87Single x = (X87Single)0f, y = (X87Single)0f, z = (X87Single)0f, weighted = (X87Single)0f;
            for (int slot = 0; slot <= last; slot++)
            {
                int bone = (int)_bones[vertex] >>> (8 * slot) & 0xFF;
                // For example, the weight bytes 128 and 64 give about 0.502 and 0.251, and the
                // last slot takes the remaining 0.247, so the weights always sum to 1 without any
                // rounding drift.
                X87Single w = slot != last ? (X87Single)(float)(_weights[vertex] >> (8 * slot) & 0xFF) * (X87Single)InverseByte
                    : (X87Single)1f - weighted;                          // the last slot takes the rest
                Vector3f inverse = _bind[bone];
                X87Single dx = (X87Single)own.X - (X87Single)inverse.X, dy = (X87Single)own.Y - (X87Single)inverse.Y,
                    dz = (X87Single)own.Z - (X87Single)inverse.Z;
                Matrix3f zt = r[bone];
                Vector3f xt = t[bone];
                // The pose's transform of (vertex - bind), then the translation.
                float px = (dz * (X87Single)zt.M13 + dy * (X87Single)zt.M12
                    + dx * (X87Single)zt.M11).F;
                float py = (dz * (X87Single)zt.M23 + dy * (X87Single)zt.M22
                    + dx * (X87Single)zt.M21).F;
                float pz = (dz * (X87Single)zt.M33 + dy * (X87Single)zt.M32
                    + dx * (X87Single)zt.M31).F;
                x += ((X87Single)px + (X87Single)xt.X) * w;
                y += ((X87Single)py + (X87Single)xt.Y) * w;
                z += ((X87Single)pz + (X87Single)xt.Z) * w;
                weighted += w;
            }
            // The normal turns with the vertex's first bone.
            MefVertex source = _vertices[vertex];
            // Slot 0 sits in the low byte, so this is the first influence; the normal is not
            // renormalised.
            Matrix3f rotation = r[(int)_bones[vertex] & 0xFF];
            Vector3f normal = source.Normal;
            float nx = ((X87Single)rotation.M13 * (X87Single)normal.Z + (X87Single)rotation.M11 * (X87Single)normal.X
                + (X87Single)rotation.M12 * (X87Single)normal.Y).F;
            float ny = ((X87Single)rotation.M23 * (X87Single)normal.Z + (X87Single)rotation.M21 * (X87Single)normal.X
                + (X87Single)rotation.M22 * (X87Single)normal.Y).F;
            float nz = ((X87Single)rotation.M33 * (X87Single)normal.Z + (X87Single)rotation.M31 * (X87Single)normal.X
                + (X87Single)rotation.M32 * (X87Single)normal.Y).F;
            // The scale applies only to positions, not to normals.
            destination[vertex] = new Vertex3D(
                new Vector3f(x.F * scale, y.F * scale, z.F * scale),
                new Vector3f(nx, ny, nz),
                source.DiffuseU, source.DiffuseV, 0f, 0f, default, default);
        }
        return count;
    }

    private static uint WeightByte(float weight) => (byte)X87Single.ToInt32((X87Single)weight * (X87Single)255.0);
}
