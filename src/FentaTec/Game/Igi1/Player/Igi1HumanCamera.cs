namespace FentaTec.Game.Igi1.Player;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

/// <summary>The unarmed human's eye.</summary>
public sealed class Igi1HumanCamera
{
	public const double UnitsPerMetre = 4096d;
	public const double InitialDistanceInUnits = 1024d;
	public const double TargetDistanceInUnits = 10240d;
	public const double EaseInUnits = 341.33334;
	public const double KeepOffInUnits = 204.8;
	public const double PitchLimit = 1.3089969;
	public const double DeathNearestInUnits = 4096d;
	private const double DeathFrameScale = 0.40959999084472654;
	private const double DeathPull = 1.05;

	private Vector3d _look, _lookPrevTick, _feet;
	private bool _hasTickPair;

	private bool _death;

	/// <summary>Headings are kept radians here, rather than converted inside every dependent helper.</summary>
	private double _facing, _pitch, _yaw;

	private Camera3D _camera = Camera3D.Default;
	private WorldRayCast _walls;

	public bool IsActive { get; private set; }
	public MouseLookSettings LookSettings { get; set; } = MouseLookSettings.Default;
	public Camera3D Camera => _camera;
	public double TargetDistance => _target;
	public double Distance => _distance;

	private float _presentedAlpha = 1f;
	private double _distance = InitialDistanceInUnits;
	private double _target = TargetDistanceInUnits;
	private double _distancePrevTick = InitialDistanceInUnits;

	private static readonly Vector3d[] BodyPoints = new Vector3d[] {
		new(-716.8, 716.8, 0), new(716.8, 716.8, 0), new(-716.8, -716.8, 0), new(716.8, -716.8, 0),
		new(-716.8, 716.8, 2662.4), new(716.8, 716.8, 2662.4), new(-716.8, -716.8, 2662.4), new(716.8, -716.8, 2662.4),
	};

	/// <summary>Takes hold of the camera at the look point the handover stamps.</summary>
	public void Begin(Vector3d look, Vector3d feet, float facing, WorldRayCast walls, bool death)
	{
		_death = death; _facing = facing;
		_pitch = 0; _yaw = 0;
		_distance = InitialDistanceInUnits;
		_target = TargetDistanceInUnits; _distancePrevTick = _distance;
		_walls = walls; _look = look; _lookPrevTick = look; _feet = feet;
		_hasTickPair = false; _presentedAlpha = 1f;
		IsActive = true;
		BuildCamera(_look, _distance);
	}

	/// <summary>Advances the eye one tick. <paramref name="look"/> is the body's eye.</summary>
	public void Tick(Vector3d look, Vector3d feet)
	{
		if (!IsActive) return;
		// On the first tick after Begin or Reset the previous look is the current one, so Present
		// has nothing stale to blend from.
		_lookPrevTick = _hasTickPair ? _look : look; _look = look; _feet = feet;
		_distancePrevTick = _distance; _hasTickPair = true;
		// The distance moves at most EaseInUnits per tick toward the target, so going from 1024 to
		// 10240 takes 27 ticks.
		_distance += Math.Clamp(_target - _distance, -EaseInUnits, EaseInUnits);
		if (_death) Collide();
		// The eye's stop in front of the wall is kept as the new distance, so the next tick eases out
		// from the wall and does not jump back to the target.
		if (BuildCamera(_look, _distance) is { } collided) _distance = Math.Max(0, collided - KeepOffInUnits);
	}

	/// <summary>Moves the eye to <paramref name="alpha"/> between the last two ticks.</summary>
	public void Present(float alpha)
	{
		if (!IsActive) return;
		_presentedAlpha = Math.Clamp(alpha, 0f, 1f);
		if (!_hasTickPair) { BuildCamera(_look, _distance); return; }
		// The distance is blended between ticks along with the look point, so the ease and a pull-in
		// from Collide show smoothly between frames.
		BuildCamera(Vector3d.Lerp(_lookPrevTick, _look, _presentedAlpha),
			_distancePrevTick + (_distance - _distancePrevTick) * _presentedAlpha);
	}

