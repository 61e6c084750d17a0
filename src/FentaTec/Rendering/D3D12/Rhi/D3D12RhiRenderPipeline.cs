/*
 * Builds a D3D12 graphics pipeline from an RHI render pipeline descriptor. The root signature and
 * constants come from the vertex and fragment reflection. Blend, rasterizer, depth and input
 * layout state are then translated into one GraphicsPipelineStateDesc. Topology and per-slot
 * strides are kept for the draws that bind this pipeline, since D3D12 sets them on the list rather
 * than in the state object. Disposal hands the state to the device's retire queue.
 */
using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A graphics pipeline: its state object, the root signature it is bound with, the topology its
/// draws assemble and the stride of each vertex buffer slot.
/// </summary>
internal sealed unsafe class D3D12RhiRenderPipeline : D3D12RhiPipeline, IRhiRenderPipeline
{
    private readonly D3D12RhiDevice _device;
    private ID3D12PipelineState* _state;

    public D3D12RhiRenderPipeline(D3D12RhiDevice device, RhiRenderPipelineDescriptor descriptor)
    {
        _device = device;
        Layout = descriptor.Layout;
        Label = descriptor.Label;
        var vertex = (D3D12RhiShaderModule)descriptor.Vertex.Module;
        var fragment = (D3D12RhiShaderModule)descriptor.Fragment.Module;
        RootSignature = device.RootSignatureFor((D3D12RhiPipelineLayout)descriptor.Layout,
            [vertex.Reflection, fragment.Reflection], graphics: true, Label);
        Constants = WriteConstants(device,
            [(vertex.Reflection, descriptor.Vertex.Constants), (fragment.Reflection, descriptor.Fragment.Constants)], Label);
        // Strides follow slot order, so slot i's stride is Strides[i] when vertex buffers are
        // bound.
        Strides = descriptor.VertexBuffers.Select(buffer => buffer.Stride).ToArray();
        Topology = D3D12Translation.Topology(descriptor.Primitive.Topology);

        // All samples are enabled, and a sample count of 0 or less is clamped to 1.
        GraphicsPipelineStateDesc desc = new()
        {
            PRootSignature = RootSignature.Native,
            SampleMask = uint.MaxValue,
            PrimitiveTopologyType = D3D12Translation.TopologyType(descriptor.Primitive.Topology),
            NumRenderTargets = (uint)descriptor.ColorTargets.Count,
            SampleDesc = new SampleDesc((uint)Math.Max(1, descriptor.SampleCount), 0),
            IBStripCutValue = descriptor.Primitive.StripIndexFormat switch
            {
                RhiIndexFormat.Uint16 => IndexBufferStripCutValue.Value0xFfff,
                RhiIndexFormat.Uint32 => IndexBufferStripCutValue.Value0xFfffffff,
                _ => IndexBufferStripCutValue.ValueDisabled,
            },
        };

        // Each target blends on its own; a target with no blend state writes its colour as it comes.
        desc.BlendState.IndependentBlendEnable = true;
        for (var i = 0; i < descriptor.ColorTargets.Count; i++)
        {
            RhiColorTargetState target = descriptor.ColorTargets[i];
            desc.RTVFormats[i] = D3D12Translation.ViewFormat(target.Format);
            // The RHI write mask is cast straight to the D3D12 byte mask, so its bits must match
            // the D3D12 colour-write bits.
            RenderTargetBlendDesc blend = new() { RenderTargetWriteMask = (byte)target.Write };
            if (target.Blend is { } state)
            {
                blend.BlendEnable = true;
                blend.SrcBlend = D3D12Translation.BlendFactor(state.Color.Source, alpha: false);
                blend.DestBlend = D3D12Translation.BlendFactor(state.Color.Destination, alpha: false);
                blend.BlendOp = D3D12Translation.BlendOperation(state.Color.Operation);
                blend.SrcBlendAlpha = D3D12Translation.BlendFactor(state.Alpha.Source, alpha: true);
                blend.DestBlendAlpha = D3D12Translation.BlendFactor(state.Alpha.Destination, alpha: true);
                blend.BlendOpAlpha = D3D12Translation.BlendOperation(state.Alpha.Operation);
            }
            else
            {
                // Blending stays off here; One, Zero and Add are filled in so the state still
                // reads as a plain overwrite.
                blend.SrcBlend = blend.SrcBlendAlpha = Blend.One;
                blend.DestBlend = blend.DestBlendAlpha = Blend.Zero;
                blend.BlendOp = blend.BlendOpAlpha = BlendOp.Add;
            }
            desc.BlendState.RenderTarget[i] = blend;
        }

        desc.RasterizerState = new RasterizerDesc
        {
            FillMode = FillMode.Solid,
            CullMode = D3D12Translation.CullMode(descriptor.Primitive.CullMode),
            FrontCounterClockwise = descriptor.Primitive.FrontFace == RhiFrontFace.CounterClockwise,
            DepthBias = (int)(descriptor.DepthStencil?.DepthBiasConstant ?? 0f),
            SlopeScaledDepthBias = descriptor.DepthStencil?.DepthBiasSlopeScale ?? 0f,
            DepthClipEnable = true,
        };
        // With no depth-stencil state the desc keeps its zeroed depth state, so depth testing is
        // off and no DSV format is set.
        if (descriptor.DepthStencil is { } depth)
        {
            desc.DepthStencilState = new DepthStencilDesc
            {
                DepthEnable = true,
                DepthWriteMask = depth.DepthWrite ? DepthWriteMask.All : DepthWriteMask.Zero,
                DepthFunc = D3D12Translation.Compare(depth.DepthCompare),
            };
            desc.DSVFormat = D3D12Translation.ViewFormat(depth.Format);
        }

        // Vertex attributes reach the shader by location, as TEXCOORD semantics indexed by it.
        var elements = new InputElementDesc[descriptor.VertexBuffers.Sum(buffer => buffer.Attributes.Count)];
        ReadOnlyMemory<byte> vs = vertex.Bytecode(ShaderStage.Vertex);
        ReadOnlyMemory<byte> ps = fragment.Bytecode(ShaderStage.Fragment);
        // The semantic name, the element array and both bytecodes are pinned together, because the
        // desc holds raw pointers to all of them until the state is created.
        fixed (byte* semantic = "TEXCOORD"u8)
        fixed (InputElementDesc* layout = elements)
        fixed (byte* vsCode = vs.Span)
        fixed (byte* psCode = ps.Span)
        {
            var n = 0;
            for (var slot = 0; slot < descriptor.VertexBuffers.Count; slot++)
            {
                RhiVertexBufferLayout buffer = descriptor.VertexBuffers[slot];
                bool instanced = buffer.StepMode == RhiVertexStepMode.Instance;
                foreach (RhiVertexElement attribute in buffer.Attributes)
                {
                    // The semantic index is the attribute's location, so location 2 reaches the
                    // shader as TEXCOORD2 whatever slot feeds it.
                    elements[n++] = new InputElementDesc
                    {
                        SemanticName = semantic,
                        SemanticIndex = (uint)attribute.Location,
                        Format = D3D12Translation.VertexFormat(attribute.Format),
                        InputSlot = (uint)slot,
                        AlignedByteOffset = (uint)attribute.Offset,
                        InputSlotClass = instanced ? InputClassification.PerInstanceData : InputClassification.PerVertexData,
                        InstanceDataStepRate = instanced ? 1u : 0u,
                    };
                }
            }
            desc.InputLayout = new InputLayoutDesc { PInputElementDescs = layout, NumElements = (uint)elements.Length };
            desc.VS = new ShaderBytecode { PShaderBytecode = vsCode, BytecodeLength = (nuint)vs.Length };
            desc.PS = new ShaderBytecode { PShaderBytecode = psCode, BytecodeLength = (nuint)ps.Length };
            // Must run inside the fixed block, while the pointers in desc are still valid.
            _state = device.Pipelines.CreateGraphics(&desc, RootSignature.Fingerprint, Label);
        }
        D3D12Names.Set((ID3D12Object*)_state, Label);
    }

    public ID3D12PipelineState* Native => _state;

    /// <summary>The primitive topology the pipeline's draws assemble.</summary>
    public D3DPrimitiveTopology Topology { get; }

    /// <summary>The stride of each vertex buffer slot, in slot order.</summary>
    public int[] Strides { get; }

    public IRhiPipelineLayout Layout { get; }

    public string Label { get; }

    public override void Dispose()
    {
        nint state = (nint)_state;
        if (state == 0)
        {
            return;
        }
        _state = null;
        Constants?.Dispose();
        // Released through the retire queue, since frames in flight may still draw with it.
        _device.Retire(() =>
        {
            ID3D12PipelineState* owned = (ID3D12PipelineState*)state;
            D3D12Check.Release(ref owned);
        });
    }
}
