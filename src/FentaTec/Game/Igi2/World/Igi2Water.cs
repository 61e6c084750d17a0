using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>Live water bodies, ripples and splash drops for one loaded level.</summary>
public sealed partial class Igi2Water
{
	/// <summary>Collision group of water volumes.</summary>
	public const uint Group = 0x40000000;

	/// <summary>
	/// Water volumes reach this far above their centre; a point higher than Z plus 40960 is never
	/// counted as under water.
	/// </summary>
	private const double DepthCeiling = 0xa000; // 4096 * 10

	// `GAMEINT.DLL` @ +0x10095F70 [retail]
	private const double MovementRippleSpacing = 150994944;

	// `GAMEINT.DLL` @ +0x10095F78 [retail]
	private const double BulletRippleSpacing = 37748736;

	private readonly List<Igi2WaterBody> _bodies = [];
	private Vector3d _lastMovement;
	private int _lastMovementTick;
	private int _lastMovementHalf;
	private Vector3d _lastBullet;
	private int _lastBulletTick;
	private int _lastBulletHalf;

	/// <summary>Gets the game's pseudo random generator, shared so runs match.</summary>
	public IgiRandom Random { get; } = new IgiRandom(1u);

	/// <summary>Water clock in seconds, driving the ripples and the wave patterns.</summary>
	// `GAMEINT.DLL` @ +0x10061F30 / +0x10061FB0 [retail]
	public float Time => ((X87Single)(double)FlowTicks() * (X87Single)(1d / 60)).F;

	/// <summary>Gets the loaded water volumes, in level order.</summary>
	public IReadOnlyList<Igi2WaterBody> Bodies => _bodies;

	/// <summary>Gets or sets the source of the water clock, in 60 Hz ticks.</summary>
	public Func<int> FlowTicks { get; set; } = static () => 0;

	/// <summary>Removes every water body, as before loading a level.</summary>
	public void Clear() => _bodies.Clear();

	/// <summary>Adds one water body to the list.</summary>
	public Igi2WaterBody Add(WaterTask water)
	{
		ArgumentNullException.ThrowIfNull(water);
		var body = new Igi2WaterBody(this, water);
		_bodies.Add(body);
		return body;
	}

	/// <summary>Tells whether a point is under any water body, reporting how deep.</summary>
	// `GAMEINT.DLL` @ +0x10061FA0 [retail]
	public bool IsUnderWater(Vector3d position, out float depth, out int index)
	{
		for (int i = 0; i < _bodies.Count; i++)
		{
			var body = _bodies[i];
			var c = body.Position;
			// Size is in sixteenths of 0x10000 units across, so half the side is Size times 4096;
			// a size of 10 gives 40960.
			var half = (float)body.Size * 0x1000; // * 0x10000 / 16

			// The box test uses strict bounds, so a point exactly on an edge or at the ceiling is
			// outside.
			if (c.Z + DepthCeiling <= position.Z
				|| c.X - half >= position.X
				|| half + c.X <= position.X
				|| c.Y - half >= position.Y
				|| half + c.Y <= position.Y)
			{
				continue;
			}

			// Offsets go to the body in float, in Z, Y, X order, to keep the float rounding of the
			// reference.
			float z = (float)(position.Z - c.Z), y = (float)(position.Y - c.Y), x = (float)(position.X - c.X);
			float w = body.Height(x, y, z, 0, out _);
			// The first body with a positive height wins, so overlapping bodies resolve in level
			// order.
			if (w > 0)
			{
				depth = w;
				index = i;
				return true;
			}
		}

		// On a miss the index is -1, which the effect methods reject by their unsigned range
		// check.
		depth = 0;
		index = -1;
		return false;
	}

	/// <summary>Adds the ripple made by a man moving inside a water body.</summary>
	// `GAMEINT.DLL` @ +0x10133930 / +0x10062010 [retail]
	public void PlayerMovementEffect(Vector3d position, int index, bool isRunning)
	{
		// The unsigned cast turns a negative index into a huge one, so one test rejects both ends.
		if ((uint)index >= (uint)_bodies.Count)
		{
			return;
		}

		var body = _bodies[index];
		float dz = (float)(position.Z - _lastMovement.Z);
		float dy = (float)(position.Y - _lastMovement.Y);
		float dx = (float)(position.X - _lastMovement.X);
		// A new ripple is made only after moving past the spacing or after half the last ripple's
		// ticks have gone by.
		if (dz * dz + dy * dy + dx * dx <= MovementRippleSpacing && body.Tick <= _lastMovementTick + _lastMovementHalf)
		{
			return;
		}

		// Running doubles the ripple: scale 2 gives amount 0x8000 and radius 409.6.
		float scale = (isRunning ? 1f : 0f) + 1;
		float amount = scale * 0x4000;
		float radius = scale * 204.8f; // 0x1000 / 20
		int ticks = body.AddWave(position, radius, amount, 6144);

		_lastMovementTick = body.Tick;
		// Half the ripple's life is kept, so the next ripple may start while this one is still
		// spreading.
		_lastMovementHalf = ticks >> 1;
		_lastMovement = position;
	}

