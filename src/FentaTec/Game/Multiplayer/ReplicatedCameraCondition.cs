namespace FentaTec.Game.Multiplayer;

/// <summary>
/// A security camera's state as a replicated camera carries it; the flags fill one byte.
/// </summary>
[Flags]
public enum ReplicatedCameraCondition : byte
{
    None = 0,
    Powered = 1 << 0,
    Active = 1 << 1,
    Exploded = 1 << 2,
    Detection = 1 << 3,
    LastDetection = 1 << 4,
    /// <summary>The camera beeps at something it sees.</summary>
    Seeing = 1 << 5,
    /// <summary>What the camera sees is a body.</summary>
    Body = 1 << 6,
    Moving = 1 << 7,
}
