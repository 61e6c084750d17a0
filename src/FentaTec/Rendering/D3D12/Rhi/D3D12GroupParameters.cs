using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Internal: root parameter slots of a group (table, samplers) and its dynamic (index, type) entries.</summary>
internal readonly record struct D3D12GroupParameters(
    int Table,
    int Samplers,
    (int Index, RootParameterType Type)[] Dynamic);
