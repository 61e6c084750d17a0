namespace FentaTec.Rendering.Rhi.Push;

/// <summary>The handle one draw carries to bind its slice.</summary>
/// <param name="Group">The bind group holding the slice's chunk.</param>
/// <param name="Slot">Which slice within that chunk.</param>
public readonly record struct RhiInstancePush(IRhiBindGroup Group, uint Slot);
