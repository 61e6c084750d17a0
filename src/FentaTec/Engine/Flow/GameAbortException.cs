using System;

namespace FentaTec.Engine.Flow;

/// <summary>
/// Propagated out of the game loop when a task's command handler raises
/// <see cref="FlowEvent.Quit" />, abandoning the rest of the frame: the original's
/// <c>longjmp</c> back to <c>GameRunLoop</c>'s <c>setjmp</c>.
/// </summary>
public sealed class GameAbortException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GameAbortException"/> class for a user quit.
    /// </summary>
    public GameAbortException()
        : this(FlowEvent.Quit)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GameAbortException"/> class naming the flow
    /// event that raised it.
    /// </summary>
    /// <param name="cause">The flow event that abandoned the frame.</param>
    public GameAbortException(FlowEvent cause)
        : base($"The frame was aborted by the flow event {cause}.")
    {
        // Cause lets a catcher tell which flow event abandoned the frame; the shown catch in
        // GameLoop only logs it.
        Cause = cause;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GameAbortException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public GameAbortException(string message)
        : base(message)
    {
        // Constructors that take only a message default Cause to Quit, matching the parameterless
        // one.
        Cause = FlowEvent.Quit;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GameAbortException"/> class with a specified error message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public GameAbortException(string message, Exception innerException)
        : base(message, innerException)
    {
        // Same default as above: wrapping an inner exception does not change the cause away from
        // Quit.
        Cause = FlowEvent.Quit;
    }

    /// <summary>
    /// Gets the flow event that abandoned the frame.
    /// </summary>
    public FlowEvent Cause { get; }
}
