using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>
/// Level-scoped construction inputs for the guest handoff. This separates what
/// the mission orchestrator provides from the transferred human's owned state,
/// which remains on <see cref="Igi2GuestPlayerStart"/>.
/// </summary>
/// <param name="World">Level collision runtime.</param>
/// <param name="Random">Seeded guest random stream.</param>
/// <param name="Difficulty">Authored difficulty (may be None on stripped levels).</param>
/// <param name="Player">Promoted human player control.</param>
public sealed record Igi2GuestLevelStart(
    Igi2CollisionWorld? World,
    IgiRandom Random,
    AiDifficulty Difficulty,
    HumanPlayerTask Player)
{
    /// <summary>
    /// Audio composed from sound-only files (Amb/Jon/Night/Sel). Null preserves
    /// silent-bootstrap behavior for callers without ISound banks.
    /// </summary>
    public ITitleAudio? Audio { get; init; }

    /// <summary>Initial detectables beyond the guest player, such as AI subjects.</summary>
    public IReadOnlyList<IAiDetectable> Others { get; init; } = Array.Empty<IAiDetectable>();

    /// <summary>Initial map interactions, such as switches, hacks, and bombs.</summary>
    public IReadOnlyList<WorldInteraction> Interactions { get; init; } = Array.Empty<WorldInteraction>();

    /// <summary>Initial climbable ladder markers.</summary>
    public IReadOnlyList<LadderPlacement> Ladders { get; init; } = Array.Empty<LadderPlacement>();

    /// <summary>Activation callback for the bound Ai controller.</summary>
    public Action<int>? Activated { get; init; }

    /// <summary>Initial sliding/gated doors that can participate in player probes.</summary>
    public IReadOnlyList<IAiDoor> Doors { get; init; } = Array.Empty<IAiDoor>();

    /// <summary>Additional level-owned projectile colliders.</summary>
    public IReadOnlyList<IWorldLineCollider> Colliders { get; init; } = Array.Empty<IWorldLineCollider>();

    /// <summary>Level Ai graph map by Tg number.</summary>
    public IReadOnlyDictionary<int, GraphFile> Graphs { get; init; } = new Dictionary<int, GraphFile>();

    /// <summary>Resolver returning a script Attach parent for authored Kids links.</summary>
    public Func<int, IAttachParent?>? CarrierOf { get; init; }

    /// <summary>Engine tuning for the bound Ai visibility evaluator.</summary>
    public Igi2VisibilityTuning Visibility { get; init; } = new(0.8f, 0.2f, 0.95f, 1f);

    /// <summary>Level-scoped baked-light sources for the Ai visible-light limb.</summary>
    public IReadOnlyList<IBakedLight> Light { get; init; } = Array.Empty<IBakedLight>();

    /// <summary>Connection-failure logging for the bound collision event sink.</summary>
    public IFentaTecLogger Logger { get; init; } = NullLogger.Instance;
}
