namespace FentaTec.Presentation.Hud;

/// <summary>
/// How much of the player the typed local damage would take, for the player-as-target blast preview.
/// CE's <c>BlastRadiusRenderer</c> splits its ring into a safe segment up to the player's position and a
/// red segment beyond it: the player knows they will survive the blast only if they get clear. The
/// spans here are in the hud-pulse fraction space, which is the player's health fraction, so the bar
/// can lay them straight over itself without knowing the reference pool or the world distance.
/// </summary>
public static class HudBlastRisk
{
    /// <summary>The damage as a share of the player's reference pool (400 in OBL), clamped to 0–1; 0 while no pickup is being thrown.</summary>
    public static float Share { get; set; }

    /// <summary>
    /// The hud-pulse span the blast reaches, from its far edge down to the edge of the blast, as
    /// <c>from</c> never below zero. CE's safe/red split becomes this drawn on top of the safe part
    /// rather than in place of it: the player's remaining health still sits over the top of the strip,
    /// so colouring the part below the damage red would hide how close to death they are, which is
    /// the whole point of the cue.
    /// </summary>
    public static (float From, float To) Span(float health)
    {
        // Health outside 0–1 is clamped first, so the span always stays inside the bar even when
        // the caller passes an overheal or a negative value.
        var to = Math.Clamp(health, 0f, 1f);
        var share = Math.Clamp(Share, 0f, 1f);
        // No damage or no health gives an empty span at the health mark; otherwise the span runs
        // down from health by the share, e.g. health 0.6 and share 0.25 give (0.35, 0.6), and a
        // share past health stops at zero.
        return share <= 0f || to <= 0f ? (to, to) : (Math.Max(0f, to - share), to);
    }

    /// <summary>Whether the blast would take the rest of the player's health, where the span's bar blinks.</summary>
    /// <remarks>
    /// A damage that small lands in the reference frame as a near-empty bar and leaves no span to blink,
    /// so the lethal blink reads the unrounded share against the whole of the player's health instead.
    /// </remarks>
    public static bool IsLethal(float health) => Share > 0f && Share >= health - 1e-4f;

    /// <summary>The red span's alpha at <paramref name="seconds"/>, bright while lethal and fainter otherwise.</summary>
    public static float Pulse(double seconds, bool lethal)
    {
        // A lethal blast pulses faster than a survivable one, so the two cues differ in rhythm as
        // well as in brightness.
        var rate = lethal ? 7.0 : 4.0;
        // The sine is remapped to 0–1 and then to an alpha of 0.35–1, so the span never vanishes
        // entirely; at 4.0 one full cycle takes 0.5 s.
        return 0.35f + (0.65f * (float)(0.5 + (0.5 * Math.Sin(seconds * rate * Math.PI))));
    }
}