	/// <summary>Reads one game tick of mouse delta, then presents the same tick.</summary>
	public void Control(float mouseDeltaX, float mouseDeltaY)
	{
		if (!IsActive) return;
		if (_death)
		{
			_yaw += LookSettings.YawDelta(mouseDeltaX);
			// In death mode pitch ignores the invert setting and yaw turns the other way.
			_pitch = Math.Clamp(_pitch + (LookSettings with { InvertPitch = false }).PitchDelta(mouseDeltaY),
				-PitchLimit, PitchLimit);
		}
		else { _yaw -= LookSettings.YawDelta(mouseDeltaX); _pitch = Math.Clamp(_pitch + LookSettings.PitchDelta(mouseDeltaY),
			-PitchLimit, PitchLimit); }
		// This rebuilds at the last alpha so mouse look shows up at once, without waiting for the
		// next tick.
		Present(_presentedAlpha);
	}

	/// <summary>Stands the eye down. Back to the resting pose.</summary>
	public void Reset()
	{
		IsActive = false; _camera = Camera3D.Default; _walls = null;
		_hasTickPair = false; _presentedAlpha = 1f;
	}

	private Vector3d Back()
	{
		// Positive yaw turns the back to the player's left; pitch stays unity length.
		var heading = _facing + _yaw;
		var pitcher = Math.Cos(_pitch);
		// This is a unit vector for any heading and pitch, so multiplying by a distance gives an
		// offset in units.
		return new Vector3d(Math.Sin(heading) * pitcher, -Math.Cos(heading) * pitcher, Math.Sin(_pitch));
	}

	/// <summary>Traces four points around the eye from the look point: two either side and two
	/// across the backward line. A wall that faces a trace pulls the eye in front of it; once
	/// neither pair is crossed the target eases back out.</summary>
	private void Collide()
	{
		if (_walls is null) return;
		var backward = Back();
		var lateral = new Vector3d(Math.Cos(_facing + _yaw), Math.Sin(_facing + _yaw), 0);
		var across = Vector3d.Cross(backward, lateral).Normalized();
		// The frame grows with distance; at 10240 units each side sits about 4194 units from the
		// centre.
		var half = _distance * DeathFrameScale;
		var centre = _look + backward * _distance;
		var points = new Vector3d[] { centre - lateral * half, centre + lateral * half, centre + across * half, centre - across * half };
		bool left = true, right = true;
		double nearest = double.MaxValue;
		for (int i = 0; i < points.Length; i++)
		{
			var back = points[i] - _look;
			// Only a wall facing back toward the look point counts; a hit on a back face is
			// ignored.
			if (_walls(_look, points[i], out var hit) && back.X * hit.Normal.X + back.Y * hit.Normal.Y + back.Z * hit.Normal.Z < 0)
			{
				// The eye is pulled to 5% past the wall along the backward line and never nearer
				// than 4096 units, which is one metre.
				nearest = Math.Min(nearest, Math.Max(DeathNearestInUnits, Vector3d.Dot(hit.Position - _look, backward) * DeathPull));
				_distance = _target = nearest;
				// The first two points are the lateral pair and the last two are the across pair.
				if (i < 2) left = false; else right = false;
			}
		}
		// The target eases back out only when no point was blocked, and never past the full
		// distance.
		if (left && right) _target = Math.Min(TargetDistanceInUnits, _target + EaseInUnits);
	}

	private double? BuildCamera(Vector3d look, double target)
	{
		var back = Back();
		var eye = look + back * target;
		double? hidden = null;
		// The eye is moved in only when all eight body corners are cut off from it; a wall that
		// hides just part of the body leaves it in place.
		if (_walls is { } walls && walls(look, eye, out var stop) && IsBodyHidden(walls, eye))
		{
			var distance = Vector3d.Distance(look, stop.Position);
			// The eye stays 204.8 units in front of the hit and never passes behind the look
			// point.
			eye = look + back * Math.Max(0, distance - KeepOffInUnits);
			hidden = distance;
		}
		var ray = look - eye; var gap = ray.Length;
		// When the eye sits on the look point, pitch is zero so the arcsine never divides by zero.
		var yaw = (float)Math.Atan2(ray.X, ray.Y); var pitch = gap > 0 ? (float)Math.Asin(ray.Z / gap) : 0;
		// The eye is turned from world units into metres for the renderer.
		_camera = new Camera3D(eye / UnitsPerMetre, Camera3D.LookRotation(yaw, pitch));
		return hidden;
	}

	private bool IsBodyHidden(WorldRayCast walls, Vector3d eye)
	{
		foreach (var point in BodyPoints)
			if (!walls(_feet + point, eye, out _)) return false;
		return true;
	}
}
