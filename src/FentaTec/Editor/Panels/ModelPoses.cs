using FentaTec.Core.Graphics;
using FentaTec.Game.World;

namespace FentaTec.Editor.Panels;

/// <summary>Picks the clip a model is shown standing in, shared by the preview and the library's thumbnails.</summary>
internal static class ModelPoses
{
    /// <summary>
    /// The animator's own standing clip when it names one; otherwise the clip whose first frame stands the tallest, or -1 when
    /// there is no clip.
    /// </summary>
    public static int Standing(IModelAnimator animator, ReadOnlySpan<Vertex3D> rest, IEnumerable<(int A, int B, int C)> triangles)
    {
        // A standing clip the animator names itself wins without posing any clip.
        if (animator.StandClip >= 0) return animator.StandClip;

        var count = rest.Length;
        // Only vertices that triangles use are measured, and indices out of range are dropped, so
        // stray or unused vertices neither skew the height nor read past the array.
        var used = triangles.SelectMany(t => new[] { t.A, t.B, t.C }).Distinct().Where(i => (uint)i < (uint)count).ToArray();

        var posed = new Vertex3D[rest.Length];
        var best = -1;
        var tallest = float.MinValue;
        for (var clip = 0; clip < animator.Clips.Count; clip++)
        {
            // Every clip is posed from the same rest vertices, so one clip's pose never carries
            // into the next.
            rest.CopyTo(posed);
            animator.Pose(clip, 0f, posed);

            var low = float.MaxValue;
            var high = float.MinValue;
            foreach (var index in used)
            {
                low = MathF.Min(low, posed[index].Position.Z);
                high = MathF.Max(high, posed[index].Position.Z);
            }

            // A clip must beat the best so far by more than 0.001, so of two about equally tall
            // clips the earlier is kept; with no clips the result is -1.
            if (high - low > tallest + 0.001f)
            {
                tallest = high - low;
                best = clip;
            }
        }

        return best;
    }
}
