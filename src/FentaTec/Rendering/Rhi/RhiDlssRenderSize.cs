namespace FentaTec.Rendering.Rhi;

/// <summary>The internal render size the runtime asks for at one output size and mode.</summary>
public readonly record struct RhiDlssRenderSize(int Width, int Height);
