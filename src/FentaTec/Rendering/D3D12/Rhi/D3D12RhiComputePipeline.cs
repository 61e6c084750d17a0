/*
 * Builds a D3D12 compute pipeline from an RHI descriptor. It takes the root signature for the
 * layout and the module's reflection, writes the specialisation constants, and creates the state
 * object through the device's pipeline factory, keyed by the root signature's fingerprint.
 * Disposal hands the state object to the device's retire queue rather than releasing it at once.
 */
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>A compute pipeline: its state object and the root signature it is bound with.</summary>
internal sealed unsafe class D3D12RhiComputePipeline : D3D12RhiPipeline, IRhiComputePipeline
{
    private readonly D3D12RhiDevice _device;
    private ID3D12PipelineState* _state;

    public D3D12RhiComputePipeline(D3D12RhiDevice device, RhiComputePipelineDescriptor descriptor)
    {
        _device = device;
        Layout = descriptor.Layout;
        Label = descriptor.Label;
        var module = (D3D12RhiShaderModule)descriptor.Compute.Module;
        RootSignature = device.RootSignatureFor((D3D12RhiPipelineLayout)descriptor.Layout,
            [module.Reflection], graphics: false, Label);
        Constants = WriteConstants(device, [(module.Reflection, descriptor.Compute.Constants)], Label);

        ReadOnlyMemory<byte> cs = module.Bytecode(ShaderStage.Compute);
        fixed (byte* code = cs.Span)
        {
            ComputePipelineStateDesc desc = new()
            {
                PRootSignature = RootSignature.Native,
                CS = new ShaderBytecode { PShaderBytecode = code, BytecodeLength = (nuint)cs.Length },
            };
            // The bytecode is pinned only for this call, so the state must be created inside the
            // fixed block.
            _state = device.Pipelines.CreateCompute(&desc, RootSignature.Fingerprint, Label);
        }
        D3D12Names.Set((ID3D12Object*)_state, Label);
    }

    public ID3D12PipelineState* Native => _state;

    public IRhiPipelineLayout Layout { get; }

    public string Label { get; }

    public override void Dispose()
    {
        // The pointer is captured as a number for the retire callback, and _state is cleared first
        // so a second Dispose returns early.
        nint state = (nint)_state;
        if (state == 0)
        {
            return;
        }
        _state = null;
        Constants?.Dispose();
        // Released through the retire queue, since frames in flight may still dispatch with it.
        _device.Retire(() =>
        {
            ID3D12PipelineState* owned = (ID3D12PipelineState*)state;
            D3D12Check.Release(ref owned);
        });
    }
}
