namespace FentaTec.Game.Igi2.World;

using System;
using System.Collections.Generic;
using global::FentaTec.Core.Numerics;
using global::FentaTec.Engine.Tasks;
using global::FentaTec.Game.Physics;

public sealed partial class Igi2WaterBody : IWorldCollider
{
	private readonly Igi2Water _module;

	private readonly WaterTask _task;

	private readonly List<Igi2WaterRipple> _waves = [];

	private readonly List<Igi2WaterSplashDrop> _splashes = [];

	/// <summary>How many water ticks a ripple lasts: two seconds at fifteen ticks a second.</summary>
	private const int WaveDuration = 30;

	/// <summary>
	/// Up to four sine layers, each with precomputed angle sine and cosine so sampling needs no
	/// trig on the angle.
	/// </summary>
	private (float Frequency, float Amplitude, float Speed, float AngleSine, float AngleCosine)[] _layers =
	[
	];

	/// <summary>
	/// Fade-out per world unit, set by Refresh.
	/// </summary>
	private float _scaledFadeOut;

	private float _offset;

	private float _sampleScale;

	/// <summary>
	/// Bounds start inverted so the first Math.Max/Min always replaces them; with no ripples they
	/// stay inverted.
	/// </summary>
	private float _maxX = float.MinValue;

	private float _minX = float.MaxValue;

	private float _maxY = float.MinValue;

	private float _minY = float.MaxValue;

	internal Igi2WaterBody(Igi2Water module, WaterTask task)
	{
		_module = module;
		_task = task;
		Refresh();
	}

	public object Owner => _task;

	public Igi2Water Module => _module;

	public WaterTask Task => _task;

	public Vector3d Position => _task.Position;

	public float Size => _task.Size;

	public IReadOnlyList<Igi2WaterRipple> Waves => _waves;

	public IReadOnlyList<Igi2WaterSplashDrop> Splashes => _splashes;

	/// <summary>The water ticks run so far; ripples and drops are timed against it.</summary>
	public int Tick { get; private set; }

	/// <summary>
	/// Size times 4096, the same half-extent TraceLines uses.
	/// </summary>
	public double BoundingRadius => ((X87Single)_task.Size * (X87Single)4096d).Value;

	/// <summary>
	/// Rebuilds derived values from the task; call again after the task or its layer children
	/// change.
	/// </summary>
	public void Refresh()
	{
		_scaledFadeOut = ((X87Single)_task.FadeOut * (X87Single)0.000244140625).F;
		_offset = ((X87Single)_task.Size * (X87Single)8192d).F;
		List<(float Frequency, float Amplitude, float Speed, float AngleSine, float AngleCosine)> list = [];
		X87Single val = (X87Single)0d;
		foreach (GameTask item in _task.Children)
		{
			// Children past the fourth layer, or other kinds, are ignored.
			if (item is WaterLayerTask { Angle: var num, Frequency: var frequency, Amplitude: var amplitude, Speed: var speed } && list.Count < 4)
			{
				// Degrees to radians.
				X87Single val2 = (X87Single)num * (X87Single)0.01745329238474369;
				float angleSine = X87Single.Sin(val2).F;
				float angleCosine = X87Single.Cos(val2).F;
				// Turns a wavelength into angular frequency: frequency 1 gives 2π/4096 ≈ 0.00153
				// per unit.
				float frequency2 = ((X87Single)6.2831854820251465 / ((X87Single)frequency * (X87Single)4096d)).F;
				float amplitude2 = ((X87Single)amplitude * (X87Single)4096d).F;
				list.Add((frequency2, amplitude2, speed, angleSine, angleCosine));
				val += (X87Single)frequency;
			}
		}
		_layers = list.ToArray();
		// Sample step is the mean layer frequency times 40.96; e.g. frequencies 1 and 3 give 2 ×
		// 40.96 = 81.92. With no layers this divides by zero.
		_sampleScale = (val / (X87Single)(double)_layers.Length * (X87Single)40.959999084472656).F;
	}

