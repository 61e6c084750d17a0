using FentaTec.Core.Numerics;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Multiplayer;

/// <summary>
/// The IGI channels a command may raise above <see cref="PlayerInputFrame.Count"/>. Slots
/// 40–41 carry the view angles, 42–44 the eye's ray to the point the shooter aims at — the
/// game's iron-sights convergence — and 45–47 the iron-sights direction at the eye. Slot 48
/// carries the chosen weapon id plus one, zero when none is chosen.
/// </summary>
public static class Igi1Command
{
    /// <summary>
    /// Appended channels start right after the frame's own slots, so view angles sit at
    /// PlayerInputFrame.Count and Count + 1.
    /// </summary>
    private const int Look = PlayerInputFrame.SlotCount;
    /// <summary>
    /// Aim takes six slots after the two angles: three for the point, then three for the direction.
    /// </summary>
    private const int Aim = Look + 2;
    private const int Chosen = 48;

    /// <summary>How many channels an IGI command spans, last of the appended block.</summary>
    public const int ChannelCount = Chosen + 1;

    /// <summary>The longest aim ray a command may carry.</summary>
    public const double MaxAimReach = 14336.0;

    /// <summary>
    /// Packs a frame, the view angles, and — when known — the convergence point and the iron
    /// sights' direction, all for <paramref name="chosen"/> when it is non-negative.
    /// </summary>
    public static void Pack(in PlayerInputFrame frame, float yaw, float pitch,
        Span<float> channels, (Vector3d point, Vector3f direction)? aim = null, int chosen = -1)
    {
        frame.AsSpan().CopyTo(channels);
        channels[Look] = yaw;
        channels[Look + 1] = pitch;
        // With no aim, all six aim slots are zero, so UnpackAim rejects the zero direction's
        // length.
        var p = aim ?? (default, default);
        channels[Aim] = (float)p.Item1.X;
        channels[Aim + 1] = (float)p.Item1.Y;
        channels[Aim + 2] = (float)p.Item1.Z;
        channels[Aim + 3] = p.Item2.X;
        channels[Aim + 4] = p.Item2.Y;
        channels[Aim + 5] = p.Item2.Z;
        // A chosen id of -1 packs as zero, which UnpackChosen reads as none; id 4 packs as 5.
        channels[Chosen] = chosen + 1;
    }

    /// <summary>The chosen id a channel row carries, or <c>null</c> when it carries none.</summary>
    public static int? UnpackChosen(ReadOnlySpan<float> channels)
    {
        var value = channels[Chosen];
        // Accepts only finite values in 1 to 65536, so packed ids from 0 up to 65535 come back and
        // anything else yields null.
        return float.IsFinite(value) && value is >= 1f and <= 65536f
            ? (int)MathF.Round(value) - 1 : null;
    }

    /// <summary>The frame, view angles a command carries, the developers' slots blank.</summary>
    public static PlayerInputFrame Unpack(ReadOnlySpan<float> channels, out float yaw, out float pitch)
    {
        var frame = new PlayerInputFrame();
        // Only the frame's own slots are copied; the appended IGI channels stay out of the frame.
        channels[..Look].CopyTo(frame.AsSpan());
        PlayerInputFrame.ClearDeveloperSlots(frame.AsSpan());
        // Yaw is wrapped into about -π to π, so 7.0 radians comes back as roughly 0.717;
        // non-finite yaw becomes zero.
        yaw = float.IsFinite(channels[Look]) ? MathF.IEEERemainder(channels[Look], MathF.PI * 2f) : 0f;
        pitch = float.IsFinite(channels[Look + 1]) ? channels[Look + 1] : 0f;
        return frame;
    }

    /// <summary>
    /// The aim a command carries: the eye's ray to the convergence point, its length reduced
    /// to <see cref="MaxAimReach"/>, and the iron-sights direction normalised — <c>null</c>
    /// when the direction or the point is not usable.
    /// </summary>
    public static (Vector3d point, Vector3f direction)? UnpackAim(ReadOnlySpan<float> channels)
    {
        var direction = new Vector3f(channels[Aim + 3], channels[Aim + 4], channels[Aim + 5]);
        var length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
        // Rejects a direction far from unit length, including the all-zero one written when no aim
        // was packed, before it is normalised.
        if (!float.IsFinite(length) || length is < 0.5f or > 2f) return null;
        var point = new Vector3d(channels[Aim], channels[Aim + 1], channels[Aim + 2]);
        double reach = point.Length;
        if (!double.IsFinite(reach)) return null;
        // Scales the point back along its own ray, so a point 28672 away ends up at 14336 in the
        // same direction.
        if (reach > MaxAimReach) point *= MaxAimReach / reach;
        return (point, new Vector3f(direction.X / length, direction.Y / length, direction.Z / length));
    }
}
