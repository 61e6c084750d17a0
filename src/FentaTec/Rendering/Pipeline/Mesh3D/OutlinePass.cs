namespace FentaTec.Rendering.Pipeline.Mesh3D;

/// <summary>The passes an outline is drawn in, each with its own pipeline.</summary>
public enum OutlinePass
{
    /// <summary>Depth only: marks the outlined mesh so the shells do not cover it.</summary>
    Mask,

    /// <summary>The shell drawn with back faces culled.</summary>
    ShellCullBack,

    /// <summary>The shell drawn with front faces culled.</summary>
    ShellCullFront,
}
