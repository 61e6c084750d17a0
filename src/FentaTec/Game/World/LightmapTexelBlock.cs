namespace FentaTec.Game.World;

/// <summary>
/// One block of texels within a lightmap target.
/// Texel indices are ABSOLUTE within the target: the first block of a 16x16 target is
/// <c>{ From = 0, To = 64 }</c>, not <c>{ From = 0, To = 16 }</c>.
/// </summary>
internal readonly record struct LightmapTexelBlock(int Target, int From, int To)
{
    /// <summary>Texels per block.</summary>
    private const int Texels = 64;

    /// <summary>
    /// Splits every target into consecutive blocks of at most <see cref="Texels"/> texels;
    /// the last block of a target may be partial.
    /// </summary>
    public static LightmapTexelBlock[] Of(System.Collections.Generic.IReadOnlyList<LightmapTarget> targets)
    {
        var blocks = new System.Collections.Generic.List<LightmapTexelBlock>();
        for (int t = 0; t < targets.Count; t++)
        {
            // A target with no texels adds no block, so some target indices may never appear in
            // the result.
            int texels = targets[t].Texels.Length;
            // With 150 texels this yields blocks 0..64, 64..128 and 128..150; the last one is
            // clipped by Math.Min.
            for (int from = 0; from < texels; from += Texels)
                blocks.Add(new LightmapTexelBlock(t, from, System.Math.Min(texels, from + Texels)));
        }

        return blocks.ToArray();
    }
}
