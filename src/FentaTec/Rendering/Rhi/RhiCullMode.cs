/*
 * Which triangle faces are culled; None keeps both faces.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiCullMode
{
    None,
    Front,
    Back
}
