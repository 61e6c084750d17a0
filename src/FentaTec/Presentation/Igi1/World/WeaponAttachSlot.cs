/*
 * Lists three places a weapon model attaches: primary, magazine and moving part.
 */
namespace FentaTec.Presentation.Igi1.World;

public enum WeaponAttachSlot
{
    Primary,
    Magazine,
    MovingPart
}
