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
