/*
 * Integer codes for weapon categories. The numbering has gaps: 5, 6 and 8 have no names here.
 */
namespace FentaTec.Game.Igi2.Weapons;

internal static class Igi2WeaponTypeKind
{
	public const int Gun = 0;

	public const int Pistol = 1;

	public const int Shotgun = 2;

	public const int Knife = 3;

	public const int Grenade = 4;

	public const int ProximityMine = 7;

	public const int Special = 9;
}
