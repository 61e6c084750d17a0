namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Ending the pass.</summary>
internal sealed partial class D3D12RhiComputePassEncoder
{
    /// <summary>Ends the pass once; Dispose ends it too.</summary>
    public void EndPass()
    {
        if (_ended)
            return;
        _ended = true;
        Owner.EndPass(_descriptor.Timestamps);
    }
}
