/*
 * Lets a backend take a list of configured post passes and named float values; both calls do
 * nothing unless the backend overrides them.
 */
using FentaTec.Core.Graphics;
using FentaTec.Shaders;

namespace FentaTec.Rendering;

public interface IPostPassDevice
{
    void SetPostPasses(IReadOnlyList<PostPassModule> passes) { }
    void SetPostPassValues(string name, ReadOnlySpan<float> values) { }
}
