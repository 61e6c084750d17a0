namespace FentaTec.Presentation;

using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

/// <summary>What the water presenter needs for one frame: the Core camera, the projection the companion gave THIS viewport, and a clock.</summary>
public readonly record struct WaterFrame(Camera3D Camera, Matrix4f Projection, double Seconds);
