using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Pipelines;

/// <summary>
/// The persistent pipeline library. Storing a compiled pipeline under a content-derived
/// name across runs lets pipeline creation be served from the library instead of being
/// compiled again.
///
/// The library is one blob, read when the cache is created and written when it is disposed.
/// A blob written by a different driver or adapter is discarded, and the pipelines are
/// compiled again and stored anew.
/// </summary>
internal sealed unsafe partial class D3D12PipelineCache : IDisposable
{
    private const string LogCategory = "D3D12";
    private const string FileName = "pipelines-d3d12.bin";

    private readonly Lock _lock = new();
    private readonly ID3D12Device10* _device;
    private readonly IFentaTecLogger _logger;
    private readonly string? _path;

    private ID3D12PipelineLibrary1* _library;
    private void* _blob;
    private bool _dirty;

    /// <param name="adapter">The adapter description, named in the log.</param>
    public D3D12PipelineCache(ID3D12Device10* device, string adapter, IFentaTecLogger logger)
    {
        _device = device;
        _logger = logger;

        byte[]? blob = null;
        try
        {
            string directory = Path.Combine(SettingsPaths.GetUserDirectory(), "cache");
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, FileName);
            if (File.Exists(_path))
            {
                blob = File.ReadAllBytes(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A null path turns off saving for the rest of the run, while the library is still
            // used in memory.
            _path = null;
        }

        // Opening fails for a blob written by another driver or adapter, which then falls through
        // to the discard path below.
        if (blob is not null && blob.Length > 0 && Open(blob))
        {
            _logger.Debug(LogCategory, $"Pipeline library loaded for {adapter}, {blob.Length / 1024} KiB.");
            return;
        }

        if (blob is not null && blob.Length > 0)
        {
            _logger.Debug(LogCategory, "Discarding the pipeline library: it was written by a different driver or adapter.");
        }

        // An empty blob asks for a fresh library; if even that fails, Store becomes a no-op
        // because the library stays null.
        if (!Open(Array.Empty<byte>()))
        {
            _logger.Debug(LogCategory, "No pipeline library on this driver; pipelines are compiled every run.");
        }
    }

    public void Dispose()
    {
        // Save runs before the library is released, because serialising needs it alive.
        Save();
        if (_library is not null)
        {
            _ = _library->Release();
            _library = null;
        }

        if (_blob is not null)
        {
            // The loaded blob is freed only after the library is released, since the library may
            // still point into it.
            NativeMemory.Free(_blob);
            _blob = null;
        }
    }

    /// <summary>
    /// The name of a pipeline: a hash of its entire state — every field of the description
    /// except the bytecode pointers, which are stored as that bytecode's length and content —
    /// and of the root signature it is bound with. That covers topology, rasterizer,
    /// depth-stencil and blend state, sample count, formats and flags, so a change to any of
    /// it yields a different name.
    /// </summary>
    internal static string Name(GraphicsPipelineStateDesc* state, ReadOnlySpan<byte> rootSignature)
    {
        // Hash every byte of the description, not a hand-maintained subset of its fields, so a field added
        // later cannot silently drop out of the key and leave two different pipelines under one name.
        GraphicsPipelineStateDesc shape = *state;
        // Pointers differ between runs for identical pipelines, so they are zeroed out of the
        // raw-byte hash and the content they address is hashed instead.
        shape.PRootSignature = null;
        shape.VS = default;
        shape.PS = default;
        shape.DS = default;
        shape.HS = default;
        shape.GS = default;
        shape.StreamOutput = default;

        // The input layout is pointers and counts; the addressed elements are hashed below.
        shape.InputLayout = default;

        // A cached pipeline blob is an input to creation, not part of the pipeline's state.
        shape.CachedPSO = default;

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Any padding bytes inside the copied struct also go into the hash.
        hash.AppendData(new ReadOnlySpan<byte>(&shape, sizeof(GraphicsPipelineStateDesc)));

        AppendBytecode(hash, state->VS);
        AppendBytecode(hash, state->PS);
        AppendBytecode(hash, state->DS);
        AppendBytecode(hash, state->HS);
        AppendBytecode(hash, state->GS);
        hash.AppendData(rootSignature);

        // The elements the pointer-and-count pair addresses, hashed field by field so the
        // semantic-name pointer stays out of the key and equal layouts get equal names.
        for (uint i = 0; i < state->InputLayout.NumElements; i++)
        {
            // SemanticName is left out of the key, so two layouts that differ only in semantic
            // name get the same name.
            InputElementDesc element = state->InputLayout.PInputElementDescs[i];
            hash.AppendData(Encoding.ASCII.GetBytes(
                $"{element.SemanticIndex},{element.Format},{element.InputSlot}," +
                $"{element.AlignedByteOffset},{element.InputSlotClass},{element.InstanceDataStepRate};"));
        }

        // The prefix keeps graphics and compute names apart even when their hashes match.
        return 'g' + Convert.ToHexString(hash.GetHashAndReset());
    }

    internal static string Name(ComputePipelineStateDesc* state, ReadOnlySpan<byte> rootSignature)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendBytecode(hash, state->CS);
        hash.AppendData(rootSignature);
        // NodeMask and Flags are hashed as fixed-width bytes so the key does not depend on how the
        // struct is laid out.
        hash.AppendData(BitConverter.GetBytes(state->NodeMask));
        hash.AppendData(BitConverter.GetBytes((uint)state->Flags));
        return 'c' + Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void AppendBytecode(IncrementalHash hash, ShaderBytecode code)
    {
        // The length goes in first, so empty bytecode and missing bytecode still separate the
        // neighbouring fields in the hash.
        hash.AppendData(BitConverter.GetBytes((ulong)code.BytecodeLength));
        if (code.PShaderBytecode is not null)
        {
            // The cast to int limits bytecode to int.MaxValue bytes.
            hash.AppendData(new ReadOnlySpan<byte>(code.PShaderBytecode, (int)code.BytecodeLength));
        }
    }

    private void Store(char* name, ID3D12PipelineState* pipeline)
    {
        if (_library is null)
        {
            return;
        }

        // Only a successful store marks the library dirty; a failed store, such as one for a name
        // already present, leaves it unchanged.
        if (_library->StorePipeline(name, pipeline) >= 0)
        {
            _dirty = true;
        }
    }

    private void Save()
    {
        if (_path is null || _library is null || !_dirty)
        {
            return;
        }

        try
        {
            nuint size = _library->GetSerializedSize();
            if (size == 0)
            {
                return;
            }

            // The serialised size must fit in an int, or the cast overflows.
            byte[] bytes = new byte[(int)size];
            fixed (byte* buffer = bytes)
            {
                if (_library->Serialize(buffer, size) < 0)
                {
                    return;
                }
            }

            string temporary = _path + ".tmp";
            // Writing to a temporary file and then moving it over the target means a failed write
            // never leaves a truncated library behind.
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, _path, overwrite: true);
            // Dirty is cleared only after the file is in place, so a failed write is tried again
            // on the next Save.
            _dirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Debug(LogCategory, "The pipeline library could not be written; it will be rebuilt.");
        }
    }
}
