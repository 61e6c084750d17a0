namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// What the combat feedback paints this frame (<see cref="CombatFeedback.Shown"/>): the hit marker
/// while one shows, the marks of damage taken by bearing, and the round's tally once a round is over.
/// </summary>
public sealed record CombatHud(HitMarker? Marker, IReadOnlyList<DamageMark> Marks, RoundReport? Report);

/// <summary>The cross shown after a hit lands, fading from a <see cref="Strength"/> of 1 to 0.</summary>
public readonly record struct HitMarker(float Strength, bool Killed, bool Head);

/// <summary>An arc of damage taken, at a bearing in radians from straight ahead, fading from a <see cref="Strength"/> of 1.</summary>
public readonly record struct DamageMark(float Angle, float Strength);

/// <summary>A round's tally: the damage dealt and taken as shares of a life, and the hits landed.</summary>
public readonly record struct RoundReport(float Dealt, float Taken, int Hits);
