namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// One choice on the next-map screen: play a map in a mode, or play the map
/// already playing one more time.
/// <para>
/// <see cref="Again"/> marks the option that plays the current map again.
/// </para>
/// </summary>
/// <param name="Mission">
/// <para>
/// Position in the rotation.
/// </para>
/// </param>
/// <param name="Mode">
/// <para>
/// Game mode, as <see cref="IGameMode.Id"/>.
/// </para>
/// </param>
/// <param name="Name">
/// <para>
/// Display name, for the screen.
/// </para>
/// </param>
/// <param name="Again">
/// <para>
/// The option that plays the current map one more time.
/// </para>
/// </param>
public sealed record MapChoice(int Mission, string Mode, string Name = "", bool Again = false);
