namespace FentaTec.Game.Weapons;

/// <summary>
/// What the body does with the weapon in hand; <see cref="WeaponAnimationTable.Select"/> turns each
/// action into the clips it plays. <see cref="None"/> asks for nothing.
/// </summary>
public enum WeaponAction
{
    None,
    Stand,
    /// <summary>The stand clips again, requested afresh so they restart.</summary>
    StandAlternate,
    /// <summary>The stand clips without the cross-fade.</summary>
    StandImmediate,
    Walk,
    Run,
    Crouch,
    CrouchRun,
    Fire,
    /// <summary>A fire clip started at a random point of its timed range.</summary>
    FireTimed,
    Reload,
    ShellReloadOpen,
    ShellReloadInsert,
    ShellReloadClose,
    MedipackLoop,
}
