
namespace FentaTec.Game.Weapons;

/// <summary>
/// One typed round: what it does, how it flies, what it looks like, and what it sounds like.
/// </summary>
public sealed class AmmoType
{
    /// <summary>The script identifier — the handler's second argument.</summary>
    public string ScriptId { get; init; } = string.Empty;

    /// <summary>The integer id the controllable API's ammo selector and pickups exchange.</summary>
    public int AmmoId { get; init; }

    /// <summary>The calibre id.</summary>
    public int CalibreId { get; init; }

    /// <summary>The mass in grams.</summary>
    public float MassInGrams { get; init; }

    /// <summary>The near or start colour.</summary>
    public TracerColour NearColour { get; init; }

    /// <summary>The far or end colour.</summary>
    public TracerColour FarColour { get; init; }

    /// <summary>Whether the round draws a visible tracer.</summary>
    public bool DrawsTracer { get; init; }

    /// <summary>The round's display name.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>The round's description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>The round's own model.</summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>The effect sound the round serves.</summary>
    public string Sound { get; init; } = string.Empty;

    /// <summary>The position in the file.</summary>
    public int Index { get; init; }

    /// <inheritdoc/>
    public override string ToString() => $"{ScriptId} (#{AmmoId}, calibre {CalibreId})";
}