	/// <summary>Splashes and ripples a water body where a bullet hit it.</summary>
	// `IGI2` @ +0x1004E8EC [retail]
	// `GAMEINT.DLL` @ +0x10062120 [retail]
	// `GAMEINT.DLL` @ +0x10099AF0 / +0x10099AF4 / +0x10099AF8 [retail]
	public void BulletEffect(Igi2WaterBody body, Vector3d position, float penetration, string splashTexture)
	{
		ArgumentNullException.ThrowIfNull(body);

		var splash = body.AddSplash();
		splash.Position = new Vector3f((float)position.X, (float)position.Y, (float)position.Z);
		splash.StartTick = body.Tick;

		float dz = (float)(position.Z - _lastBullet.Z);
		float dy = (float)(position.Y - _lastBullet.Y);
		float dx = (float)(position.X - _lastBullet.X);
		// Weak hits, with penetration of 2 or less, splash without rippling.
		if (penetration > 2
			&& (dz * dz + dy * dy + dx * dx > BulletRippleSpacing || body.Tick > _lastBulletTick + _lastBulletHalf))
		{
			int ticks = body.AddWave(position, 409.6f, 20480, 0); // 0x1000 / 10 and 0x5000
			_lastBulletTick = body.Tick;
			_lastBulletHalf = ticks >> 1;
			_lastBullet = position;
		}

		splash.IsSpray = false;
		splash.StartAcross = 0.005f;
		splash.StartUp = 0.05f;
		splash.Scale = 1;
		splash.Alpha = 1;
		splash.Across = 0;
		splash.Brightness = 1;
		splash.Texture = splashTexture;

		// The square root is taken in double on a float product, as the reference did; penetration
		// 4 gives 2.4 up and 0.048 across.
		float up = (float)(System.Math.Sqrt(penetration) * 1.2f);
		splash.SpeedUp = up;
		splash.SpeedAcross = up * 0.02f;
	}

	/// <summary>Splashes and ripples a water body where something exploded.</summary>
	// `GAMEINT.DLL` @ +0x10061CD0 [retail]
	public void ExplosionEffect(int index, Vector3d position)
	{
		if ((uint)index >= (uint)_bodies.Count)
		{
			return;
		}

		var body = _bodies[index];
		for (int i = 0; i < 7; i++)
		{
			var splash = body.AddSplash();
			float depth = body.Height((float)position.X, (float)position.Y, 0, 0, out _);
			splash.IsSpray = true;
			splash.Position = new Vector3f(
				(float)position.X,
				(float)position.Y,
				depth + (float)body.Position.Z - 0x800); // - 2048

			splash.Across = i * 819.2f;
			// Drops start eight ticks apart, so the seventh appears 48 ticks after the first.
			splash.StartTick = body.Tick + 8 * i;

			// `GAMEINT.DLL` @ +0x1009961C [retail]
			splash.SpeedAcross = (float)((0.5 - (ushort)Random.NextRaw() * (1d / 65536)) * 0.5 + 1) * 0.05f;

			// `GAMEINT.DLL` @ +0x1009960C [retail]
			double roll = (ushort)Random.NextRaw();
			splash.Scale = 1;
			splash.Alpha = 1;
			splash.StartAcross = 3;
			splash.StartUp = 0;
			splash.Texture = Igi2WaterSplashDrop.ExplosionTexture;
			splash.SpeedUp = ((float)(0.5 - roll * (1d / 65536)) * 0.3f + 1) * 16;
			// Integer division makes this 1 for drops 0 to 5 and 0 only for the last one.
			splash.Brightness = 1 - (float)(i / 6);
		}

		// Small bodies of size 10 or less get a smaller, weaker wave.
		if (body.Size <= 10)
		{
			body.AddWave(position, 1228.8f, 40960, 0); // 0x3000 / 10 and 0xa000
		}
		else
		{
			body.AddWave(position, 6144, 81920, 0);
		}
	}
}
