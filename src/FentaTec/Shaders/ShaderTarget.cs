namespace FentaTec.Shaders;

/// <summary>
/// The form a module is compiled to, one for each kind of device: SPIR-V for Vulkan, WGSL for
/// WebGPU, DXIL for Direct3D 12 and GLSL for OpenGL.
/// </summary>
/// <remarks>
/// <see cref="WebGPU"/> and <see cref="OpenGlGlsl450"/> are the devices' names for the same forms as
/// <see cref="Wgsl"/> and <see cref="Glsl"/>: the same values, so a device that names its target
/// either way finds the same variants and push-block placement.
/// </remarks>
public enum ShaderTarget
{
    Spirv,
    Wgsl,
    Dxil,
    Glsl,

    /// <summary>The WebGPU device's name for <see cref="Wgsl"/>.</summary>
    WebGPU = Wgsl,

    /// <summary>The OpenGL device's name for <see cref="Glsl"/> (GLSL 4.50).</summary>
    OpenGlGlsl450 = Glsl,
}
