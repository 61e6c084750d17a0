namespace FentaTec.Game.World;

/// <summary>
/// A running mission's gameplay as the presentation is handed it; each title's presenters take it
/// as that title's own gameplay.
/// </summary>
public interface IMissionGameplay
{
}
