/*
 * Numbers the weapon precision types, one for each stance and movement, from Standing at 0 to
 * CrouchJumping at 8.
 */
namespace FentaTec.Game.Igi2.Player;

/// <summary>The weapon precision types.</summary>
public enum Igi2PrecisionType
{
    Standing = 0,
    Running = 1,
    Walking = 2,
    Crouching = 3,
    CrouchWalking = 4,
    LyingFlat = 5,
    Crawling = 6,
    Jumping = 7,
    CrouchJumping = 8,
}
