using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FentaTec.UI.Layout;

/// <summary>Per-side inset amounts in design pixels (or any uniform unit the caller scales by).</summary>
public readonly record struct Thickness(float Left, float Top, float Right, float Bottom)
{
    /// <summary>Uniform thickness on all four sides.</summary>
    public Thickness(float all) : this(all, all, all, all)
    {
    }

    /// <summary>Symmetric thickness: <paramref name="horizontal"/> on the left/right, <paramref name="vertical"/> on top/bottom.</summary>
    public Thickness(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical)
    {
    }

    /// <summary>No inset.</summary>
    public static Thickness Zero => default;

    /// <summary>Total horizontal inset (<see cref="Left"/> + <see cref="Right"/>).</summary>
    public float Horizontal => Left + Right;

    /// <summary>Total vertical inset (<see cref="Top"/> + <see cref="Bottom"/>).</summary>
    public float Vertical => Top + Bottom;

    /// <summary>Returns this thickness with every side multiplied by <paramref name="factor"/> (e.g. a display scale).</summary>
    public Thickness Scale(float factor) => new(Left * factor, Top * factor, Right * factor, Bottom * factor);
}
