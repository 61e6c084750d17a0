/*
 * Resolves a bind-group descriptor against its layout into a table indexed directly by binding
 * number, with null at unused numbers. Each entry keeps its resolved byte range, its rank among
 * the layout's dynamic-offset bindings, and its storage access. No GL object is made, so release
 * does nothing.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>One bound entry, kept per binding.</summary>
/// <param name="Size">The exact resolved byte range - a whole-buffer entry is resolved at creation.</param>
/// <param name="DynamicIndex">The rank by binding number among the layout's dynamic entries, -1 for a static.</param>
internal readonly record struct GlBoundEntry(int Binding, GlBuffer? Buffer, ulong Offset, ulong Size,
    GlTextureView? View, GlSampler? Sampler, int DynamicIndex, RhiStorageAccess Access);

internal sealed class GlBindGroup : GlObject, IRhiBindGroup
{
    public GlBindGroup(GlRhiDevice device, RhiBindGroupDescriptor descriptor) : base(device, descriptor.Label)
    {
        GlBindGroupLayout layout = (GlBindGroupLayout)descriptor.Layout;
        // Dynamic bindings are sorted ascending, so an index here is a rank: dynamic bindings {5,
        // 2} give binding 5 rank 1.
        int[] dynamicBindings = layout.Entries.Where(e => e.HasDynamicOffset).Select(e => e.Binding)
            .Order().ToArray();
        // The array is sized to the highest binding plus one. An empty descriptor gives -1 and so
        // an empty array.
        int max = descriptor.Entries.Count == 0 ? -1 : descriptor.Entries.Max(e => e.Binding);
        Entries = new GlBoundEntry?[max + 1];
        foreach (RhiBindGroupEntry entry in descriptor.Entries)
        {
            RhiBindGroupLayoutEntry? layoutEntry = layout.Entries.FirstOrDefault(e => e.Binding == entry.Binding);
            // A size of 0 means the rest of the buffer: a 256-byte buffer at offset 64 resolves to
            // 192.
            ulong size = entry.Buffer is null ? 0ul
                : entry.Size > 0ul ? entry.Size : entry.Buffer.SizeInBytes - entry.Offset;
            // IndexOf yields -1 for a static binding, and a binding with no layout entry falls
            // back to ReadWrite.
            Entries[entry.Binding] = new GlBoundEntry(entry.Binding, (GlBuffer?)entry.Buffer, entry.Offset, size,
                (GlTextureView?)entry.TextureView, (GlSampler?)entry.Sampler,
                Array.IndexOf(dynamicBindings, entry.Binding),
                layoutEntry?.StorageAccess ?? RhiStorageAccess.ReadWrite);
        }
    }

    public GlBoundEntry?[] Entries { get; }

    protected override void Release(Silk.NET.OpenGL.GL gl)
    {
    }
}
