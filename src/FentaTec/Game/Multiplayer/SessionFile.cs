namespace FentaTec.Game.Multiplayer;

/// <summary>A listed file: its relative path, size and SHA-256 hash.</summary>
public sealed record SessionFile(string Path, long Size, byte[] Hash)
{
    /// <summary>Whether the bytes have this file's size and hash.</summary>
    public bool Matches(ReadOnlySpan<byte> data) =>
        data.Length == Size && System.Security.Cryptography.SHA256.HashData(data).AsSpan().SequenceEqual(Hash);
}

/// <summary>One contiguous run of a file, in bytes.</summary>
public sealed record FilePiece(string Map, int Index, long Offset, byte[] Data);
