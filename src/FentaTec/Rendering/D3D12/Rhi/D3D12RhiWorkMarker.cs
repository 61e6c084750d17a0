using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Reports whether the queue's GPU timeline has passed the recorded fence value.</summary>
internal sealed class D3D12RhiWorkMarker : IRhiWorkMarker
{
    private readonly D3D12Context _context;
    private readonly ulong _ticket;

    public D3D12RhiWorkMarker(D3D12Context context, ulong ticket)
    {
        _context = context;
        _ticket = ticket;
    }

    /// <summary>
    /// A ticket of zero counts as already complete, with no fence read.
    /// </summary>
    public bool IsComplete => _ticket is 0 || _context.Completed >= _ticket;
}
