using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Environment;

namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// Read and write the save-load image of a world object that trails no more state than the object itself: its position, its orientation, an identity scale, a zero
/// velocity and whether it is in the world.
/// </summary>
public static class Igi2ModelObjState
{
	/// <summary>Writes the model's spatial state as the caller supplies it.</summary>
	public static void Write(Igi2StateWriter writer, Vector3d position, IReadOnlyList<float> orientation, bool isInWorld = true)
	{
		// The field order here must match Read exactly, because the record carries no tags.
		ArgumentNullException.ThrowIfNull(writer);
		writer.Real64x3(position);
		writer.Real9(orientation);
		// A row-major 3×3 identity matrix, so a reload keeps the object at its original size.
		writer.Real9(Identity);        // No scale.
		writer.Real3(default);         // No velocity.
		writer.Int(isInWorld ? 1 : 0);
	}

	/// <summary>Reads the record back: the position, the orientation and whether the object is in the world.</summary>
	public static (Vector3d Position, float[] Orientation, bool IsInWorld) Read(Igi2StateReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		var position = reader.Real64x3();
		var orientation = reader.Real9();
		// The scale and velocity are still read so the reader moves past them, even though their
		// values are thrown away.
		reader.Real9();               // The scale, not used.
		reader.Real3();               // The velocity, likewise.
		return (position, orientation, reader.Int() != 0);
	}

	private static readonly float[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1];
}
