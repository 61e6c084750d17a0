/*
 * Simulates a square water surface owned by a water task. The surface is a sum of up to four
 * directional sine layers read from the task's WaterLayerTask children, plus up to five expanding
 * ring ripples added by AddWave. Height samples that surface at three points to return a depth and
 * a normal. Run advances the shared Tick: it ages the ripples and moves splash drops along a
 * ballistic path. TraceLines treats the water as a flat plane at the task's Z for line hits.
 * Arithmetic runs in X87Single and is rounded to float with .F only at the points shown, so moving
 * a conversion can change results.
 */
namespace FentaTec.Game.Igi2.World;

using System;
using System.Collections.Generic;
using global::FentaTec.Core.Numerics;
using global::FentaTec.Engine.Tasks;
using global::FentaTec.Game.Physics;

public sealed partial class Igi2WaterBody : IWorldCollider
{
	/// <summary>
	/// Supplies Time, which drives the phase of every sine layer in Height.
	/// </summary>
	private readonly Igi2Water _module;

	/// <summary>
	/// Source of position, size, fade-out and layer children; Refresh must be called again after
	/// any of these change.
	/// </summary>
	private readonly WaterTask _task;

	/// <summary>
	/// Active ripples. AddWave keeps at most five by evicting the oldest.
	/// </summary>
	private readonly List<Igi2WaterRipple> _waves = [];

	/// <summary>
	/// Drops moved by Run and dropped once they fall below zero height.
	/// </summary>
	private readonly List<Igi2WaterSplashDrop> _splashes = [];

	/// <summary>How many water ticks a ripple lasts: two seconds at fifteen ticks a second.</summary>
	private const int WaveDuration = 30;

	/// <summary>
	/// Filled only by Refresh, with at most four entries. Each entry holds the angular frequency
	/// 2π/(Frequency·4096), the amplitude ×4096, the speed, and the sine and cosine of the layer
	/// direction.
	/// </summary>
	private (float Frequency, float Amplitude, float Speed, float AngleSine, float AngleCosine)[] _layers =
	[
	];

	/// <summary>
	/// FadeOut divided by 4096. Height multiplies it by the viewer distance to damp the sine
	/// layers.
	/// </summary>
	private float _scaledFadeOut;

	/// <summary>
	/// Size ×8192, added to each projected coordinate before it is scaled by frequency.
	/// </summary>
	private float _offset;

	/// <summary>
	/// Average kept-layer frequency ×40.96, used as the finite-difference step in Height. For
	/// example, frequencies 10 and 30 give 20 × 40.96 = 819.2.
	/// </summary>
	private float _sampleScale;

	/// <summary>
	/// These four fields form the union of every ripple's square Local ± Reach. They start at the
	/// float extremes to mean empty, and UpdateWaveBounds rebuilds them after any removal.
	/// </summary>
	private float _maxX = float.MinValue;

	private float _minX = float.MaxValue;

	private float _maxY = float.MinValue;

	private float _minY = float.MaxValue;

