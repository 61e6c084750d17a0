using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Physics;

public sealed record VehicleTypeDefinition(float MaxSpeed, float MaxDeltaAlpha, float DeltaAlphaInertia,
	float MaxDeltaBeta, float DeltaBetaInertia, float MaxDeltaGamma, float DeltaGammaInertia, float MaxThrust,
	float ThrustInertia, float ThrustStartStopInertia, IReadOnlyList<Wing> Wings, float ViewconeLength,
	float ViewconeAlpha, float ViewconeGamma)
{
	/// <summary>
	/// Upper bound on wings per vehicle type.
	/// </summary>
	public const int MaxWings = 8;

	/// <summary>
	/// Reads a vehicle type from <paramref name="arguments"/> at <paramref name="next"/> and advances
	/// past it: the ten handling values, the wing count and each wing (area, position, normal), then
	/// the view cone's length, alpha and gamma. Positions come in metres and are held in world units
	/// (metres × 4096, at <typeparamref name="TFpu"/> precision); a count above
	/// <see cref="MaxWings"/> reads only the first eight wings.
	/// </summary>
	public static VehicleTypeDefinition Parse<TFpu>(IReadOnlyList<QvmValue> arguments, ref int next)
		where TFpu : struct, IX87<TFpu>
	{
		ArgumentNullException.ThrowIfNull(arguments);
		float maxSpeed = Single(arguments, ref next);
		float maxDeltaAlpha = Single(arguments, ref next);
		float deltaAlphaInertia = Single(arguments, ref next);
		float maxDeltaBeta = Single(arguments, ref next);
		float deltaBetaInertia = Single(arguments, ref next);
		float maxDeltaGamma = Single(arguments, ref next);
		float deltaGammaInertia = Single(arguments, ref next);
		float maxThrust = Single(arguments, ref next);
		float thrustInertia = Single(arguments, ref next);
		float thrustStartStopInertia = Single(arguments, ref next);
		var wings = new Wing[Math.Clamp(Int(arguments, ref next), 0, MaxWings)];
		for (int i = 0; i < wings.Length; i++)
		{
			float area = Single(arguments, ref next);
			var position = new Vector3f(Units<TFpu>(Single(arguments, ref next)),
				Units<TFpu>(Single(arguments, ref next)), Units<TFpu>(Single(arguments, ref next)));
			var normal = new Vector3f(Single(arguments, ref next), Single(arguments, ref next),
				Single(arguments, ref next));
			wings[i] = new Wing(area, position, normal);
		}

		float viewconeLength = Single(arguments, ref next);
		float viewconeAlpha = Single(arguments, ref next);
		float viewconeGamma = Single(arguments, ref next);
		return new VehicleTypeDefinition(maxSpeed, maxDeltaAlpha, deltaAlphaInertia, maxDeltaBeta,
			deltaBetaInertia, maxDeltaGamma, deltaGammaInertia, maxThrust, thrustInertia,
			thrustStartStopInertia, wings, viewconeLength, viewconeAlpha, viewconeGamma);
	}

	/// <summary>A script's metres in world units, 4096 to the metre.</summary>
	public static float Units<TFpu>(float metres) where TFpu : struct, IX87<TFpu>
		=> ((TFpu)metres * (TFpu)4096f).F;

	public static float Single(IReadOnlyList<QvmValue> arguments, ref int next)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		// Reads the argument at next and advances next past it; once arguments run out it returns
		// 0 and leaves next unchanged, so missing trailing script arguments fall back to defaults.
		return next < arguments.Count ? arguments[next++].ToSingle() : 0.0F;
	}

	public static int Int(IReadOnlyList<QvmValue> arguments, ref int next)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		return next < arguments.Count ? arguments[next++].ToInt32() : 0;
	}

	public static string Text(IReadOnlyList<QvmValue> arguments, ref int next)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		return next < arguments.Count ? arguments[next++].ToText() : string.Empty;
	}
}

public readonly record struct Wing(float Area, Vector3f Position, Vector3f Normal);

public readonly record struct CarWheelTypeDefinition(bool IsSteering, bool IsEngine, float MaxAngle,
	int ContactPoint, float MaxSpringDistance, float SpringStiffness)
{
	/// <summary>
	/// A negative ContactPoint means the wheel has no contact point.
	/// </summary>
	public bool HasContactPoint => ContactPoint >= 0;
	/// <summary>
	/// Converts degrees to radians, e.g. MaxAngle 30 gives about 0.5236.
	/// </summary>
	public float MaxAngleRadians => MaxAngle * (MathF.PI / 180.0F);
}
