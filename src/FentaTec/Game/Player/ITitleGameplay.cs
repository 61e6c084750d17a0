namespace FentaTec.Game.Player;

/// <summary>
/// The title screen's playable level: it creates the player and declares the
/// input bindings the shell routes to it.
/// </summary>
public interface ITitleGameplay
{
    /// <summary>
    /// Takes the request by readonly reference, so the implementation cannot change the caller's
    /// copy.
    /// </summary>
    ITitlePlayer CreatePlayer(in TitlePlayerRequest request);

    /// <summary>Device bindings the shell routes into the player slots; the
    /// default is no input at all.</summary>
    IReadOnlyList<TitleInputBinding> InputBindings => [];
}
