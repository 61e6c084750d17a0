// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

namespace Silk.NET.OpenAL;

/// <summary>The layout of the samples handed to a buffer.</summary>
public enum BufferFormat
{
    Mono8 = 0x1100,
    Mono16 = 0x1101,
    Stereo8 = 0x1102,
    Stereo16 = 0x1103,
}

/// <summary>Integer properties set on a source.</summary>
public enum SourceInteger
{
    Buffer = 0x1009,
}

/// <summary>Boolean properties set on a source.</summary>
public enum SourceBoolean
{
    SourceRelative = 0x202,
    Looping = 0x1007,
}

/// <summary>Float properties set on a source.</summary>
public enum SourceFloat
{
    Pitch = 0x1003,
    Gain = 0x100A,
    ReferenceDistance = 0x1020,
    RolloffFactor = 0x1021,
    MaxDistance = 0x1023,
}

/// <summary>Three-float properties set on a source.</summary>
public enum SourceVector3
{
    Position = 0x1004,
    Velocity = 0x1006,
}

/// <summary>Integer properties read from a source.</summary>
public enum GetSourceInteger
{
    SourceState = 0x1010,
    BuffersQueued = 0x1015,
    BuffersProcessed = 0x1016,
}

/// <summary>What a source is doing, as <see cref="GetSourceInteger.SourceState"/> reads it.</summary>
public enum SourceState
{
    Initial = 0x1011,
    Playing = 0x1012,
    Paused = 0x1013,
    Stopped = 0x1014,
}

/// <summary>How a source's gain falls off with its distance from the listener.</summary>
public enum DistanceModel
{
    LinearDistanceClamped = 0xD004,
}