	/// <summary>
	/// Returns surface height minus z, and the surface normal at (x, y).
	/// </summary>
	public float Height(float x, float y, float z, float distance, out Vector3f normal)
	{
		// Waves damp with distance: a factor at or below 1 keeps full amplitude, above it
		// amplitude is divided by that factor.
		X87Single val = (X87Single)distance * (X87Single)_scaledFadeOut;
		if (val.Value <= 1d)
		{
			val = (X87Single)1d;
		}
		float num = ((X87Single)1d / val).F;
		float time = _module.Time;
		float scale = _sampleScale;
		X87Single val2 = (X87Single)0d;
		X87Single val3 = (X87Single)0d;
		X87Single val4 = (X87Single)0d;
		(float freq, float ampLayer, float speed, float sin, float cos)[] array = _layers;
		for (int i = 0; i < array.Length; i++)
		{
			var (frequency, amplitude, speed, val6, val5) = array[i];
			X87Single val7 = (X87Single)x * (X87Single)val6;
			X87Single val8 = (X87Single)y * (X87Single)val5;
			float num2 = ((X87Single)time * (X87Single)speed).F;
            // Three samples: at (x, y), one step along x and one step along y; the differences
            // give the slope.
            val2 += X87Single.Sin(
                (val8 + val7 + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)num2
            )
            * (X87Single)amplitude
            * (X87Single)num;
            val3 += X87Single.Sin(
                (val8 + ((X87Single)scale + (X87Single)x) * (X87Single)val6 + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)num2
            )
            * (X87Single)amplitude
            * (X87Single)num;
			float num3 = ((X87Single)scale + (X87Single)y).F;
			val4 += X87Single.Sin(
                (val7 + (X87Single)num3 * (X87Single)val5 + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)num2
            )
            * (X87Single)amplitude
            * (X87Single)num;
        }
		// Ripple pass is skipped when the whole sample square lies outside the union of ripple
		// bounds.
		if (_waves.Count != 0 && x >= _minX)
		{
			float num4 = ((X87Single)scale + (X87Single)x).F;
			if (!(num4 > _maxX) && !(y < _minY))
			{
				float num5 = ((X87Single)scale + (X87Single)y).F;
				if (!(num5 > _maxY))
				{
					foreach (Igi2WaterRipple wave in _waves)
					{
						float outer = wave.Outer;
						float num7;
						X87Single val9;
						float num10;
						float num11;
						X87Single val10;
						// Only ripples whose outer square covers the sample square are added.
						if (((X87Single)wave.Local.X - (X87Single)outer).Value <= x && ((X87Single)outer + (X87Single)wave.Local.X).Value >= num4 && ((X87Single)wave.Local.Y - (X87Single)outer).Value <= y && ((X87Single)outer + (X87Single)wave.Local.Y).Value >= num5)
						{
							num7 = ((X87Single)x - (X87Single)wave.Local.X).F;
							val9 = (X87Single)y - (X87Single)wave.Local.Y;
							val2 += Ring(wave, X87Single.Sqrt((X87Single)num7 * (X87Single)num7 + val9 * val9).F);
							num10 = ((X87Single)num4 - (X87Single)wave.Local.X).F;
							num11 = val9.F;
                            val3 += Ring(
                                wave, X87Single.Sqrt((X87Single)num10 * (X87Single)num10
                                + (X87Single)num11 * (X87Single)num11
                            )
                            .F);
							val10 = (X87Single)num5 - (X87Single)wave.Local.Y;
                            val4 += Ring(
                                wave, X87Single.Sqrt((X87Single)num7 * (X87Single)num7
                                + val10 * val10
                            )
                            .F);
						}
					}
				}
			}
		}
		// num is reused here as the x height difference; the fade factor is no longer needed.
		num = (val3 - val2).F;
		float num12 = (val4 - val2).F;
		// Normal of the plane through the three samples: (-s·dx, -s·dy, s²) before normalising.
		float num13 = (-((X87Single)scale * (X87Single)num)).F;
		float num14 = (-((X87Single)scale * (X87Single)num12)).F;
		float num15 = ((X87Single)scale * (X87Single)scale).F;
		// Normalising is skipped only for an all-zero vector, avoiding division by zero.
		if (num13 != 0f || num14 != 0f || num15 != 0f)
		{
			X87Single val11 = (X87Single)1d / X87Single.Sqrt((X87Single)num13 * (X87Single)num13
				+ (X87Single)num14 * (X87Single)num14
				+ (X87Single)num15 * (X87Single)num15);
			num13 = ((X87Single)num13 * val11).F;
			num14 = ((X87Single)num14 * val11).F;
			num15 = ((X87Single)num15 * val11).F;
		}
		normal = new Vector3f(num13, num14, num15);
		return (val2 - (X87Single)z).F;
	}

