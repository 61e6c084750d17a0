/*
 * Registers weapon, pickup, explosive, tag-item and weapon-action task types under their script
 * names, then the weapon constants and the services that hold weapon tables and human weapon
 * behaviour. LoadTables later fills Igi2WeaponTables from resources, natives and the task list,
 * using the instance Register created. Igi2HumanWeapons is built from the natives, the script
 * functions and that same tables object, so both must exist before it is constructed. The returned
 * instance is left in the container rather than kept here.
 */
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2;

/// <summary>Registers igi2 weapon tasks, script constants/hooks, and PlayerWeaponList tables.</summary>
public sealed class Igi2WeaponContentModule : IContentModule {
	/// <inheritdoc />
	public string Name => "Weapons";

	/// <inheritdoc />
	public void Register(ContentRegistrationContext context) {
		ArgumentNullException.ThrowIfNull(context);
		context.Types.Register<Igi2AmmoTypeTask>("AmmoType");
		context.Types.Register<Igi2WeaponTypeTask>("WeaponType");
		context.Types.Register<Igi2WeaponTypeParameterContainerTask>("WeaponTypeParameterContainer");
		context.Types.Register<Igi2TagItemInt32Task>("TagItemInt32");
		context.Types.Register<Igi2TagItemReal32Task>("TagItemReal32");
		context.Types.Register<Igi2TagItemString16Task>("TagItemString16");
		context.Types.Register<Igi2TagItemBool8Task>("TagItemBool8");
		context.Types.Register<Igi2GunTask>("Gun");
		context.Types.Register<Igi2ZoomTask>("Zoom");
		context.Types.Register<Igi2GunPickupTask>("GunPickup");
		context.Types.Register<Igi2GenericPickupTask>("GenericPickup");
		context.Types.Register<Igi2ProjectileLauncherTask>("ProjectileLauncher");
		context.Types.Register<Igi2C4BombTask>("C4Bomb");
		context.Types.Register<Igi2ProximityMineTask>("ProximityMine");
		context.Types.Register<Igi2RemoteMineTask>("RemoteMine");
		context.Types.Register<Igi2MedipackTask>("Medipack");
		context.Types.Register<Igi2KnifeTask>("Knife");
		context.Types.Register<Igi2LaserDesignatorTask>("LaserDesignator");
		context.Types.Register<Igi2PullPinTask>("PullPin");
		context.Types.Register<Igi2FireModeTask>("FireMode");
		context.Types.Register<Igi2LaserDotSwitchTask>("LaserDotSwitch");

		// This runs after every task type above is registered and receives the type registry as
		// well as the natives.
		Igi2WeaponConstants.Register(context.Natives, context.Types);
		Igi2WeaponTables tables = context.Services.GetOrProvide(() => new Igi2WeaponTables(context.Logger));
		Igi2ScriptFunctions functions = context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
		// The constructor arguments come from the two lines above, so this line must stay after
		// them.
		context.Services.GetOrProvide(() => new Igi2HumanWeapons(context.Natives, functions, tables));
	}

	/// <inheritdoc />
	public void LoadTables(ContentLoadContext context) {
		ArgumentNullException.ThrowIfNull(context);
		context.Services.Require<Igi2WeaponTables>().Load(context.Resources, context.Natives, context.Tasks);
	}
}
