namespace FentaTec.Game.Igi2.Animation;

/// <summary><c>HUMANANIM_TRIGGER_*</c>, the animation-controlled behaviours <c>HumanSoldierState</c> acts on.</summary>
/// <remarks>
/// Carried in an <see cref="Igi2AnimationTrigger"/>, fired by
/// <see cref="Igi2AnimController"/>.
/// </remarks>
public static class Igi2HumanAnimTrigger
{
	/// <summary><c>TRIGGER_OPENDRAWER</c>.</summary>
	public const int OpenDrawer = 0;

	/// <summary><c>TRIGGER_CLOSEDRAWER</c>.</summary>
	public const int CloseDrawer = 1;

	/// <summary><c>TRIGGER_DROPWEAPON</c>.</summary>
	public const int DropWeapon = 2;

	/// <summary><c>TRIGGER_THROWGRENADE</c>.</summary>
	public const int ThrowGrenade = 3;

	/// <summary><c>TRIGGER_TIMEGRENADE</c>.</summary>
	public const int TimeGrenade = 4;

	/// <summary><c>TRIGGER_EMPTYBARREL</c>.</summary>
	public const int EmptyBarrel = 5;

	/// <summary><c>TRIGGER_LOADBARREL</c>.</summary>
	public const int LoadBarrel = 6;

	/// <summary><c>TRIGGER_STOPANIMATION</c>.</summary>
	public const int StopAnimation = 8;

	/// <summary><c>TRIGGER_THROWGRENADE_CREATE</c>.</summary>
	public const int ThrowGrenadeCreate = 9;

	/// <summary><c>TRIGGER_THROWGRENADE_ACTIVATE</c>.</summary>
	public const int ThrowGrenadeActivate = 10;

	/// <summary><c>TRIGGER_THROWGRENADE_RELEASE</c>.</summary>
	public const int ThrowGrenadeRelease = 11;

	/// <summary><c>TRIGGER_CLOSECOMBAT_DEALDAMAGE</c>.</summary>
	public const int CloseCombatDealDamage = 12;

	/// <summary><c>TRIGGER_DEADBODY_SOUND</c>.</summary>
	public const int DeadBodySound = 13;

	/// <summary><c>TRIGGER_FEETSOUND</c>.</summary>
	public const int FeetSound = 1010;

	/// <summary>Script constant name → id — the script's own names.</summary>
	internal static readonly (string Name, int Id)[] Constants =
	[
		("HUMANANIM_TRIGGER_OPENDRAWER", OpenDrawer),
		("HUMANANIM_TRIGGER_CLOSEDRAWER", CloseDrawer),
		("HUMANANIM_TRIGGER_DROPWEAPON", DropWeapon),
		("HUMANANIM_TRIGGER_THROWGRENADE", ThrowGrenade),
		("HUMANANIM_TRIGGER_TIMEGRENADE", TimeGrenade),
		("HUMANANIM_TRIGGER_EMPTYBARREL", EmptyBarrel),
		("HUMANANIM_TRIGGER_LOADBARREL", LoadBarrel),
		("HUMANANIM_TRIGGER_STOPANIMATION", StopAnimation),
		("HUMANANIM_TRIGGER_FEETSOUND", FeetSound),
		("HUMANANIM_TRIGGER_THROWGRENADE_CREATE", ThrowGrenadeCreate),
		("HUMANANIM_TRIGGER_THROWGRENADE_ACTIVATE", ThrowGrenadeActivate),
		("HUMANANIM_TRIGGER_THROWGRENADE_RELEASE", ThrowGrenadeRelease),
		("HUMANANIM_TRIGGER_CLOSECOMBAT_DEALDAMAGE", CloseCombatDealDamage),
		("HUMANANIM_TRIGGER_DEADBODY_SOUND", DeadBodySound),
	];
}
