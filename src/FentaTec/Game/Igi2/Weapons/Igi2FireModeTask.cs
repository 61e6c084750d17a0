/*
 * Carries only the script type name "FireMode" on top of the base Igi2Task.
 */
namespace FentaTec.Game.Igi2.Weapons;

public sealed class Igi2FireModeTask : Igi2Task
{
    public const string TypeName = "FireMode";
}
