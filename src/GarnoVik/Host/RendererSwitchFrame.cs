/*
 * Frame of BGRA32 pixels with its size; record equality compares the Pixels array by reference.
 */
using GarnoVik.Core.Graphics;
namespace GarnoVik.Host;

public sealed record RendererSwitchFrame(int Width, int Height, Bgra32[] Pixels);
