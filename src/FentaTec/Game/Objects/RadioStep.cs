namespace FentaTec.Game.Objects;

/// <summary>
/// What one tick of the <see cref="RadioChatter"/> asks its owner to sound.
/// </summary>
/// <param name="Play">The radio sound slot to play, <c>null</c> for none.</param>
/// <param name="Drop">Whether a voice message is waiting this tick.</param>
/// <param name="Silence">Whether the playing voice is to be stopped.</param>
/// <param name="Shutdown">Whether this tick switches the chatter from on to off.</param>
public readonly record struct RadioStep(int? Play, bool Drop, bool Silence, bool Shutdown);
