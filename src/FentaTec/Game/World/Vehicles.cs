/*
 * Declares the level tasks for vehicles. Each run hands the task to a shared LevelVehicles through
 * a per-type hook, and runs the task's children instead when no LevelVehicles is set, it does not
 * run in this level, or the hook declines. Cars, helicopters and stationary gun holders always
 * accept. A car AI accepts only once it has a driver, and a plane always declines.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Level;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

public abstract class VehicleTask : DeclaredLevelTask
{
	internal LevelVehicles? Vehicles { get; set; }

	public sealed override void Run(LevelRun level)
	{
		System.ArgumentNullException.ThrowIfNull(level);

		LevelVehicles? vehicles = this.Vehicles;
		// The hook is called only when a LevelVehicles is attached and runs in this level; a false
		// from any of the three checks runs the children instead.
		if (vehicles is null || !vehicles.RunsIn(level) || !this.Run(vehicles))
		{
			level.RunChildren(this);
		}

		// Invoked on every run, after either path.
		this.Dying?.Invoke();
	}

	internal System.Action? Dying { get; set; }

	/// <summary>
	/// True means the vehicles handled the task; false makes the base run the task's children.
	/// </summary>
	private protected abstract bool Run(LevelVehicles vehicles);
}

public abstract class MotorVehicleTask : VehicleTask
{
	/// <summary>
	/// Null when the key is missing or its value is not a string.
	/// </summary>
	public string? Model => this.TryGetValue("Model", out object? value) ? value as string : null;

	public string OpenDoor => DeclaredTaskValues.TextOrEmpty(this, "Open door");

	public string CanFire => DeclaredTaskValues.TextOrEmpty(this, "Can fire");

	/// <summary>
	/// The fallbacks passed for these three are 180 and 360 degrees and a length of zero.
	/// </summary>
	public float ViewConeAlpha => DeclaredTaskValues.RealConverted(this, "ViewCone Alpha (degrees)", 180f);

	public float ViewConeGamma => DeclaredTaskValues.RealConverted(this, "ViewCone Gamma (degrees)", 360f);

	public float ViewConeLength => DeclaredTaskValues.RealConverted(this, "ViewCone Length (meter)", 0f);

	/// <summary>
	/// Whether this vehicle is a helicopter rather than a ground car.
	/// </summary>
	public abstract bool IsHelicopter { get; }
}

public sealed class CarTask : MotorVehicleTask
{
	public const string TypeName = "Car";

	public override bool IsHelicopter => false;

	private protected override bool Run(LevelVehicles vehicles)
	{
		vehicles.RunCar(this);
		return true;
	}
}

public sealed class HeliTask : MotorVehicleTask
{
	public const string TypeName = "Heli";

	public override bool IsHelicopter => true;

	private protected override bool Run(LevelVehicles vehicles)
	{
		vehicles.RunHeli(this);
		return true;
	}
}

public sealed class CarAiTask : VehicleTask
{
	public const string TypeName = "CarAI";

	/// <summary>
	/// Each ID is null unless the stored value is an int.
	/// </summary>
	public int? CarId => this.TryGetValue("Car ID", out object? value) && value is int id ? id : null;

	public int? GraphId => this.TryGetValue("Graph ID", out object? value) && value is int id ? id : null;

	public int? RouteId => this.TryGetValue("Route ID", out object? value) && value is int id ? id : null;

	internal CarAiState? Driver { get; set; }

	private protected override bool Run(LevelVehicles vehicles)
	{
		// Without a driver the task declines, so its children run instead.
		if (this.Driver is not { } driver)
		{
			return false;
		}

		vehicles.RunCarAi(driver);
		return true;
	}
}

public sealed class StationaryGunHolderTask : VehicleTask
{
	public const string TypeName = "AIStationaryGunHolder";

	public string? HolderModel => this.TryGetValue("Holder model", out object? value) ? value as string : null;

	public string TeamExpression => DeclaredTaskValues.TextOrEmpty(this, "Team expression");

	public string OnExpression => DeclaredTaskValues.TextOrEmpty(this, "On expression");

	public float ViewconeAlpha => DeclaredTaskValues.RealConverted(this, "Viewcone Alpha", 360f);

	public float ViewconeGamma => DeclaredTaskValues.RealConverted(this, "Viewcone Gamma", 360f);

	/// <summary>
	/// The gun holder's fallbacks differ from a motor vehicle's: 360, 360 and a length of 10.
	/// </summary>
	public float ViewconeLength => DeclaredTaskValues.RealConverted(this, "Viewcone Length", 10f);

	private protected override bool Run(LevelVehicles vehicles)
	{
		vehicles.RunGunHolder(this);
		return true;
	}
}

public sealed class PlaneTask : VehicleTask
{
	public const string TypeName = "Plane";

	public string PlaySound => DeclaredTaskValues.TextOrEmpty(this, "Play sound");

	/// <summary>
	/// Always declines, so a plane's run is its children's run followed by Dying.
	/// </summary>
	private protected override bool Run(LevelVehicles vehicles) => false;
}
