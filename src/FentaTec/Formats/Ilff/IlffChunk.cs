namespace FentaTec.Formats.Ilff;

using System;
using FentaTec.Core;

/// <summary>One direct child of an <see cref="IlffContainer"/>.</summary>
/// <remarks>The payload borrows the same buffer the container was read from; nothing is copied.</remarks>
public readonly struct IlffChunk : IEquatable<IlffChunk>
{
    /// <summary>The length of the shared chunk header: tag, size, alignment and next pointer.</summary>
    public const int HeaderSize = 16;

    internal IlffChunk(FourCc id, int size, int align, int next, int offsetInParent, ReadOnlyMemory<byte> payload, ReadOnlyMemory<byte> raw)
    {
        this.Id = id;
        this.Size = size;
        this.Align = align;
        this.Next = next;
        this.OffsetInParent = offsetInParent;
        this.Payload = payload;
        this.Raw = raw;
    }

    /// <summary>The chunk tag.</summary>
    public FourCc Id { get; }

    /// <summary>
    ///   The size field. For a nested <c>ILFF</c> this is its own <c>totalSize</c>, header
    ///   included; for an ordinary chunk it is the payload size alone.
    /// </summary>
    public int Size { get; }

    /// <summary>The alignment, in bytes.</summary>
    public int Align { get; }

    /// <summary>The stored next-sibling offset; zero on the last child.</summary>
    public int Next { get; }

    /// <summary>The byte offset of this chunk within its parent.</summary>
    public int OffsetInParent { get; }

    /// <summary>The payload. For a nested container this is its content, not the container.</summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>The whole chunk, header included.</summary>
    public ReadOnlyMemory<byte> Raw { get; }

    /// <summary>Whether this chunk is itself an <c>ILFF</c> container that can be opened.</summary>
    public bool IsContainer => this.Id == IlffTags.Ilff;

    /// <summary>Opens a nested container.</summary>
    /// <exception cref="IlffFormatException">This chunk is not a container, or the container is malformed.</exception>
    public IlffContainer AsContainer()
    {
        if (!this.IsContainer)
        {
            throw new IlffFormatException($"Chunk '{this.Id}' at offset {this.OffsetInParent} is not a nested ILFF container.");
        }

        // Raw is parsed again, so a nested container is validated only when it is opened, not
        // while its parent is read.
        return IlffContainer.Read(this.Raw);
    }

    public static bool operator ==(IlffChunk left, IlffChunk right) => left.Equals(right);
    public static bool operator !=(IlffChunk left, IlffChunk right) => !left.Equals(right);

    /// <summary>
    /// Payload equality compares the memory region, not its contents, and Raw is left out of the
    /// comparison.
    /// </summary>
    public bool Equals(IlffChunk other) => this.Id == other.Id
        && this.Size == other.Size
        && this.Align == other.Align
        && this.Next == other.Next
        && this.OffsetInParent == other.OffsetInParent
        && this.Payload.Equals(other.Payload);

    public override bool Equals(object? obj) => obj is IlffChunk other && this.Equals(other);

    /// <summary>
    /// Payload is left out of the hash; equal chunks still hash alike because every hashed field is
    /// also compared.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.Id, this.Size, this.Align, this.Next, this.OffsetInParent);

    public override string ToString() => $"{this.Id} size={this.Size} align={this.Align} @+{this.OffsetInParent}";
}
