namespace FentaTec.Rendering;

/// <summary>Access mode of an image binding for the next dispatch.</summary>
public enum ImageAccess
{
    /// <summary>
    /// Determines the barrier and access kind the backend records for the binding.
    /// </summary>
    Read = 0,
    Write = 1,
    ReadWrite = 2,
}
