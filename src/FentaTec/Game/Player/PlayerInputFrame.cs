/*
 * Holds one tick of raw input as 40 floats, one per PlayerInputSlot. They are stored inline
 * through an inline array, so a frame copies by value with no heap allocation. Buttons and axes
 * share this storage, and a slot counts as set whenever its value is nonzero. Equality and hashing
 * walk all 40 slots, so two frames are equal only if every slot matches under float comparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Player;

public struct PlayerInputFrame : IEquatable<PlayerInputFrame>
{
    public const int SlotCount = 40;
    /// <summary>
    /// 40 slots of 4 bytes each gives 160 bytes.
    /// </summary>
    public const int SizeInBytes = SlotCount * sizeof(float);
    public const int MaximumRecordedFrames = 9000;
    public const float MinimumSensitivity = 0.05f;
    public const float MaximumSensitivity = 1f;

    /// <summary>
    /// InlineArray repeats _element0 SlotCount times inside the struct; the one declared field is
    /// all the attribute needs.
    /// </summary>
    [InlineArray(SlotCount)]
    private struct SlotArray
    {
        private float _element0;
    }

    private SlotArray _slots;

    /// <summary>
    /// Goes through the span, so a slot outside 0 to 39 throws IndexOutOfRangeException.
    /// </summary>
    public float this[int slot]
    {
        get => AsSpan()[slot];
        set => AsSpan()[slot] = value;
    }

    public float LookX { get => this[(int)PlayerInputSlot.LookX]; set => this[(int)PlayerInputSlot.LookX] = value; }
    public float LookY { get => this[(int)PlayerInputSlot.LookY]; set => this[(int)PlayerInputSlot.LookY] = value; }

    /// <summary>
    /// UnscopedRef lets the span point into this frame's own storage. Writes through it change that
    /// frame variable in place, so the span must not outlive it.
    /// </summary>
    [UnscopedRef]
    public Span<float> AsSpan() => _slots;

    /// <summary>
    /// Any nonzero value counts, including negative axis values and NaN.
    /// </summary>
    public readonly bool IsSet(PlayerInputSlot slot) => _slots[(int)slot] != 0f;

    /// <summary>
    /// Blanks the developers' slots of a frame's <paramref name="slots"/> (the numpad debug keys and the
    /// fly toggle), so a frame that came from elsewhere cannot work them.
    /// </summary>
    public static void ClearDeveloperSlots(Span<float> slots)
    {
        slots[(int)PlayerInputSlot.DebugNumpadPlusHeld] = 0f;
        slots[(int)PlayerInputSlot.DebugNumpadMinusHeld] = 0f;
        slots[(int)PlayerInputSlot.DebugNumpadEnterPressed] = 0f;
        slots[(int)PlayerInputSlot.DebugNumpadStarPressed] = 0f;
        slots[(int)PlayerInputSlot.DebugFlyPressed] = 0f;
    }

    /// <summary>
    /// The array must hold exactly SlotCount entries, and index i becomes slot i. The values are
    /// copied, so later changes to the array do not reach the frame.
    /// </summary>
    public static PlayerInputFrame FromSlots(params float[] slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        if (slots.Length != SlotCount)
            throw new ArgumentException($"A frame has exactly {SlotCount} slots.", nameof(slots));

        PlayerInputFrame frame = default;
        slots.CopyTo(frame.AsSpan());

        return frame;
    }

    /// <summary>
    /// The negated &gt;= sends NaN to the minimum as well as anything below it. Example: 0.01 gives
    /// 0.05, 2 gives 1, and 0.5 stays 0.5.
    /// </summary>
    public static float ClampSensitivity(float sensitivity) =>
        !(sensitivity >= MinimumSensitivity) ? MinimumSensitivity :
        sensitivity > MaximumSensitivity ? MaximumSensitivity :
        sensitivity;

    public readonly bool Equals(PlayerInputFrame other)
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            if (_slots[slot] != other._slots[slot]) return false;
        }

        return true;
    }

    public override readonly bool Equals(object? obj) => obj is PlayerInputFrame frame && Equals(frame);

    public override readonly int GetHashCode()
    {
        var hash = new HashCode();
        for (var slot = 0; slot < SlotCount; slot++) hash.Add(_slots[slot]);
        return hash.ToHashCode();
    }

    public static bool operator ==(PlayerInputFrame left, PlayerInputFrame right) => left.Equals(right);
    public static bool operator !=(PlayerInputFrame left, PlayerInputFrame right) => !left.Equals(right);
}
