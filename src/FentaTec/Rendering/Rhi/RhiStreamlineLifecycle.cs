/*
 * Lifetime choices named by when a resource stops being needed: until Evaluate, until present, or
 * only now.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiStreamlineLifecycle
{
    UntilEvaluate,

    UntilPresent,

    OnlyNow
}
