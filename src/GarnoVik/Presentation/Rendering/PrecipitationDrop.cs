/*
 * Mutable state for one precipitation drop: its current and previous position, velocity, wind and
 * drift, gravity and terminal speed, life and age, seed, scale and an integer cell.
 */
using GarnoVik.Core.Numerics;

namespace GarnoVik.Presentation.Rendering;

internal struct PrecipitationDrop
{
    public Vector3d Position;
    public Vector3d Previous;
    public Vector3f Velocity;
    public float WindX;
    public float WindY;
    public float DriftX;
    public float DriftY;
    public float DriftZ;
    public float Gravity;
    public float Terminal;
    public float Life;
    public float Age;
    public float Seed;
    public float Scale;
    public int Cell;
}
