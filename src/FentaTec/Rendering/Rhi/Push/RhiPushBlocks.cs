using System.Collections.Concurrent;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Rhi.Push;

/// <summary>
/// Where the passes' push block goes, found once per target from the shader catalog.
/// </summary>
public static class RhiPushBlocks
{
    private static readonly ConcurrentDictionary<ShaderTarget, RhiPushPlacement> Placements = new();

    /// <summary>
    /// Where the pass's push block goes for a target, unioned over the variants that compile
    /// for it.
    /// </summary>
    /// <remarks>
    /// Every variant of every module in the catalog that compiles for the target is asked for
    /// its push block. All of them must agree on group and binding; the largest block size is
    /// kept. When none declares a block, group 3 binding 0 is used.
    /// </remarks>
    public static RhiPushPlacement For(ShaderTarget target)
    {
        // Under contention, Find may run more than once for a target, but only one result is
        // stored. The scan must therefore give the same answer every time.
        return Placements.GetOrAdd(target, Find);
    }

    private static RhiPushPlacement Find(ShaderTarget target)
    {
        (int Group, int Binding)? found = null;
        string? declarer = null;
        var largest = 0;

        foreach (var module in ShaderCatalog.Manifest.Modules)
        {
            foreach (var variant in module.Variants)
            {
                // Variants that do not compile for this target do not count towards its layout.
                if (!variant.Compiles(target))
                {
                    continue;
                }

                var block = ShaderCatalog.GetReflection(module.Id, new ShaderVariant(variant.Name)).PushBlock;

                // Variants without a push block neither constrain the placement nor change the
                // size.
                if (block is null)
                {
                    continue;
                }

                // The size is taken from every declaring variant, even when their sizes differ.
                // Only group and binding must match.
                largest = System.Math.Max(largest, block.Size);
                var name = $"{module.Id}.{variant.Name}";

                // Every variant is compared against the placement recorded so far. Since all
                // earlier variants matched it, one mismatch anywhere is enough to fail.
                if (found is { } where && (where.Group != block.Group || where.Binding != block.Binding))
                {
                    throw new System.InvalidOperationException(
                        $"The shader library puts its push block at group {where.Group} " +
                        $"binding {where.Binding} in {declarer} and at group {block.Group} " +
                        $"binding {block.Binding} in {name}. One pipeline layout cannot serve both.");
                }

                found = (block.Group, block.Binding);
                // This remembers the latest agreeing variant, so the error message can name one
                // side of a conflict.
                declarer = name;
            }
        }

        // When no variant declares a block, the default applies and LargestBlock stays 0.
        var (Group, Binding) = found ?? (3, 0);

        return new RhiPushPlacement(Group, Binding, largest);
    }
}

/// <summary>Where a target's push block goes, and the largest block any of its variants declares.</summary>
/// <param name="Group">The push block's group; 3 when no variant declares one.</param>
/// <param name="Binding">The block's binding within it; 0 when no variant declares one.</param>
/// <param name="LargestBlock">
/// The size a pushed block must be at least, so one layout serves the pass whichever variants
/// it binds.
/// </param>
public readonly record struct RhiPushPlacement(int Group, int Binding, int LargestBlock);
