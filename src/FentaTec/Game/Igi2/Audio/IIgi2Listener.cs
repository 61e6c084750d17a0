using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Audio;

/// <summary>The listener the audio positioner last read.</summary>
public interface IIgi2Listener
{
    /// <summary>Where the listener stands.</summary>
    Vector3d Position { get; }

    /// <summary>Whether the listener is indoors.</summary>
    bool IsInside { get; }
}
