namespace FentaTec.Game.Igi2.Player;

/// <summary>The player action state numbers, in the state machine's state array order.</summary>
public static class Igi2PlayerActionState
{
    /// <summary>
    /// Count (11) is one past the last state and sizes the state array. New states go before it and
    /// raise it.
    /// </summary>
    public const int Lock = 0;
    public const int Idle = 1;
    public const int InitFire = 2;
    public const int Fire = 3;
    public const int FireRelease = 4;
    public const int Reload = 5;
    public const int ChangeWeapon = 6;
    public const int Peek = 7;
    public const int Computer = 8;
    public const int FireEmpty = 9;
    public const int ThrowGrenade = 10;
    public const int Count = 11;
}
