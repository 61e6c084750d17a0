/*
 * Treatment of an attachment's earlier contents at pass start: either kept or cleared.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiLoadOp
{
    Load,

    Clear
}