	/// <summary>
	/// One raised-cosine crest, 0 at Inner, peaking at twice Height in the middle, back to 0 at
	/// Outer.
	/// </summary>
	private static X87Single Ring(Igi2WaterRipple wave, float distance)
	{
		// Zero outside the ring and inside the dead radius.
		if (!(distance < wave.Outer) || !(distance > wave.Inner) || !(distance > wave.Dead))
		{
			return (X87Single)0d;
		}
		// Ring width is 2·HalfWidth, so the phase spans a full 2π across it.
		X87Single val = ((X87Single)distance - (X87Single)wave.Inner) * (X87Single)6.2831854820251465 / ((X87Single)wave.HalfWidth + (X87Single)wave.HalfWidth);
		return ((X87Single)1d - X87Single.Cos(val)) * (X87Single)wave.Height;
	}

	/// <summary>
	/// Returns the ripple's duration in ticks.
	/// </summary>
	public int AddWave(Vector3d position, float height, float reach, float dead)
	{
		// At five ripples the one with the earliest start tick is dropped first, keeping at most
		// five.
		if (_waves.Count == 5)
		{
			Igi2WaterRipple igi2WaterRipple = _waves[0];
			for (int i = 1; i < _waves.Count; i++)
			{
				if (_waves[i].StartTick < igi2WaterRipple.StartTick)
				{
					igi2WaterRipple = _waves[i];
				}
			}
			_waves.Remove(igi2WaterRipple);
			UpdateWaveBounds();
		}
		Vector3d position2 = _task.Position;
		Igi2WaterRipple igi2WaterRipple2 = new Igi2WaterRipple
		{
			StartTick = Tick,
			Duration = WaveDuration,
			Position = position
		};
		// Ring half width is 20% of reach; e.g. reach 100 gives half width 20 and ring width 40.
		X87Single val = (X87Single)reach * (X87Single)0.20000000298023224;
		igi2WaterRipple2.HalfWidth = val.F;
		igi2WaterRipple2.StartHeight = height;
		igi2WaterRipple2.Reach = reach;
		igi2WaterRipple2.Dead = dead;
		val = (X87Single)position.X - (X87Single)position2.X;
		Igi2WaterRipple igi2WaterRipple3 = igi2WaterRipple2;
        float num = val.F;
        val = (X87Single)position.Y - (X87Single)position2.Y;
        float num2 = val.F;
		val = (X87Single)position.Z - (X87Single)position2.Z;
		// Ripples are stored relative to the water position, matching the local x and y passed to
		// Height.
		igi2WaterRipple3.Local = new Vector3f(num, num2, val.F);
		Igi2WaterRipple igi2WaterRipple4 = igi2WaterRipple2;
		_waves.Add(igi2WaterRipple4);
		// Sets Height, Inner and Outer for the current tick before the ripple is sampled.
		UpdateWave(igi2WaterRipple4);
		Igi2WaterBody igi2WaterBody = this;
		// Bounds are grown by reach only, so no full recompute is needed on add.
		val = (X87Single)igi2WaterRipple4.Reach + (X87Single)igi2WaterRipple4.Local.X;
        igi2WaterBody._maxX = Math.Max(val.F, _maxX);
        Igi2WaterBody igi2WaterBody2 = this;
        val = (X87Single)igi2WaterRipple4.Local.X - (X87Single)igi2WaterRipple4.Reach;
        igi2WaterBody2._minX = Math.Min(val.F, _minX);
        Igi2WaterBody igi2WaterBody3 = this;
        val = (X87Single)igi2WaterRipple4.Reach + (X87Single)igi2WaterRipple4.Local.Y;
        igi2WaterBody3._maxY = Math.Max(val.F, _maxY);
        Igi2WaterBody igi2WaterBody4 = this;
        val = (X87Single)igi2WaterRipple4.Local.Y - (X87Single)igi2WaterRipple4.Reach;
        igi2WaterBody4._minY = Math.Min(val.F, _minY);
		return igi2WaterRipple4.Duration;
	}

