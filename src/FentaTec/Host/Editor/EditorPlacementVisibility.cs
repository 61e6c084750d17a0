using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Host.Editor;

/// <summary>The editing rules laid over whatever the world already filters with: hidden owners never draw, and
/// while something is isolated only it does — everything else yields to the wrapped filter.</summary>
internal sealed class EditorPlacementVisibility : IPlacementVisibility
{
    /// <summary>The world's own filter, which the editor's rules only ever take something away from.</summary>
    public IPlacementVisibility? Inner { get; set; }
    private readonly HashSet<PlacementKey> _hidden = [];
    /// <summary>
    /// Null means no isolation; an empty set is different and isolates nothing, so every placement
    /// is dropped.
    /// </summary>
    private HashSet<PlacementKey>? _isolated;

    /// <summary>Whether this asks for nothing over the world's own filtering, so a frame with it drops nothing that
    /// it would not drop without it.</summary>
    public bool IsEmpty => _hidden.Count == 0 && _isolated is null;

    /// <summary>
    /// The editor's rules never touch outside visibility or clipping; without an inner filter the
    /// outside shows and nothing is clipped.
    /// </summary>
    public bool IsOutsideVisible => Inner?.IsOutsideVisible ?? true;

    public ViewClip? OutsideClip => Inner?.OutsideClip;

    public void SetHidden(PlacementKey key, bool hidden)
    {
        if (hidden)
        {
            _hidden.Add(key);
        }
        else
        {
            _hidden.Remove(key);
        }
    }

    public void SetIsolated(IReadOnlyCollection<PlacementKey>? keys)
    {
        // Copied, so later changes to the caller's collection do not change what is isolated.
        _isolated = keys is null ? null : [.. keys];
    }

    public void Clear()
    {
        _hidden.Clear();
        // Leaves Inner in place; only the editor's own rules are dropped.
        _isolated = null;
    }

    public void BeginView(in Camera3D eye, float tangentHalfFovX, float tangentHalfFovY) => Inner?.BeginView(in eye, tangentHalfFovX, tangentHalfFovY);

    /// <summary>
    /// The editor's rules are checked first and can only take away, never bring back something the
    /// inner filter drops.
    /// </summary>
    public bool IsVisible(WorldPlacement placement) => Shown(placement) && (Inner?.IsVisible(placement) ?? true);

    public bool IsVisible(WorldPlacement placement, Vector3d drawnAt) => Shown(placement) && (Inner?.IsVisible(placement, drawnAt) ?? true);

    public ViewClip? ClipOf(WorldPlacement placement) => Inner?.ClipOf(placement);

    public ViewClip? ClipOf(WorldPlacement placement, Vector3d drawnAt) => Inner?.ClipOf(placement, drawnAt);

    /// <summary>
    /// Without an inner filter every placement is taken to enclose the eye.
    /// </summary>
    public bool EnclosesEye(WorldPlacement placement) => Inner?.EnclosesEye(placement) ?? true;

    public string DescribeView() => Inner?.DescribeView() ?? "everything";

    private bool Shown(WorldPlacement placement)
    {
        // Skips building a key for every placement when no rule is set.
        if (IsEmpty)
        {
            return true;
        }

        var key = PlacementKey.Of(placement);
        // Hiding wins over isolation: a hidden owner stays hidden even when it is in the isolated
        // set.
        return !_hidden.Contains(key) && (_isolated is null || _isolated.Contains(key));
    }
}
