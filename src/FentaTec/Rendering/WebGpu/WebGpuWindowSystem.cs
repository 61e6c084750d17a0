/*
 * Lists the native window systems a WebGPU surface can target, with fixed numbers.
 */
namespace FentaTec.Rendering.WebGpu;

public enum WebGpuWindowSystem
{
    Win32 = 0,
    Xlib = 1,
    Wayland = 2,
    Metal = 3,
    Canvas = 4
}
