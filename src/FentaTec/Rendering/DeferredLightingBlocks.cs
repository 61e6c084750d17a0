namespace FentaTec.Rendering;

/// <summary>Sizes of the deferred lighting blocks, asserted against both backend layouts.</summary>
public static class DeferredLightingBlocks
{
    /// <summary>
    /// Byte sizes that must match both backend layouts; changing one means changing those layouts
    /// too.
    /// </summary>
    public const int GiBytes = 656;
    public const int LampBytes = 10272;
}
