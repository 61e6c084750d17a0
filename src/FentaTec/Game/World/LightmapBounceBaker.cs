using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;

namespace FentaTec.Game.World;

/// <summary>
/// Multi-bounce indirect light. Each pass replaces a texel's radiance with its direct light
/// plus one more bounce, gathered from the radiance the previous pass left. Direct light is
/// traced once and never traced again.
///
/// A bounce is gathered per receiving texel. Each covered texel traces the cosine hemisphere
/// about its normal. A ray that hits geometry picks up that geometry's albedo times its
/// previous-pass radiance at the hit point. A ray that misses picks up the sky colour. The
/// previous pass is copied whole, because the pass being written would otherwise race its
/// readers.
/// </summary>
internal static class LightmapBounceBaker
{
    /// <summary>
    /// Runs the bounce passes block by block. It yields once for each advance of the parallel
    /// work, so the caller can report progress between slices.
    /// </summary>
    internal static IEnumerable<bool> BounceSlices(
        IReadOnlyList<LightmapTarget> targets, LightmapTriangle[] triangles, LightmapBvh bvh,
        Vector3f skyColour, int passes, int hemisphereRays, IWorkScheduler work, CancellationToken cancellationToken)
    {
        // At least one hemisphere ray is always traced, so inverseRays is never a division by
        // zero.
        var hemisphere = LightmapBaker.CosineHemisphere(Math.Max(hemisphereRays, 1));
        float inverseRays = 1f / hemisphere.Length;
        const float biasMetres = 0.0234375f;          // ray origins are lifted this far off the surface along the normal
        // Hits past this reach count as misses and gather the sky colour.
        const double reachMetres = 60;                // rays reach no further than this

        var blocks = LightmapTexelBlock.Of(targets);  // the texel ranges the work is split into

        // At least one pass always runs, even when passes is zero or negative.
        for (int pass = 0; pass < Math.Max(passes, 1); pass++)
        {
            if (cancellationToken.IsCancellationRequested) break;

            // the light each surface has now, which this pass reads as its bounce; it is copied
            // because the radiance is written during the same pass
            var previous = new Vector3f[targets.Count][];
            // Each target's radiance is cloned before any block writes, so every block in this
            // pass reads the same prior state whatever order the scheduler runs them in.
            for (int t = 0; t < targets.Count; t++) previous[t] = (Vector3f[])targets[t].Radiance.Clone();

            // each block of texels is one unit of work, and a block writes only its own texels
            foreach (var advanced in Stepping.Range(work, blocks.Length, LightmapBaker.Parallelism, b =>
            {
                LightmapBaker.LowerPriority(work);
                var block = blocks[b];
                var target = targets[block.Target];

                // A block covers the texel range From to To within one target, so blocks never
                // write the same texel.
                for (int i = block.From; i < block.To; i++)
                {
                    // Cancellation leaves the rest of this block with the previous pass's
                    // radiance.
                    if (cancellationToken.IsCancellationRequested) break;

                    var texel = target.Texels[i];
                    if (!texel.IsCovered) continue;

                    // Lifting the origin off the surface keeps the ray from hitting the triangle
                    // it starts on.
                    var origin = new Vector3d(
                        texel.WorldPosition.X + texel.Normal.X * biasMetres,
                        texel.WorldPosition.Y + texel.Normal.Y * biasMetres,
                        texel.WorldPosition.Z + texel.Normal.Z * biasMetres);

                    // the tangent frame the hemisphere is rotated into, about the texel's normal
                    var (tangent, bitangent) = LightmapBaker.TangentFrame(texel.Normal);

                    var gathered = default(Vector3f);                                   // a sum of every ray's bounce, in light units
                    for (int h = 0; h < hemisphere.Length; h++)
                    {
                        var local = hemisphere[h];          // about the unit Z that IS the normal
                        var direction = new Vector3d(
                            tangent.X * local.X + bitangent.X * local.Y + texel.Normal.X * local.Z,
                            tangent.Y * local.X + bitangent.Y * local.Y + texel.Normal.Y * local.Z,
                            tangent.Z * local.X + bitangent.Z * local.Y + texel.Normal.Z * local.Z);
                        if (bvh.ClosestHit(origin, direction, reachMetres, out int hitTriangle, out double baryU, out double baryV))
                        {
                            var hit = triangles[hitTriangle];
                            // The weights sum to one, so W is what U and V leave for vertex A.
                            double baryW = 1 - baryU - baryV;
                            float hitU = (float)(baryW * hit.U0 + baryU * hit.U1 + baryV * hit.U2);
                            float hitV = (float)(baryW * hit.V0 + baryU * hit.V1 + baryV * hit.V2);
                            var hitTarget = targets[hit.Target];        // the lightmap the hit triangle draws into
                            // The hit UV is scaled to texels and clamped, so a UV of exactly 1.0
                            // lands on the last column rather than past it. For example, a U of
                            // 0.5 on a 64-wide chart gives column 32.
                            int hitX = Math.Clamp((int)(hitU * hitTarget.Width), 0, hitTarget.Width - 1);
                            int hitY = Math.Clamp((int)(hitV * hitTarget.Height), 0, hitTarget.Height - 1);
                            // The hit reads the previous pass's copy, never the live radiance, so
                            // bounces from this pass count only on the next one.
                            var lit = previous[hit.Target][hitY * hitTarget.Width + hitX];
                            gathered = new Vector3f(
                                gathered.X + hit.Albedo.X * lit.X,
                                gathered.Y + hit.Albedo.Y * lit.Y,
                                gathered.Z + hit.Albedo.Z * lit.Z);
                        }
                        else
                        {
                            // a ray that leaves the level meets the sky and gathers its colour
                            gathered = new Vector3f(
                                gathered.X + skyColour.X, gathered.Y + skyColour.Y, gathered.Z + skyColour.Z);
                        }
                    }

                    // direct light plus the gathered bounce averaged over the rays; direct
                    // light itself is never traced again
                    var direct = target.Direct[i];
                    // With every ray hitting albedo 0.5 and a radiance of 2, the gathered average
                    // is 1, and it is added to the direct term.
                    target.Radiance[i] = new Vector3f(
                        direct.X + gathered.X * inverseRays,
                        direct.Y + gathered.Y * inverseRays,
                        direct.Z + gathered.Z * inverseRays);
                }
            }, cancellationToken)) yield return advanced;   // one slice per advance of the work
        }
    }
}
