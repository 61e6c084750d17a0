/*
 * Lamp kinds: tube, filament or discharge.
 */
namespace FentaTec.Game.World;

public enum LampCharacter
{
    Tube,
    Filament,
    Discharge
}
