using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Interop;

/// <summary>
/// Object names, so graphics debuggers such as PIX and RenderDoc show resources by name.
/// Null targets and empty names are skipped.
/// </summary>
internal static unsafe class D3D12Names
{
    public static void Set(ID3D12Object* target, string name)
    {
        if (target is null || string.IsNullOrEmpty(name))
        {
            return;
        }

        fixed (char* pointer = name)
        {
            _ = target->SetName(pointer);
        }
    }
}
