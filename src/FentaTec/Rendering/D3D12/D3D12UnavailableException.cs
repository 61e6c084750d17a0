namespace FentaTec.Rendering.D3D12;

/// <summary>Thrown when Direct3D 12 cannot be loaded or used on this machine.</summary>
public sealed class D3D12UnavailableException : System.Exception
{
    /// <summary>Initialises a new instance of the <see cref="D3D12UnavailableException"/> class.</summary>
    public D3D12UnavailableException() { }

    /// <summary>Initialises a new instance of the <see cref="D3D12UnavailableException"/> class with a message.</summary>
    /// <param name="message">The message.</param>
    public D3D12UnavailableException(string message) : base(message) { }

    /// <summary>Initialises a new instance of the <see cref="D3D12UnavailableException"/> class with a message and inner exception.</summary>
    /// <param name="message">The message.</param>
    /// <param name="inner">The inner exception.</param>
    public D3D12UnavailableException(string message, System.Exception inner) : base(message, inner) { }
}
