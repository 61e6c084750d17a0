/*
 * A disposable set of Count queries, all of one RhiQueryType.
 */
namespace FentaTec.Rendering.Rhi;

public interface IRhiQuerySet : IRhiResource
{
    RhiQueryType Type { get; }

    int Count { get; }
}
