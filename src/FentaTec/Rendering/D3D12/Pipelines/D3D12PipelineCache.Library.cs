using System;
using System.Runtime.InteropServices;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Pipelines;

/// <summary>Opening the library, and creating pipelines through it.</summary>
internal sealed unsafe partial class D3D12PipelineCache
{
    /// <summary>
    /// Opens the library over <paramref name="blob"/>, or a fresh one over an empty blob. The
    /// library reads from the blob for as long as it lives, so the bytes are copied to memory held
    /// until Dispose.
    /// </summary>
    /// <returns><see langword="false"/> when the driver refuses the blob (or has no libraries).</returns>
    private bool Open(byte[] blob)
    {
        void* copy = null;
        if (blob.Length > 0)
        {
            copy = NativeMemory.Alloc((nuint)blob.Length);
            blob.CopyTo(new Span<byte>(copy, blob.Length));
        }

        ID3D12PipelineLibrary1* library = null;
        Guid iid = ID3D12PipelineLibrary1.Guid;
        if (_device->CreatePipelineLibrary(copy, (nuint)blob.Length, &iid, (void**)&library) < 0 || library is null)
        {
            NativeMemory.Free(copy);
            return false;
        }

        _library = library;
        _blob = copy;
        return true;
    }

    /// <summary>
    /// The graphics pipeline of <paramref name="state"/>: from the library when it holds one under
    /// the state's name, otherwise compiled and stored there.
    /// </summary>
    public ID3D12PipelineState* CreateGraphics(GraphicsPipelineStateDesc* state, ReadOnlySpan<byte> rootSignature, string label)
    {
        string name = Name(state, rootSignature);
        Guid iid = ID3D12PipelineState.Guid;
        ID3D12PipelineState* pipeline = null;
        fixed (char* key = name)
        {
            lock (_lock)
            {
                if (_library is not null && _library->LoadGraphicsPipeline(key, state, &iid, (void**)&pipeline) >= 0)
                {
                    return pipeline;
                }

                D3D12Check.Ok(_device->CreateGraphicsPipelineState(state, &iid, (void**)&pipeline),
                    $"CreateGraphicsPipelineState ('{label}')");
                Store(key, pipeline);
                return pipeline;
            }
        }
    }

    /// <summary>
    /// The compute pipeline of <paramref name="state"/>: from the library when it holds one under
    /// the state's name, otherwise compiled and stored there.
    /// </summary>
    public ID3D12PipelineState* CreateCompute(ComputePipelineStateDesc* state, ReadOnlySpan<byte> rootSignature, string label)
    {
        string name = Name(state, rootSignature);
        Guid iid = ID3D12PipelineState.Guid;
        ID3D12PipelineState* pipeline = null;
        fixed (char* key = name)
        {
            lock (_lock)
            {
                if (_library is not null && _library->LoadComputePipeline(key, state, &iid, (void**)&pipeline) >= 0)
                {
                    return pipeline;
                }

                D3D12Check.Ok(_device->CreateComputePipelineState(state, &iid, (void**)&pipeline),
                    $"CreateComputePipelineState ('{label}')");
                Store(key, pipeline);
                return pipeline;
            }
        }
    }
}
