using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>Serialising and creating the signature.</summary>
internal sealed partial class D3D12RootSignature
{
    /// <summary>
    /// Serialises the parameters as a version 1.1 signature and creates it. The serialised bytes are
    /// the signature's fingerprint, which names it in the pipeline library.
    /// </summary>
    private static unsafe D3D12RootSignature Create(D3D12RhiDevice device, RootParameter1[] parameters, bool graphics,
        string label, int push, int pushWords, int constants, D3D12GroupParameters[] groups)
    {
        ID3D10Blob* blob = null;
        ID3D10Blob* error = null;
        fixed (RootParameter1* first = parameters)
        {
            VersionedRootSignatureDesc desc = new()
            {
                Version = D3DRootSignatureVersion.Version11,
                Desc11 = new RootSignatureDesc1
                {
                    NumParameters = (uint)parameters.Length,
                    PParameters = first,
                    // Buffers addressed through their shader handle are read straight from the heap.
                    Flags = RootSignatureFlags.CbvSrvUavHeapDirectlyIndexed | RootSignatureFlags.SamplerHeapDirectlyIndexed
                        | (graphics ? RootSignatureFlags.AllowInputAssemblerInputLayout : RootSignatureFlags.None),
                },
            };
            int result = device.Api.SerializeVersionedRootSignature(&desc, &blob, &error);
            if (result < 0)
            {
                // The error blob holds the runtime's reason as text.
                string reason = error is null ? string.Empty
                    : ": " + System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)error->GetBufferPointer(), (int)error->GetBufferSize());
                D3D12Check.Release(ref error);
                throw new GraphicsDeviceException($"'{label}': the root signature does not serialise (0x{result:X8}){reason}");
            }
        }

        try
        {
            byte[] fingerprint = new ReadOnlySpan<byte>(blob->GetBufferPointer(), (int)blob->GetBufferSize()).ToArray();
            ID3D12RootSignature* signature = null;
            Guid iid = ID3D12RootSignature.Guid;
            D3D12Check.Ok(device.Native->CreateRootSignature(0, blob->GetBufferPointer(), blob->GetBufferSize(), &iid,
                (void**)&signature), $"CreateRootSignature ('{label}')");
            D3D12Names.Set((ID3D12Object*)signature, label);
            return new D3D12RootSignature(signature, fingerprint, push, pushWords, constants, groups);
        }
        finally
        {
            D3D12Check.Release(ref blob);
            D3D12Check.Release(ref error);
        }
    }
}
