/*
 * Signals failures of the graphics device, optionally wrapping the exception that caused them.
 */
namespace FentaTec.Rendering;

public sealed class GraphicsDeviceException : Exception
{
    public GraphicsDeviceException()
    {
    }

    public GraphicsDeviceException(string message)
        : base(message)
    {
    }

    public GraphicsDeviceException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
