namespace FentaTec.Game.Igi2.Player;

/// <summary>One active-item precision block.</summary>
public readonly record struct Igi2WeaponPrecision(
    float Standing,
    float Running,
    float Walking,
    float Crouching,
    float CrouchWalking,
    float LyingFlat,
    float Crawling,
    float JumpingModifier,
    float TurningModifier);
