namespace FentaTec.Game.Weapons;

/// <summary>
/// What the runtime host supplies about an aim-line test.
/// </summary>
/// <param name="Shooter">The firing object, or null when there is none.</param>
/// <param name="Ignore">An optional object the test ignores.</param>
/// <param name="HitProbability">The probability that the shot hits.</param>
public readonly record struct WeaponCollisionQuery(object? Shooter, object? Ignore, float HitProbability);
