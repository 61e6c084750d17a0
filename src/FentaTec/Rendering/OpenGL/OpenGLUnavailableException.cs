/*
 * Declares a sealed exception type with empty, message and message-plus-inner constructors, the
 * latter two passing their arguments to Exception.
 */
namespace FentaTec.Rendering.OpenGL;

public sealed class OpenGLUnavailableException : Exception
{
    public OpenGLUnavailableException()
    {
    }

    public OpenGLUnavailableException(string message)
        : base(message)
    {
    }

    public OpenGLUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
