/*
 * A 4x4 float matrix stored row-major in a sixteen-element inline array.
 */
using System.Runtime.CompilerServices;

namespace FentaTec.Rendering.Streamline;

[InlineArray(16)]
internal struct SlFloat4x4
{
    private float _element;

    /// <summary>
    /// The index is row * 4 + column, so (2, 1) is element 9. Row and column must each stay within
    /// 0..3.
    /// </summary>
    public readonly float Get(int row, int column) => this[row * 4 + column];

    public void Set(int row, int column, float value) => this[row * 4 + column] = value;
}
