/*
 * Holds a plane's mass, sleep speed and spin, a ten-float record and its wing surfaces as plain
 * settable values; Record starts as ten zeros and Surfaces starts empty.
 */
using System;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Native plane definition values.</summary>
public sealed class RetailPlaneDefinition
{
    public float Mass
    {
        get;
        set;
    }
    public float SleepSpeed
    {
        get;
        set;
    }
    public float SleepSpin
    {
        get;
        set;
    }
    public float[] Record
    {
        get;
        set;
    } = new float[10];
    public Wing[] Surfaces
    {
        get;
        set;
    } = Array.Empty<Wing>();
}
