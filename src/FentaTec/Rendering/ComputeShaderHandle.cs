/*
 * Wraps a compute shader program's numeric id in a value type, where id zero means no program,
 * which is what None and default both give; equality, hashing and the == and != operators all
 * compare the id alone.
 */
namespace FentaTec.Rendering;

/// <summary>
/// A handle to a compute shader program.
/// </summary>
public readonly struct ComputeShaderHandle : IEquatable<ComputeShaderHandle>
{
    public ComputeShaderHandle(uint id)
    {
        Id = id;
    }

    public uint Id { get; }

    public static ComputeShaderHandle None => default;

    public bool IsValid => Id != 0;

    public static bool operator ==(ComputeShaderHandle left, ComputeShaderHandle right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ComputeShaderHandle left, ComputeShaderHandle right)
    {
        return !left.Equals(right);
    }

    public bool Equals(ComputeShaderHandle other)
    {
        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        return obj is ComputeShaderHandle other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    public override string ToString()
    {
        // An invalid handle prints as Compute(none) rather than Compute(0).
        return IsValid ? $"Compute({Id})" : "Compute(none)";
    }
}
