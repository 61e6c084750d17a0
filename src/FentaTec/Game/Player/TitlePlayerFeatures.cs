using System;

namespace FentaTec.Game.Player;

/// <summary>
/// The optional <see cref="ITitlePlayer"/> capabilities, gathered once. The
/// seams are organised by capability, so a caller tests the member rather than
/// the concrete adapter.
/// </summary>
public sealed class TitlePlayerFeatures
{
    /// <summary>
    /// Every capability is optional: a caller against a bare
    /// <see cref="ITitlePlayer"/> sees them absent.
    /// </summary>
    public TitlePlayerFeatures(ITitlePlayer player)
    {
        // Only the player is required. Each cast yields null where the player lacks that
        // interface, so callers must null-check every capability.
        Player = player ?? throw new ArgumentNullException(nameof(player));
        Look = player as ITitlePlayerLook;
        FirstPerson = player as ITitleFirstPerson;
        WorldModels = player as ITitleWorldModels;
        Placement = player as ITitlePlayerPlacement;
        Diagnostics = player as ITitlePlayerDiagnostics;
    }

    /// <summary>The player itself.</summary>
    public ITitlePlayer Player { get; }

    /// <summary>The mouse-look seam.</summary>
    public ITitlePlayerLook? Look { get; }

    /// <summary>The first-person camera's control.</summary>
    public ITitleFirstPerson? FirstPerson { get; }

    /// <summary>The scene's models.</summary>
    public ITitleWorldModels? WorldModels { get; }

    /// <summary>The player's placement.</summary>
    public ITitlePlayerPlacement? Placement { get; }

    /// <summary>The shell's diagnostics, for the input and inventory captures.</summary>
    public ITitlePlayerDiagnostics? Diagnostics { get; }
}