	internal Igi2WaterSplashDrop AddSplash()
	{
		Igi2WaterSplashDrop igi2WaterSplashDrop = new Igi2WaterSplashDrop();
		_splashes.Add(igi2WaterSplashDrop);
		return igi2WaterSplashDrop;
	}

	/// <summary>
	/// Advances ripples and splash drops by one tick, then increments Tick.
	/// </summary>
	public void Run()
	{
		int num;
		// UpdateWave may remove the current ripple, which shifts later ones down and skips one
		// this pass.
		for (int i = 0; i < _waves.Count; i++)
		{
			UpdateWave(_waves[i]);
		}
		num = 0;
		while (num < _splashes.Count)
		{
			Igi2WaterSplashDrop igi2WaterSplashDrop = _splashes[num];
			// Ticks to seconds at 15 ticks per second; drops whose start lies ahead are left
			// untouched.
			float num2 = ((X87Single)(double)(Tick - igi2WaterSplashDrop.StartTick) * (X87Single)0.06666666666666667).F;
			X87Single val;
			if (!(num2 > 0f))
			{
				num++;
				continue;
			}
			igi2WaterSplashDrop.CurrentAcross = ((X87Single)num2 * (X87Single)igi2WaterSplashDrop.SpeedAcross + (X87Single)igi2WaterSplashDrop.StartAcross).F;
            // Ballistic height with g = 9.81: up = v·t − 4.905·t² + start.
            val = (X87Single)num2 * (X87Single)igi2WaterSplashDrop.SpeedUp
                    - (X87Single)num2 * (X87Single)num2 * (X87Single)4.90500020980835
                    + (X87Single)igi2WaterSplashDrop.StartUp;
            igi2WaterSplashDrop.CurrentUp = val.F;
			if (igi2WaterSplashDrop.IsSpray)
			{
				// Time to apex, v / 9.81.
				float num3 = ((X87Single)igi2WaterSplashDrop.SpeedUp * (X87Single)0.10193679481744766).F;
				X87Single val2 = (X87Single)num2 - (X87Single)num3;
				X87Single val3 = ((val2.Value <= 0d) ? ((X87Single)0d) : val2);
				X87Single val4 = (X87Single)1d / (X87Single)num3;
                // Spray fades only after the apex, reaching zero two thirds of the rise time
                // later.
                igi2WaterSplashDrop.Alpha = ((X87Single)1d - val4 * val3
                * (X87Single)1.5)
                .Value <= 0d
                    ? 0f
                    : ((X87Single)1d - val3 * val4 * (X87Single)1.5).F;
			}
			// Drops are removed once below their start plane; the index advances only when kept.
			if (val.Value < 0d)
			{
				_splashes.RemoveAt(num);
			}
			else
			{
				num++;
			}
		}
		Tick++;
	}

	/// <summary>
	/// Recomputes height and ring radii for the current tick.
	/// </summary>
	private void UpdateWave(Igi2WaterRipple wave)
	{
		// An expired ripple is removed, but its fields are still updated below.
		if (Tick >= wave.Duration + wave.StartTick)
		{
			_waves.Remove(wave);
			UpdateWaveBounds();
		}
		// Progress 0→1 over the ripple's life: height falls linearly to zero.
		X87Single val = (X87Single)(double)(Tick - wave.StartTick) / (X87Single)(double)wave.Duration;
		wave.Height = (((X87Single)1d - val) * (X87Single)wave.StartHeight).F;
		// Outer grows from HalfWidth to Reach; Inner is always 2·HalfWidth behind it.
		X87Single val2 = val * ((X87Single)wave.Reach - (X87Single)wave.HalfWidth) + (X87Single)wave.HalfWidth;
		wave.Outer = val2.F;
		wave.Inner = (val2 - ((X87Single)wave.HalfWidth + (X87Single)wave.HalfWidth)).F;
	}

