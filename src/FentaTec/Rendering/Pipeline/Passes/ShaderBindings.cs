using System.Collections.Generic;
using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Passes;

/// <summary>
/// A pass's bindings, declared by name.
/// </summary>
/// <remarks>
/// Bind groups are built on demand per set, and the most recently built ones are kept so that
/// rebinding a set back to resources it had before reuses the group built for them.
/// </remarks>
public sealed class ShaderBindings : IDisposable
{
    /// <summary>The suffix that turns a texture's binding name into its sampler's, e.g. TerrainTexturesSampler.</summary>
    public const string SamplerSuffix = "Sampler";

    private readonly IRhiDevice _device;
    private readonly ShaderReflection _reflection;
    private readonly IReadOnlyList<IRhiBindGroupLayout> _layouts;
    private readonly RhiShaderStages _stages;

    /// <summary>Last bind group per set; null until that set's group is first built.</summary>
    private readonly IRhiBindGroup?[] _groups;

    /// <summary>Per set, whether a binding was rebound since that set's group was built.</summary>
    private readonly bool[] _stale;

    private readonly Dictionary<string, ShaderBinding> _byName = [];
    /// <summary>
    /// Keyed by set, then by slot: the entries last bound, which GroupFor copies in slot order.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, RhiBindGroupEntry>> _bound = [];
    /// <summary>
    /// Scratch list reused by every GroupFor call so building the entry list allocates nothing; it
    /// is copied before it is kept.
    /// </summary>
    private readonly List<RhiBindGroupEntry> _filled = [];

    /// <summary>
    /// Per set, up to RecentCapacity recently built groups with the entries each was built from,
    /// oldest first.
    /// </summary>
    private readonly List<(RhiBindGroupEntry[] Entries, IRhiBindGroup Group)>[] _recent;
    /// <summary>
    /// Per set, the declared layout entries, computed on the first GroupFor for that set and then
    /// kept.
    /// </summary>
    private readonly List<RhiBindGroupLayoutEntry>?[] _slots;
    private const int RecentCapacity = 8;

    private bool _disposed;

    public ShaderBindings(IRhiDevice device,
        ShaderReflection reflection,
        IReadOnlyList<IRhiBindGroupLayout> layouts,
        RhiShaderStages stages,
        string label)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(reflection);
        ArgumentNullException.ThrowIfNull(layouts);
        _device = device;
        _reflection = reflection;
        _layouts = layouts;
        _stages = stages;
        Label = label;

        // Push-block bindings are left out, so they can be neither looked up nor bound by name.
        foreach (var binding in reflection.Bindings)
            if (!ShaderBindingLayout.IsPushBlock(reflection, binding))
                _byName[binding.Name] = binding;

