using System;

namespace FentaTec.Rendering;

/// <summary>
/// Opaque handle to a GPU storage buffer. A storage buffer is read and
/// written by shaders at random addresses, unlike a vertex or index buffer.
/// The voxel tracer serialises its scene through one.
/// </summary>
public readonly struct StorageBufferHandle : IEquatable<StorageBufferHandle>
{
    public StorageBufferHandle(uint id)
    {
        Id = id;
    }

    /// <summary>
    /// Zero is reserved for no buffer, so a default struct is always invalid.
    /// </summary>
    public uint Id { get; }

    /// <summary>The handle that rejects as "nothing".</summary>
    public static StorageBufferHandle None => default;

    /// <summary>Whether the handle names a live storage buffer.</summary>
    public bool IsValid => Id != 0;

    public static bool operator ==(StorageBufferHandle left, StorageBufferHandle right)
        => left.Equals(right);

    public static bool operator !=(StorageBufferHandle left, StorageBufferHandle right)
        => !left.Equals(right);

    /// <inheritdoc/>
    public bool Equals(StorageBufferHandle other) => Id == other.Id;

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => obj is StorageBufferHandle other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => Id.GetHashCode();

    /// <inheritdoc/>
    public override string ToString()
        => IsValid ? $"Storage({Id})" : "Storage(none)";
}