	/// <summary>
	/// Full recompute after a removal, since shrinking bounds cannot be done incrementally.
	/// </summary>
	private void UpdateWaveBounds()
	{
		_maxX = float.MinValue;
		_minX = float.MaxValue;
		_maxY = float.MinValue;
		_minY = float.MaxValue;
		foreach (Igi2WaterRipple wave in _waves)
		{
			var val = (X87Single)wave.Local.X + (X87Single)wave.Reach;
			_maxX = Math.Max(val.F, _maxX);
			var val2 = (X87Single)wave.Local.X - (X87Single)wave.Reach;
			_minX = Math.Min(val2.F, _minX);
			var val3 = (X87Single)wave.Reach + (X87Single)wave.Local.Y;
			_maxY = Math.Max(val3.F, _maxY);
			var val4 = (X87Single)wave.Local.Y - (X87Single)wave.Reach;
			_minY = Math.Min(val4.F, _minY);
		}
	}

	/// <summary>
	/// Hits the flat plane at the water's Z inside a square of half-extent Size·4096; wave height
	/// is not used.
	/// </summary>
	public void TraceLines(WorldLineTrace trace)
	{
		ArgumentNullException.ThrowIfNull(trace, "trace");
		Vector3d position = _task.Position;
		double value = position.Z;
		X87Single val = (X87Single)_task.Size * (X87Single)4096d;
		for (int i = 0; i < trace.Count; i++)
		{
			Vector3d vector3d = trace.Starts[i];
			Vector3d vector3d2 = trace.Ends[i];
			// Segments entirely above or below the plane are skipped.
			if (vector3d.Z >= value || vector3d2.Z >= value)
			{
				if (vector3d.Z <= value || vector3d2.Z <= value)
				{
					// Segments lying in the plane are skipped, avoiding division by zero.
					if (vector3d.Z != vector3d2.Z)
					{
						X87Single val2 = (X87Single)vector3d2.Z - (X87Single)vector3d.Z;
						X87Single val3 = ((X87Single)value - (X87Single)vector3d.Z) / val2;
                        Vector3d vector3d3 = new Vector3d((
                            ((X87Single)vector3d2.X - (X87Single)vector3d.X)
                                * val3
                                + (X87Single)vector3d.X).Value,
                            (((X87Single)vector3d2.Y - (X87Single)vector3d.Y)
                            * val3
                            + (X87Single)vector3d.Y).Value,
                        (val3 * val2 + (X87Single)vector3d.Z).Value);
                        if ((val + (X87Single)position.X).Value >= vector3d3.X
                        && ((X87Single)position.X - val).Value <= vector3d3.X
                        && (val + (X87Single)position.Y).Value >= vector3d3.Y
                        && ((X87Single)position.Y - val).Value <= vector3d3.Y)
                        {
                            X87Single val4 = (X87Single)vector3d3.Z - (X87Single)vector3d.Z;
                            X87Single val5 = (X87Single)vector3d3.Y - (X87Single)vector3d.Y;
                            X87Single val6 = (X87Single)vector3d3.X - (X87Single)vector3d.X;
                            double value2 = X87Single.Sqrt(
                                val4 * val4
                                + val5 * val5
                                + val6 * val6
                            )
                            .Value;
                            WorldIntersection worldIntersection = trace.Intersections[i];
                            // Only the nearest hit is kept: an existing closer hit is left as is.
                            if (!worldIntersection.IsHit || value2 < worldIntersection.Distance)
                            {
                                worldIntersection.HitObject = this;
                                worldIntersection.Distance = value2;
                                worldIntersection.Position = vector3d3;
                                worldIntersection.IsDoubleFace = false;
                                worldIntersection.IsHit = true;
                                // Material code 2 and an upward normal mark the hit as this water
                                // surface.
                                worldIntersection.EnterMaterial = 2;
                                worldIntersection.LeaveMaterial = null;
                                worldIntersection.Normal = new Vector3f(0f, 0f, 1f);
                            }
                        }
					}
				}
			}
		}
	}

	public void NextZ(WorldLineTrace trace)
	{
	}
}
