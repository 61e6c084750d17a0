namespace FentaTec.Presentation;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

/// <summary>One frame of everything the observer hands the weather presenter.</summary>
public readonly record struct WeatherFrame(Camera3D Camera, Matrix4f Projection, int ViewportHeight,
    WorldRayCast Ground, long Tick, float Blend = 1f);
