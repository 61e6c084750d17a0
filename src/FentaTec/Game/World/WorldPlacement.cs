using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// One renderable placement: the world location/rotation pair, the parsed MTP instance, its
/// MEF model, and the source pack entry (so the backend can decode the same key the
/// world-model store uploaded under).
/// </summary>
/// <param name="Position">the task's world position.</param>
/// <param name="Orientation">the placement's rotation.</param>
/// <param name="Instance">the parsed MTP instance (name → graphics-store key).</param>
/// <param name="Pack">the pack entry holding the model bytes.</param>
/// <param name="Model">the resolved MEF model.</param>
/// <param name="TaskName">the owning world task's name (e.g. <c>S0_Thing</c>).</param>
/// <param name="Owner">the owning world task.</param>
/// <param name="LightmapSet">the lightmap container stem; empty when the task has none.</param>
/// <param name="LightmapIndex">the per-mesh lightmap image index; -1 when none.</param>
public sealed record WorldPlacement(
    Vector3d Position,
    Matrix3f Orientation,
    MtpInstance Instance,
    LoadedPack Pack,
    MefModel Model,
    string TaskName,
    GameTask Owner,
    string LightmapSet = "",
    int LightmapIndex = -1)
{
    /// <summary>The render group a placement gets unless another one is assigned.</summary>
    public const int DefaultRenderGroup = 5;

    /// <summary>The render group this placement belongs to; defaults to
    /// <see cref="DefaultRenderGroup"/>.</summary>
    public int RenderGroup { get; init; } = DefaultRenderGroup;

    /// <summary>An in-place destroyed-model swap, if any.</summary>
    public WorldModelBinding? DestroyedReplacement { get; init; }

    /// <summary>Model variants attached to this placement, if any.</summary>
    public IReadOnlyList<WorldModelBinding>? Variants { get; init; }

    /// <summary>Whether <see cref="Model"/> is hidden.</summary>
    public bool IsSuppressed { get; init; }

    /// <summary>Replacement geometry for this placement, if any.</summary>
    public MeshGeometry? BentGeometry { get; init; }

    /// <summary>Rotor marker.</summary>
    public bool IsRotor { get; init; }

    /// <summary>Hierarchy marker.</summary>
    public bool IsAttached { get; init; }

    /// <summary>The task type name; empty when none.</summary>
    public string MagicTaskTypeName { get; init; } = string.Empty;

    /// <summary>The key that decides this placement's visibility, if any.</summary>
    public object? VisibilityKey { get; init; }

    /// <summary>Explosion fireballs.</summary>
    public float MagicExplosionFireballs { get; init; }

    /// <summary>Explosion fragment count.</summary>
    public int MagicExplosionFragments { get; init; }

    /// <summary>Explosion sound; empty when none.</summary>
    public string MagicExplosionSound { get; init; } = string.Empty;

    /// <summary>Destroyed model name; empty when none.</summary>
    public string MagicDestroyedModel { get; init; } = string.Empty;

    /// <summary>Explosion delay in ticks.</summary>
    public int MagicExplosionDelayTicks { get; init; }

    /// <summary>Explosion damage factor.</summary>
    public float MagicExplosionDamageFactor { get; init; }

    /// <summary>Explosion damage falloff in metres.</summary>
    public float MagicExplosionFalloffMetres { get; init; }

    /// <summary>Explosion damage radius in metres.</summary>
    public float MagicExplosionRadiusMetres { get; init; }

    /// <summary>Explosion damage threshold.</summary>
    public float MagicExplosionDamageThreshold { get; init; }

    /// <summary>An explicit lightmap entry, or the empty string for the index form.</summary>
    public string LightmapEntry { get; init; } = string.Empty;

    /// <summary>Lightmap entries of the level, if any.</summary>
    public IReadOnlyList<string>? LevelLightmapEntries { get; init; }

    /// <summary>The level this placement was instantiated under; -1 when unknown.</summary>
    public int LevelId { get; init; } = -1;

    /// <summary>
    /// True when this placement carries a lightmap request.
    /// </summary>
    public bool HasLightmap => LightmapEntry.Length > 0 ||
        (LightmapIndex >= 0 && LightmapSet.Length > 0);

    /// <summary>
    /// The pack-entry key for the lightmap request, or the empty string when none is declared.
    /// The explicit entry is used when present; otherwise the key is built from the set and
    /// index.
    /// </summary>
    public string LightmapEntryName() => LightmapEntry.Length > 0
        ? LightmapEntry
        : HasLightmap
            ? $"{LightmapSet}_{LightmapIndex:D5}.olm"
            : string.Empty;

    /// <summary>
    /// Prints only the instance name and position, so two placements that differ in model, pack,
    /// level or any init property look the same here. Log or compare the fields themselves when
    /// telling placements apart, since the record's generated equality does compare all of them.
    /// </summary>
    public override string ToString() => $"{Instance.Name} at {Position}";
}
