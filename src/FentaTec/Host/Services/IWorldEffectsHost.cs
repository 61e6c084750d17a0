using FentaTec.Game.World;

namespace FentaTec.Host.Services;

/// <summary>
/// The host as the <see cref="WorldEffects"/> subsystem consumes it: the systems
/// it reads each frame, plus the one cross-subsystem action it triggers.
/// Extracted from <c>App</c> as the world-effects extraction.
/// </summary>
internal interface IWorldEffectsHost
{
    /// <summary>The scripting Gameplay module, or null before it is registered.</summary>
    IMissionGameplay? Gameplay { get; }

    /// <summary>Resets the title impacts.</summary>
    void ResetTitleImpacts(int mistFrames);
}
