namespace FentaTec.Game.Ai;

/// <summary>
/// An AI's view cone.
/// <para>
/// <b>Units.</b> Angles are radians, as <see cref="AiVision.AngleFromForward"/> measures them, so
/// <see cref="Alpha"/> and <see cref="Gamma"/> are radians wherever a script gave degrees. Distances are game
/// units, <b>4096 to the metre</b>.
/// </para>
/// </summary>
/// <param name="Alpha">The half-angle out of the pitch plane, in radians.</param>
/// <param name="Gamma">The half-angle around the vertical, in radians.</param>
/// <param name="Length">The primary range, in game units.</param>
/// <param name="AlarmLength">The range once the AI's alarm is active, in game units.</param>
public readonly record struct AiViewCone(
    double Alpha,
    double Gamma,
    double Length,
    double AlarmLength)
{
    /// <summary>
    /// Game units to the metre: one unit is about a quarter of a millimetre.
    /// </summary>
    public const double UnitsPerMetre = 4096.0;

    /// <summary>
    /// The multiplication that turns a degree the script handed over into the radian
    /// <see cref="Alpha"/> and <see cref="Gamma"/> carry.
    /// </summary>
    public const float DegreesToRadians = MathF.PI / 180.0f;

    /// <summary>
    /// The primary cone an actor starts with, before its script sets one: no range, so it sees
    /// nothing until the script's SetViewCone calls give it angles and lengths.
    /// </summary>
    public static AiViewCone DefaultPrimary { get; } = new(0.0, 0.0, 0.0, 0.0);

    /// <summary>
    /// The secondary cone an actor starts with: like <see cref="DefaultPrimary"/>, no range until
    /// the script sets one.
    /// </summary>
    public static AiViewCone DefaultSecondary { get; } = new(0.0, 0.0, 0.0, 0.0);

    /// <summary>
    /// Gets the range in force for one alarm state.
    /// </summary>
    public double RangeAt(bool alerted) => alerted ? AlarmLength : Length;

    /// <summary>
    /// A script's metres for the primary range: <c>metres × 4096</c>. The alarm range is raised where needed so
    /// it is never the shorter of the two.
    /// </summary>
    public AiViewCone WithLengthInMetres(double metres)
    {
        double length = metres * UnitsPerMetre;
        // The alarm range never ends up shorter than the primary range. For example, 10 m gives
        // 40960 units and lifts an alarm range of 20480 to 40960.
        return this with { Length = length, AlarmLength = Math.Max(length, AlarmLength) };
    }

    /// <summary>
    /// A script's metres for the alarm range: <c>metres × 4096</c>, taken as given.
    /// </summary>
    public AiViewCone WithAlarmLengthInMetres(double metres) =>
        this with { AlarmLength = metres * UnitsPerMetre };

    /// <summary>
    /// A script's degrees for the pitch half-angle.
    /// </summary>
    public AiViewCone WithAlphaInDegrees(double degrees) =>
        this with { Alpha = degrees * DegreesToRadians };

    /// <summary>
    /// A script's degrees for the horizontal half-angle.
    /// </summary>
    public AiViewCone WithGammaInDegrees(double degrees) =>
        this with { Gamma = degrees * DegreesToRadians };
}
