/*
 * Flag set of temporal history inputs; All combines the three single-bit inputs.
 */
namespace FentaTec.Rendering.Temporal;

[Flags]
public enum TemporalHistoryInputs
{
    None = 0,
    Rejection = 1 << 0,
    SpatialAntiAliasing = 1 << 1,
    ShadingRejection = 1 << 2,
    All = Rejection | SpatialAntiAliasing | ShadingRejection,
}
