using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Animation;

public sealed partial class Igi2BoneSkin
{
    /// <summary>
    /// The skin of a skinned model with a bone hierarchy, or null for any other model. Each base
    /// vertex takes its own influence in slot 0 and up to three of the extra influences aimed at it
    /// after that; its rest position is its bone-local position moved to that bone's bind position.
    /// </summary>
    public static Igi2BoneSkin? Create(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.BoneHierarchy is not { } hierarchy || model.Format != MefMeshFormat.Skinned)
            return null;
        ReadOnlySpan<MefSkinInfluence> influences = model.SkinInfluences;
        ReadOnlySpan<MefVertex> all = model.Vertices;
        int count = model.BaseVertexCount;
        Vector3f[] bind = BindPositionsOf(hierarchy);
        if (count == 0 || influences.Length < count || all.Length < count || model.HighestSkinBone >= bind.Length)
            return null;

        var positions = new Vector3f[count];
        var vertices = all[..count].ToArray();
        var bones = new uint[count];
        var weights = new uint[count];
        var lastSlot = new byte[count];
        for (int vertex = 0; vertex < count; vertex++)
        {
            MefSkinInfluence own = influences[vertex];
            Vector3f local = vertices[vertex].Position;
            Vector3f at = bind[own.BoneIndex];
            positions[vertex] = new Vector3f(((X87Single)local.X + (X87Single)at.X).F,
                ((X87Single)local.Y + (X87Single)at.Y).F, ((X87Single)local.Z + (X87Single)at.Z).F);
            bones[vertex] = (uint)own.BoneIndex & 0xFF;
            weights[vertex] = WeightByte(own.Weight);
        }
        // An extra influence adds a slot to the vertex it targets; past the fourth slot, or aimed
        // outside the base vertices, it is dropped.
        for (int index = count; index < influences.Length; index++)
        {
            MefSkinInfluence extra = influences[index];
            int target = extra.TargetVertex;
            if (target >= count || lastSlot[target] == MaximumInfluences - 1)
                continue;
            int slot = ++lastSlot[target];
            bones[target] |= ((uint)extra.BoneIndex & 0xFF) << (8 * slot);
            weights[target] |= WeightByte(extra.Weight) << (8 * slot);
        }
        return new Igi2BoneSkin(bind, positions, vertices, bones, weights, lastSlot) { _morph = model.Morph };
    }
}