        _groups = new IRhiBindGroup?[layouts.Count];
        _stale = new bool[layouts.Count];
        _recent = new List<(RhiBindGroupEntry[], IRhiBindGroup)>[layouts.Count];
        _slots = new List<RhiBindGroupLayoutEntry>[layouts.Count];
        for (var g = 0; g < _recent.Length; g++)
            _recent[g] = [];
    }

    public string Label { get; }

    /// <summary>Groups this pass's modules touch; the count of bind groups the pass binds.</summary>
    public int GroupCount => _groups.Length;

    /// <summary>
    /// Bind groups actually built. Rebinding a set back to resources one of its recent groups was built
    /// from reuses that group instead of building another.
    /// </summary>
    public int GroupsBuilt { get; private set; }

    /// <summary>True when the module declares a binding called <paramref name="name"/>.</summary>
    public bool Declares(string name) => _byName.ContainsKey(name);

    /// <summary>
    /// The set and slot a binding lives in. Exposed for passes and tests that need to know where a name
    /// landed without binding anything.
    /// </summary>
    public (int Group, int Binding) Slot(string name)
    {
        if (_byName.TryGetValue(name, out var binding)) return (binding.Group, binding.Binding);
        throw new ArgumentException($"The module {_reflection.Module} binds nothing called '{name}'. It binds: {string.Join(", ", _byName.Keys.Order())}.", nameof(name));
    }

    public void Bind(string name, IRhiTextureView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        Set(name, binding => RhiBindGroupEntry.Of(binding, view));
    }

    public void Bind(string name, IRhiTextureView view, IRhiSampler sampler)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(sampler);
        Bind(name, view);
        // The matching sampler is bound only if the module declares it, so a texture without a
        // companion sampler needs no special case.
        if (Declares(name + SamplerSuffix)) Bind(name + SamplerSuffix, sampler);
    }

    public void Bind(string name, IRhiSampler sampler)
    {
        ArgumentNullException.ThrowIfNull(sampler);
        Set(name, binding => RhiBindGroupEntry.Of(binding, sampler));
    }

    public void Bind(string name, IRhiBuffer buffer, ulong offset = 0, ulong size = 0)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        Set(name, binding => RhiBindGroupEntry.Of(binding, buffer, offset, size));
    }

    public void Bind(string name, IRhiAccelerationStructure structure)
    {
        ArgumentNullException.ThrowIfNull(structure);
        Set(name, binding => RhiBindGroupEntry.Of(binding, structure));
    }

    /// <summary>
    /// Bind the declared sampler slots this pass has nothing in.
    /// </summary>
    /// <remarks>
    /// A bind group needs a resource in every slot its module declares, which is what this supplies.
    /// </remarks>
    public int BindRemainingSamplers(IRhiSampler sampler)
    {
        ArgumentNullException.ThrowIfNull(sampler);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var bound = 0;
        foreach (var binding in _reflection.Bindings)
        {
            // Samplers already set are left alone, so this only fills gaps and returns how many it
            // filled.
            if (binding.Kind != ShaderBindingKind.Sampler || IsBound(binding)) continue;
            Bind(binding.Name, sampler);
            bound++;
        }
        return bound;
    }

    /// <summary>
    /// Bind the declared texture slots this pass has nothing in, each to the view
    /// <paramref name="choose"/> names.
    /// </summary>
    public int BindRemainingTextures(Func<ShaderBinding, IRhiTextureView> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var bound = 0;
        foreach (var binding in _reflection.Bindings)
        {
            if (binding.Kind != ShaderBindingKind.Texture) continue;
            // Push blocks are skipped here as well, since Bind would reject them as unknown names.
            if (ShaderBindingLayout.IsPushBlock(_reflection, binding) || IsBound(binding)) continue;
            Bind(binding.Name, choose(binding));
            bound++;
        }
        return bound;
    }

    /// <summary>True when a binding by that name has been set at least once.</summary>
    public bool IsBound(string name) => _byName.TryGetValue(name, out var binding) && IsBound(binding);

    /// <summary>
    /// The bind group for one of this pass's sets, built from the current resources. Reuse the result;
    /// it is rebuilt only after a rebinding of that set.
    /// </summary>
    public IRhiBindGroup GroupFor(int group)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A set that was never built has a null group, so it is built even when not marked stale.
        if (!_stale[group])
        {
            var group0 = _groups[group];
            if (group0 is not null) return group0;
        }

        // A set with nothing bound falls through to an empty map; GroupFor then throws on its
        // first declared slot, or builds an empty group if none are declared.
        var bound = _bound.TryGetValue(group, out var perSlot) ? perSlot : [];

        var entries = _filled;
        entries.Clear();
        // Entries follow the declared slot order, so equal bindings always produce equal sequences
        // for the comparison below.
        foreach (var slot in _slots[group] ??= ShaderBindingLayout.EntriesFor(_reflection, _stages, group))
        {
            if (!bound.TryGetValue(slot.Binding, out var entry))
                throw new InvalidOperationException(
                    $"The pass '{Label}' runs with nothing bound to slot {slot.Binding} of group {group}, which its module declares as a {slot.Type}.");
            entries.Add(entry);
        }

        var recent = _recent[group];
        for (var i = 0; i < recent.Count; i++)
        {
            // Value comparison of the whole entry list; a match means a group already exists for
            // exactly these resources.
            if (!recent[i].Entries.AsSpan().SequenceEqual(CollectionsMarshal.AsSpan(entries))) continue;
            var hit = recent[i];
            // Moving the hit to the end keeps the list ordered by last use, so the eviction below
            // drops the least recently used group.
            recent.RemoveAt(i);
            recent.Add(hit);
            _groups[group] = hit.Group;
            _stale[group] = false;
            return hit.Group;
        }

        var array = entries.ToArray();
        var built = _device.CreateBindGroup(new RhiBindGroupDescriptor(_layouts[group], array, $"{Label}-{group}"));
        recent.Add((array, built));
        // With capacity 8, the ninth distinct group for a set disposes the oldest one.
        if (recent.Count > RecentCapacity)
        {
            // Evicted groups are disposed here, so a group returned earlier must not be used after
            // eight newer builds for its set.
            recent[0].Group.Dispose();
            recent.RemoveAt(0);
        }
        _groups[group] = built;
        _stale[group] = false;
        // Counts only new builds; reuse of a recent group is not counted.
        GroupsBuilt++;
        return built;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only groups in the recent lists are disposed; _groups always points into them, so
        // nothing is left.
        foreach (var recent in _recent)
        {
            foreach (var (_, group) in recent) group.Dispose();
            recent.Clear();
        }
    }

    private bool IsBound(ShaderBinding binding) =>
        _bound.TryGetValue(binding.Group, out var perSlot) && perSlot.ContainsKey(binding.Binding);

    private void Set(string name, Func<int, RhiBindGroupEntry> entry)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var (group, slot) = Slot(name);

        if (!_bound.TryGetValue(group, out var perSlot))
        {
            perSlot = [];
            _bound[group] = perSlot;
        }

        var next = entry(slot);
        // Binding the same resource again leaves the set fresh, so its current group is kept.
        if (perSlot.TryGetValue(slot, out var previous) && previous == next) return;

        perSlot[slot] = next;
        // Marks only this set stale; other sets keep their groups.
        _stale[group] = true;
    }
}
