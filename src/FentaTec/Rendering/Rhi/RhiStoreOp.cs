/*
 * Choice between keeping or discarding an attachment's results at the end of a pass.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiStoreOp
{
    Store,

    Discard
}
