namespace FentaTec.Shaders;

/// <summary>The HLSL register class of a binding: <c>b</c>, <c>t</c>, <c>u</c> or <c>s</c>.</summary>
public enum ShaderHlslClass
{
    /// <summary>A constant buffer view, register <c>b</c>.</summary>
    ConstantBuffer,

    /// <summary>A shader resource view, register <c>t</c>.</summary>
    Srv,

    /// <summary>An unordered access view, register <c>u</c>.</summary>
    Uav,

    /// <summary>A sampler, register <c>s</c>.</summary>
    Sampler,
}
