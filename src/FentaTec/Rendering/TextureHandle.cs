/*
 * Wraps a renderer texture id in a value type whose equality, hashing and text form all go by Id
 * alone, so two handles with the same id are interchangeable.
 */
namespace FentaTec.Rendering;

/// <summary>
/// Opaque reference to a renderer-owned texture object; zero is the null sentinel.
/// </summary>
public readonly struct TextureHandle : IEquatable<TextureHandle>
{
    public TextureHandle(uint id)
    {
        Id = id;
    }

    public uint Id { get; }

    /// <summary>
    /// default leaves Id at zero, so None equals new TextureHandle(0u) and any unset handle, and
    /// IsValid is false for all of them.
    /// </summary>
    public static TextureHandle None => default;

    public bool IsValid => Id != 0u;

    public static bool operator ==(TextureHandle left, TextureHandle right) => left.Equals(right);
    public static bool operator !=(TextureHandle left, TextureHandle right) => !left.Equals(right);
    public bool Equals(TextureHandle other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is TextureHandle handle && Equals(handle);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => IsValid ? $"Texture({Id})" : "Texture(none)";
}