	internal Igi2WaterBody(Igi2Water module, WaterTask task)
	{
		_module = module;
		_task = task;
		// Derived values must exist before the first Height or Run call.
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
	/// Half the side of the square surface; TraceLines uses the same Size ×4096 extent.
	/// </summary>
	public double BoundingRadius => ((X87Single)_task.Size * (X87Single)4096d).Value;

	/// <summary>
	/// Rebuilds the layer table from the task. Only WaterLayerTask children count, and only the
	/// first four. frequencySum adds up only the kept layers, so the sample step averages over
	/// _layers.Length.
	/// </summary>
	public void Refresh()
	{
		_scaledFadeOut = ((X87Single)_task.FadeOut * (X87Single)0.000244140625).F;
		_offset = ((X87Single)_task.Size * (X87Single)8192d).F;
		List<(float Frequency, float Amplitude, float Speed, float AngleSine, float AngleCosine)> layers = [];
		X87Single frequencySum = (X87Single)0d;
		foreach (GameTask item in _task.Children)
		{
			if (item is WaterLayerTask { Angle: var angle, Frequency: var frequency, Amplitude: var amplitude, Speed: var speed } && layers.Count < 4)
			{
				// Converts the layer angle from degrees to radians; the constant is π/180 as a
				// float.
				X87Single radians = (X87Single)angle * (X87Single)0.01745329238474369;
				float angleSine = X87Single.Sin(radians).F;
				float angleCosine = X87Single.Cos(radians).F;
				// Turns the wavelength-like Frequency into radians per unit. Frequency 1 gives
				// 2π/4096 ≈ 0.001534.
				float angularFrequency = ((X87Single)6.2831854820251465 / ((X87Single)frequency * (X87Single)4096d)).F;
				float scaledAmplitude = ((X87Single)amplitude * (X87Single)4096d).F;
				layers.Add((angularFrequency, scaledAmplitude, speed, angleSine, angleCosine));
				frequencySum += (X87Single)frequency;
			}
		}
		_layers = layers.ToArray();
		_sampleScale = (frequencySum / (X87Single)(double)_layers.Length * (X87Single)40.959999084472656).F;
	}

	/// <summary>
	/// Returns the surface height at (x, y) minus z, so a positive result means the point is below
	/// the surface. The normal comes from forward differences between samples at (x, y), (x+step,
	/// y) and (x, y+step), where the step is _sampleScale.
	/// </summary>
	public float Height(float x, float y, float z, float distance, out Vector3f normal)
	{
		// The damping factor is clamped to at least 1, so only distant samples are damped. If the
		// scaled fade-out is 1, distance 3 divides the amplitudes by 3, while distance 0.5 leaves
		// them unchanged.
		X87Single fadeFactor = (X87Single)distance * (X87Single)_scaledFadeOut;
		if (fadeFactor.Value <= 1d)
		{
			fadeFactor = (X87Single)1d;
		}
		float fadeScale = ((X87Single)1d / fadeFactor).F;
		float time = _module.Time;
		float scale = _sampleScale;
		X87Single height = (X87Single)0d;
		X87Single heightAlongX = (X87Single)0d;
		X87Single heightAlongY = (X87Single)0d;
		(float freq, float ampLayer, float speed, float sin, float cos)[] layers = _layers;
		for (int i = 0; i < layers.Length; i++)
		{
			var (frequency, amplitude, speed, angleSine, angleCosine) = layers[i];
			// Projects the sample point onto the layer direction as x·sin + y·cos; the wave
			// travels along that axis.
			X87Single xSine = (X87Single)x * (X87Single)angleSine;
			X87Single yCosine = (X87Single)y * (X87Single)angleCosine;
			float phase = ((X87Single)time * (X87Single)speed).F;
            height += X87Single.Sin(
                (yCosine + xSine + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)phase
            )
            * (X87Single)amplitude
            * (X87Single)fadeScale;
            // Same layer sampled one step further along x; only the x term is shifted.
            heightAlongX += X87Single.Sin(
                (yCosine + ((X87Single)scale + (X87Single)x) * (X87Single)angleSine + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)phase
            )
            * (X87Single)amplitude
            * (X87Single)fadeScale;
			// Same layer sampled one step further along y.
			float farY = ((X87Single)scale + (X87Single)y).F;
			heightAlongY += X87Single.Sin(
                (xSine + (X87Single)farY * (X87Single)angleCosine + (X87Single)_offset) * (X87Single)frequency
                + (X87Single)phase
            )
            * (X87Single)amplitude
            * (X87Single)fadeScale;
        }
		// Ripples are tested only when the whole sample square [x, x+step]×[y, y+step] lies inside
		// the ripple bounds. Ripple heights are not damped by distance.
		if (_waves.Count != 0 && x >= _minX)
		{
			float farX = ((X87Single)scale + (X87Single)x).F;
			if (!(farX > _maxX) && !(y < _minY))
			{
				float farY = ((X87Single)scale + (X87Single)y).F;
				if (!(farY > _maxY))
				{
					foreach (Igi2WaterRipple wave in _waves)
					{
						float outer = wave.Outer;
						float dx;
						X87Single dy;
						float farDx;
						float dyF;
						X87Single farDy;
						// A ripple counts only if its square Local ± Outer contains the whole
						// sample square. It then adds to all three samples, which keeps the
						// differences consistent.
						if (((X87Single)wave.Local.X - (X87Single)outer).Value <= x && ((X87Single)outer + (X87Single)wave.Local.X).Value >= farX && ((X87Single)wave.Local.Y - (X87Single)outer).Value <= y && ((X87Single)outer + (X87Single)wave.Local.Y).Value >= farY)
						{
							dx = ((X87Single)x - (X87Single)wave.Local.X).F;
							dy = (X87Single)y - (X87Single)wave.Local.Y;
							height += Ring(wave, X87Single.Sqrt((X87Single)dx * (X87Single)dx + dy * dy).F);
							farDx = ((X87Single)farX - (X87Single)wave.Local.X).F;
							dyF = dy.F;
                            heightAlongX += Ring(
                                wave, X87Single.Sqrt((X87Single)farDx * (X87Single)farDx
                                + (X87Single)dyF * (X87Single)dyF
                            )
                            .F);
							farDy = (X87Single)farY - (X87Single)wave.Local.Y;
                            heightAlongY += Ring(
                                wave, X87Single.Sqrt((X87Single)dx * (X87Single)dx
                                + farDy * farDy
                            )
                            .F);
						}
					}
				}
			}
		}
		// With the tangents (step, 0, dX) and (0, step, dY), their cross product gives the normal
		// (−step·dX, −step·dY, step²).
		float deltaX = (heightAlongX - height).F;
		float deltaY = (heightAlongY - height).F;
		float normalX = (-((X87Single)scale * (X87Single)deltaX)).F;
		float normalY = (-((X87Single)scale * (X87Single)deltaY)).F;
		float normalZ = ((X87Single)scale * (X87Single)scale).F;
		// An all-zero normal, which happens when the step is 0, is left as is rather than divided
		// by a zero length.
		if (normalX != 0f || normalY != 0f || normalZ != 0f)
		{
			X87Single inverseLength = (X87Single)1d / X87Single.Sqrt((X87Single)normalX * (X87Single)normalX
				+ (X87Single)normalY * (X87Single)normalY
				+ (X87Single)normalZ * (X87Single)normalZ);
			normalX = ((X87Single)normalX * inverseLength).F;
			normalY = ((X87Single)normalY * inverseLength).F;
			normalZ = ((X87Single)normalZ * inverseLength).F;
		}
		normal = new Vector3f(normalX, normalY, normalZ);
		return (height - (X87Single)z).F;
	}

	/// <summary>
	/// The ring is nonzero only when the distance lies strictly between Inner and Outer and beyond
	/// Dead. The phase runs 0 to 2π across the band, so 1 − cos is 0 at both edges and 2·Height in
	/// the middle. With Inner 10 and HalfWidth 5, distance 15 gives phase π and 2·Height.
	/// </summary>
	private static X87Single Ring(Igi2WaterRipple wave, float distance)
	{
		if (!(distance < wave.Outer) || !(distance > wave.Inner) || !(distance > wave.Dead))
		{
			return (X87Single)0d;
		}
		X87Single phase = ((X87Single)distance - (X87Single)wave.Inner) * (X87Single)6.2831854820251465 / ((X87Single)wave.HalfWidth + (X87Single)wave.HalfWidth);
		return ((X87Single)1d - X87Single.Cos(phase)) * (X87Single)wave.Height;
	}

	/// <summary>
	/// Adds a ripple at a world position and returns its lifetime in ticks.
	/// </summary>
	public int AddWave(Vector3d position, float height, float reach, float dead)
	{
		// At the cap, the ripple with the smallest StartTick is removed; on a tie, the earliest in
		// the list goes.
		if (_waves.Count == 5)
		{
			Igi2WaterRipple oldest = _waves[0];
			for (int i = 1; i < _waves.Count; i++)
			{
				if (_waves[i].StartTick < oldest.StartTick)
				{
					oldest = _waves[i];
				}
			}
			_waves.Remove(oldest);
			UpdateWaveBounds();
		}
		Vector3d waterPosition = _task.Position;
		Igi2WaterRipple ripple = new Igi2WaterRipple
		{
			StartTick = Tick,
			Duration = WaveDuration,
			Position = position
		};
		// The band half-width is a fifth of the reach; reach 10 gives HalfWidth 2.
		X87Single scratch = (X87Single)reach * (X87Single)0.20000000298023224;
		ripple.HalfWidth = scratch.F;
		ripple.StartHeight = height;
		ripple.Reach = reach;
		ripple.Dead = dead;
		// Ripple centres are stored relative to the task position, in the same frame that Height
		// and the bounds use.
		scratch = (X87Single)position.X - (X87Single)waterPosition.X;
        float localX = scratch.F;
        scratch = (X87Single)position.Y - (X87Single)waterPosition.Y;
        float localY = scratch.F;
		scratch = (X87Single)position.Z - (X87Single)waterPosition.Z;
		ripple.Local = new Vector3f(localX, localY, scratch.F);
		_waves.Add(ripple);
		// At progress 0 this sets Height to StartHeight, Outer to HalfWidth and Inner to
		// −HalfWidth.
		UpdateWave(ripple);
		// Grows the bounds incrementally; a full rebuild is needed only after a removal.
		scratch = (X87Single)ripple.Reach + (X87Single)ripple.Local.X;
        _maxX = Math.Max(scratch.F, _maxX);
        scratch = (X87Single)ripple.Local.X - (X87Single)ripple.Reach;
        _minX = Math.Min(scratch.F, _minX);
        scratch = (X87Single)ripple.Reach + (X87Single)ripple.Local.Y;
        _maxY = Math.Max(scratch.F, _maxY);
        scratch = (X87Single)ripple.Local.Y - (X87Single)ripple.Reach;
        _minY = Math.Min(scratch.F, _minY);
		return ripple.Duration;
	}

	/// <summary>
	/// Returns an empty drop already in the list; the caller fills in its start values and tick.
	/// </summary>
	internal Igi2WaterSplashDrop AddSplash()
	{
		Igi2WaterSplashDrop drop = new Igi2WaterSplashDrop();
		_splashes.Add(drop);
		return drop;
	}

	/// <summary>
	/// Advances the water by one tick. Ripples and drops are evaluated against the current Tick,
	/// and Tick is incremented last.
	/// </summary>
	public void Run()
	{
		int index;
		for (int i = 0; i < _waves.Count; i++)
		{
			UpdateWave(_waves[i]);
		}
		index = 0;
		while (index < _splashes.Count)
		{
			Igi2WaterSplashDrop drop = _splashes[index];
			// Ticks since the drop started, divided by 15 to give seconds.
			float seconds = ((X87Single)(double)(Tick - drop.StartTick) * (X87Single)0.06666666666666667).F;
			X87Single up;
			// Drops that have not started yet are skipped unchanged.
			if (!(seconds > 0f))
			{
				index++;
				continue;
			}
			drop.CurrentAcross = ((X87Single)seconds * (X87Single)drop.SpeedAcross + (X87Single)drop.StartAcross).F;
            // Ballistic height: start + v·t − 4.905·t², which is half of g = 9.81.
            up = (X87Single)seconds * (X87Single)drop.SpeedUp
                    - (X87Single)seconds * (X87Single)seconds * (X87Single)4.90500020980835
                    + (X87Single)drop.StartUp;
            drop.CurrentUp = up.F;
			if (drop.IsSpray)
			{
				// Time to the apex, SpeedUp/9.81. Alpha then falls by 1.5 per apex-time after the
				// apex and is clamped at 0. With SpeedUp 9.81, the apex is at 1 s, and at 1.5 s
				// alpha is 1 − 1.5 × 0.5 = 0.25.
				float apexTime = ((X87Single)drop.SpeedUp * (X87Single)0.10193679481744766).F;
				X87Single sinceApex = (X87Single)seconds - (X87Single)apexTime;
				X87Single pastApex = ((sinceApex.Value <= 0d) ? ((X87Single)0d) : sinceApex);
				X87Single inverseApexTime = (X87Single)1d / (X87Single)apexTime;
                drop.Alpha = ((X87Single)1d - inverseApexTime * pastApex
                * (X87Single)1.5)
                .Value <= 0d
                    ? 0f
                    : ((X87Single)1d - pastApex * inverseApexTime * (X87Single)1.5).F;
			}
			// The unrounded height decides removal. The index advances only when nothing is
			// removed, so no drop is skipped.
			if (up.Value < 0d)
			{
				_splashes.RemoveAt(index);
			}
			else
			{
				index++;
			}
		}
		Tick++;
	}

	/// <summary>
	/// Removes the ripple once StartTick + Duration is reached, then recomputes its shape from
	/// progress = elapsed/Duration. Height decays linearly, Outer grows from HalfWidth to Reach,
	/// and Inner trails it by 2·HalfWidth. With Reach 10 at tick 15 of 30, Outer is 0.5 × 8 + 2 =
	/// 6, Inner is 2, and Height is half the start height.
	/// </summary>
	private void UpdateWave(Igi2WaterRipple wave)
	{
		if (Tick >= wave.Duration + wave.StartTick)
		{
			_waves.Remove(wave);
			UpdateWaveBounds();
		}
		X87Single progress = (X87Single)(double)(Tick - wave.StartTick) / (X87Single)(double)wave.Duration;
		wave.Height = (((X87Single)1d - progress) * (X87Single)wave.StartHeight).F;
		X87Single outer = progress * ((X87Single)wave.Reach - (X87Single)wave.HalfWidth) + (X87Single)wave.HalfWidth;
		wave.Outer = outer.F;
		wave.Inner = (outer - ((X87Single)wave.HalfWidth + (X87Single)wave.HalfWidth)).F;
	}

	/// <summary>
	/// Resets to the empty sentinels and then unions the squares of the remaining ripples.
	/// </summary>
	private void UpdateWaveBounds()
	{
		_maxX = float.MinValue;
		_minX = float.MaxValue;
		_maxY = float.MinValue;
		_minY = float.MaxValue;
		foreach (Igi2WaterRipple wave in _waves)
		{
			var maxX = (X87Single)wave.Local.X + (X87Single)wave.Reach;
			_maxX = Math.Max(maxX.F, _maxX);
			var minX = (X87Single)wave.Local.X - (X87Single)wave.Reach;
			_minX = Math.Min(minX.F, _minX);
			var maxY = (X87Single)wave.Reach + (X87Single)wave.Local.Y;
			_maxY = Math.Max(maxY.F, _maxY);
			var minY = (X87Single)wave.Local.Y - (X87Single)wave.Reach;
			_minY = Math.Min(minY.F, _minY);
		}
	}

	/// <summary>
	/// Intersects each segment of the trace with the horizontal plane at the task's Z, limited to
	/// the square Size ×4096 around the position.
	/// </summary>
	public void TraceLines(WorldLineTrace trace)
	{
		ArgumentNullException.ThrowIfNull(trace, "trace");
		Vector3d position = _task.Position;
		double planeZ = position.Z;
		X87Single halfExtent = (X87Single)_task.Size * (X87Single)4096d;
		for (int i = 0; i < trace.Count; i++)
		{
			Vector3d start = trace.Starts[i];
			Vector3d end = trace.Ends[i];
			// One endpoint must be at or above the plane and one at or below it. Segments with
			// equal Z are skipped, even when they lie on the plane.
			if (start.Z >= planeZ || end.Z >= planeZ)
			{
				if (start.Z <= planeZ || end.Z <= planeZ)
				{
					if (start.Z != end.Z)
					{
						X87Single deltaZ = (X87Single)end.Z - (X87Single)start.Z;
						// Fraction along the segment where it crosses the plane. Start Z 10, end Z
						// −10 and plane 0 give 0.5.
						X87Single fraction = ((X87Single)planeZ - (X87Single)start.Z) / deltaZ;
                        Vector3d hit = new Vector3d((
                            ((X87Single)end.X - (X87Single)start.X)
                                * fraction
                                + (X87Single)start.X).Value,
                            (((X87Single)end.Y - (X87Single)start.Y)
                            * fraction
                            + (X87Single)start.Y).Value,
                        (fraction * deltaZ + (X87Single)start.Z).Value);
                        if ((halfExtent + (X87Single)position.X).Value >= hit.X
                        && ((X87Single)position.X - halfExtent).Value <= hit.X
                        && (halfExtent + (X87Single)position.Y).Value >= hit.Y
                        && ((X87Single)position.Y - halfExtent).Value <= hit.Y)
                        {
                            X87Single dz = (X87Single)hit.Z - (X87Single)start.Z;
                            X87Single dy = (X87Single)hit.Y - (X87Single)start.Y;
                            X87Single dx = (X87Single)hit.X - (X87Single)start.X;
                            double distance = X87Single.Sqrt(
                                dz * dz
                                + dy * dy
                                + dx * dx
                            )
                            .Value;
                            WorldIntersection worldIntersection = trace.Intersections[i];
                            // Only the first hit, or a hit nearer the segment start, replaces the
                            // stored intersection. The water reports material 2 and an upward
                            // normal.
                            if (!worldIntersection.IsHit || distance < worldIntersection.Distance)
                            {
                                worldIntersection.HitObject = this;
                                worldIntersection.Distance = distance;
                                worldIntersection.Position = hit;
                                worldIntersection.IsDoubleFace = false;
                                worldIntersection.IsHit = true;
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
