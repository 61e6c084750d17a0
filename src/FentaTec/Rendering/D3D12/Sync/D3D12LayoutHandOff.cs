using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Sync;

/// <summary>A layout this queue's tracking does not hold, and how to range the
/// held span forward behind it. `Texture` is the wrapper the native
/// pointer claims.</summary>
internal readonly record struct D3D12LayoutHandOff(
    nint Resource,
    object Texture,
    BarrierLayout First,
    BarrierSync FirstSync,
    BarrierAccess FirstAccess,
    BarrierLayout Last);
