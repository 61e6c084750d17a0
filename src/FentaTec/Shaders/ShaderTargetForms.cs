/*
 * Extension test on a shader target form that is true for WGSL alone, false for every other
 * target.
 */
namespace FentaTec.Shaders;

public static class ShaderTargetForms
{
    public static bool ReadsImageHistories(this ShaderTarget target) => target == ShaderTarget.Wgsl;
}
