using System;

namespace FentaTec.Game.Weapons;

/// <summary>
/// The status screen's layout on the game's own artwork and words — every sprite it blits is a frame
/// of <c>LOCAL:screens/game/status/status.res</c>, the texts its strings, and the only figures computed
/// here are their arrangement.
/// </summary>
public static class StatusScreenLayout
{
    /// <summary>The id prefix an <c>iTexture</c> resource forward spells for these screens' artwork.</summary>
    public const string ResourcePrefix = "STATUSSCREEN:";

    /// <summary>Where the engine's status screens store their sprites (<c>hui_res_globals.cpp</c>).</summary>
    public const string ResourceRoot = "LOCAL:screens/game/status/";

    /// <summary>The archive those sprites come out of.</summary>
    public const string Archive = "LOCAL:screens/game/status/status.res";

    /// <summary>The crosshair.</summary>
    public const string CrosshairSprite = "cross.spr";

    /// <summary>The MAG window.</summary>
    public const string MagazineSprite = "clip20.spr";

    /// <summary>The shotgun's BARREL window.</summary>
    public const string BarrelSprite = "barrel6.spr";

    /// <summary>The shotgun's ROUNDS window.</summary>
    public const string ShellSprite = "shell7.spr";

    /// <summary>The rocket launcher's ROUNDS display and count bar.</summary>
    public const string RocketSprite = "rocket.spr";

    public const string M16AlternativeSprite = "M16_alternative.spr";

    public const string LadderActionSprite = "a_ladder.spr";

    public const string WireActionSprite = "a_wire.spr";

    public const string FenceActionSprite = "a_fence.spr";

    public const string DoorActionSprite = "a_door.spr";

    public const string SwitchActionSprite = "action_pressbutton.spr";

    /// <summary>Where each action icon sits down the screen, as a fraction of its height.</summary>
    public const float ActionIconYFraction = 0.875f;

    /// <summary>The pulse's phase step a tick — the cycle runs from 0 to 2.</summary>
    public const float ActionPulseStep = 1.0f / 15.0f;

    /// <summary>The MAG window's last frame: frame 0 for a full clip, this one for an empty clip.</summary>
    public const int MagazineFrames = 60;

    /// <summary>The timer's right edge, as a fraction of the screen width.</summary>
    public const float RightMarginFraction = 0.984375f;

    /// <summary>The timer's baseline, as a fraction of the screen height.</summary>
    public const float BaselineFraction = 0.8958333f;

    /// <summary>Where the health bar's frame draws from across, as a fraction of the screen width.</summary>
    public const float HealthAnchorXFraction = 0.0625f;

    /// <summary>Where the health bar's frame draws from down, as a fraction of the screen height.</summary>
    public const float HealthAnchorYFraction = 0.8958333f;

    /// <summary>How far the health bar's foreground sits inside its background.</summary>
    public const float HealthForegroundInset = 2.0f;

    public const string HealthBackgroundSprite = "powerbarbackground.spr";

    public const string HealthForegroundSprite = "powerbar.spr";

    /// <summary>Where the countdown draws across, as a fraction of the screen width.</summary>
    public const float TimerXFraction = 0.8125f;

    /// <summary>Where the countdown draws down, as a fraction of the screen height.</summary>
    public const float TimerYFraction = 0.041666668f;

    public const float NameGap = 2.0f;

    public const float IconGap = 2.0f;

    public const float AmmoDrop = 4.0f;

    public const float AmmoInset = 4.0f;

    public const float MagazineGap = 8.0f;

    public const float UnderlineNamePadding = 3.0f;

    /// <summary>The widest a centred two-line message wraps (<c>SetTextMaximumDimensions</c>).</summary>
    public const float MessageWrapWidth = 229.0f;

    /// <summary>Where the line is drawn across, as a fraction of the screen width.</summary>
    public const float MessageLeftFraction = 0.015625f;

    /// <summary>Where the line is drawn down, as a fraction of the screen height.</summary>
    public const float MessageTopFraction = 0.020833334f;

    /// <summary>Where the subtitle is drawn down, as a fraction of the screen height.</summary>
    public const float SubtitleYFraction = 0.8645833f;

    /// <summary>The distance between two lines in the stack.</summary>
    public const float MessageStep = 42.0f;

    /// <summary>The message's background panel: 235 wide around the line's centre.</summary>
    public const float MessagePanelHalfWidth = 117.5f;

    /// <summary>Its height.</summary>
    public const float MessagePanelHeight = 37.0f;

    /// <summary>How far the message's text sits inside its panel.</summary>
    public const float MessageTextInset = 3.0f;

    /// <summary>How far the message's text sits below the panel's top.</summary>
    public const float MessageTextDrop = 2.0f;

    /// <summary>The panel's alpha at its most opaque, as a message appears.</summary>
    public const float MessagePanelPeakAlpha = 0.75f;

    /// <summary>The panel's alpha once its line has opened (<c>message_panel_side_alpha</c>).</summary>
    public const float MessagePanelRestAlpha = 0.15f;

    /// <summary>Frames from a message's appearance to the end of its opening.</summary>
    public const int MessageOpenTicks = 9;

    /// <summary>The widest a subtitle wraps, as a fraction of the screen width.</summary>
    public const float SubtitleWrapFraction = 0.96875f;

    /// <summary>How much of its height a line opens a frame.</summary>
    public const float MessageHeightOpenStep = 0.5f;

    /// <summary>How much of its width a line opens a frame.</summary>
    public const float MessageWidthOpenStep = 1.0f / 7.0f;

    /// <summary>The interaction bar's background: left, top, width and height on the screen.</summary>
    public static (float X, float Y, float Width, float Height) InteractionBackground(int screenWidth, int screenHeight) =>
        (screenWidth * 0.3125f, screenHeight * 0.8333333f, screenWidth * 0.375f, screenHeight * 0.01875f);

    /// <summary>The interaction bar's fill for a progress from 0 to 1: left, top, width and height on the screen.</summary>
    public static (float X, float Y, float Width, float Height) InteractionFill(int screenWidth, int screenHeight, float progress) =>
        (screenWidth * 0.315625f, screenHeight * 0.8375f, screenWidth * 0.36875f * Math.Clamp(progress, 0.0f, 1.0f), screenHeight * 0.010416667f);

    /// <summary>The underline's colour and alpha.</summary>
    public static (float R, float G, float B, float A) UnderlineColour => (0.0f, 0.9f, 0.0f, 0.5f);

    /// <summary>The message text's colour.</summary>
    public static (float R, float G, float B) MessageColour => (0.0f, 120.0f, 0.0f);

    /// <summary>
    /// The line's height and width at the display frame they're shown from — the height opens by a
    /// half a frame, the width by a seventh a frame from the second frame on, both settling at 1.0.
    /// </summary>
    public static float MessageHeightScale(int displayFrame) => Math.Clamp(displayFrame * 0.5f, 0.0f, 1.0f);

    /// <summary>See <see cref="MessageHeightScale"/>.</summary>
    public static float MessageWidthScale(int displayFrame) =>
        Math.Clamp((displayFrame - 2) * MessageWidthOpenStep, 0.0f, 1.0f);

    /// <summary>
    /// The panel's alpha, fading toward <see cref="MessagePanelRestAlpha"/> until the opening completes.
    /// </summary>
    public static float MessagePanelAlpha(int displayFrame) =>
        Math.Max(0, (MessageOpenTicks - displayFrame) / (float)MessageOpenTicks)
            * (MessagePanelPeakAlpha - MessagePanelRestAlpha) + MessagePanelRestAlpha;

    /// <summary>The line's left edge on the screen — see <see cref="MessageLeftFraction"/>.</summary>
    public static float MessageLeft(int screenWidth) => screenWidth * MessageLeftFraction;

    /// <summary>The stack's top edge on the screen — see <see cref="MessageTopFraction"/>.</summary>
    public static float MessageTop(int screenHeight) => screenHeight * MessageTopFraction;

    /// <summary>Where the subtitle is drawn — see <see cref="SubtitleYFraction"/>.</summary>
    public static float SubtitleY(int screenHeight) => screenHeight * SubtitleYFraction;

    /// <summary>The “TIME” readout's screen edge (<c>CYTimer::DrawTime</c>): its right edge.</summary>
    public static float RightMargin(int screenWidth) => screenWidth * RightMarginFraction;

    /// <summary>The “TIME” readout's baseline (<c>CYTimer::DrawTime</c>).</summary>
    public static float Baseline(int screenHeight) => screenHeight * BaselineFraction;

    /// <summary>Where the health/stamina bar's frame draws from, as fractions of the screen.</summary>
    public static (float X, float Y) HealthAnchor(int screenWidth, int screenHeight) =>
        (screenWidth * HealthAnchorXFraction, screenHeight * HealthAnchorYFraction);

    /// <summary>
    /// Where the countdown draws (<c>CYTimer::DrawTime</c> via <c>CYTimer::DrawGUI</c>): thirteen
    /// sixteenths across the screen and a twenty-fourth down.
    /// </summary>
    public static (float X, float Y) TimerPosition(int screenWidth, int screenHeight) =>
        (screenWidth * TimerXFraction, screenHeight * TimerYFraction);

    /// <summary>
    /// What the countdown shows at a tick count: the whole minutes and seconds left at 30 ticks a
    /// second, each unit singular for one.
    /// </summary>
    public static string TimerText(int remainingTicks)
    {
        // At 30 ticks a second, and with negative counts shown as zero. For example, 5430 ticks is
        // 181 seconds, which shows as 3 minutes and 1 second.
        int total = Math.Max(0, remainingTicks) / 30;
        // MagazineFrames is 60 here, so this splits the seconds into whole minutes and leftover
        // seconds.
        int minutes = total / MagazineFrames;
        int seconds = total % MagazineFrames;
        // Only exactly one drops the "s", so zero reads "0 minutes".
        string minuteEnd = minutes == 1 ? string.Empty : "s";
        string secondEnd = seconds == 1 ? string.Empty : "s";
        // The invariant culture keeps the digits the same in every locale.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Time Left: {minutes} minute{minuteEnd}, {seconds} second{secondEnd}");
    }

    /// <summary>
    /// Where the sprite sits: centred on the screen with the sprite's half width and half height
    /// truncated to whole pixels (<c>HUDPlaceSprite</c>).
    /// </summary>
    public static (float X, float Y) Crosshair(int screenWidth, int screenHeight, float spriteWidth, float spriteHeight) =>
        (screenWidth * 0.5f - (int)(spriteWidth * 0.5f), screenHeight * 0.5f - (int)(spriteHeight * 0.5f));

    /// <summary>Where an action's icon sits — <see cref="Crosshair"/>'s placement at the bar's height.</summary>
    public static (float X, float Y) ActionIcon(
        int screenWidth,
        int screenHeight,
        float spriteWidth,
        float spriteHeight) =>
        (screenWidth * 0.5f - (int)(spriteWidth * 0.5f), screenHeight * ActionIconYFraction - (int)(spriteHeight * 0.5f));

    /// <summary>
    /// The pulse's opacity at a phase in its 0-to-2 cycle (<c>itemize_health_hud</c>): it rises from
    /// rest to full and back over the cycle.
    /// </summary>
    public static float ActionIconAlpha(float phase) => (phase >= 1.0f ? 2.0f - phase : phase) * 0.7f + 0.3f;

    /// <summary>
    /// The magazine window's frame for the rounds left in the clip
    /// (<c>HDG_DisplayMovingTextureProgressMap</c> in <c>UpdateFrames</c>): 0 for a full clip, 60 for an
    /// empty one, clamped the way the display does — unknown clip sizes show the last frame.
    /// </summary>
    public static int MagazineFrame(int roundsInClip, int roundsPerClip)
    {
        // A clip size of zero or less would divide by zero, so the empty frame is shown instead.
        if (roundsPerClip <= 0)
        {
            return MagazineFrames;
        }

        // For 15 of 30 rounds this gives 60 - 30 = 30. Integer division rounds down the full
        // share, so a part-empty clip leans toward the emptier frame.
        int frame = MagazineFrames - (MagazineFrames * roundsInClip) / roundsPerClip;
        // The unsigned cast catches both below 0 and above 60 in one test. More rounds than the
        // clip holds gives a negative frame, which clamps to 0; a negative count clamps to 60.
        return (uint)frame <= MagazineFrames ? frame : (frame < 0 ? 0 : MagazineFrames);
    }

    /// <summary>The shotgun's BARREL window frame: ten frames for each round short of six, plus the sub-counter.</summary>
    public static int BarrelFrame(int roundsInClip, int secondSubCounter)
    {
        // With 4 rounds and a sub-counter of 3, this is 3 + 10 × 2 = 23. Counts above six would go
        // negative, and the result clamps to 0.
        return Math.Max(0, secondSubCounter + 10 * (6 - roundsInClip));
    }

    /// <summary>
    /// Seven or more rounds show frame 0, and each round fewer moves one frame on. Zero rounds is
    /// frame 7.
    /// </summary>
    public static int ShellFrame(int roundsInClip) => Math.Max(0, 7 - roundsInClip);

    /// <summary>Round entry's ROUNDS count (<c>HHG_UpdateRoundsCount</c>): the whole number, padded to four characters.</summary>
    public static string AmmoText(int rounds) =>
        rounds.ToString(System.Globalization.CultureInfo.InvariantCulture).PadRight(4);
}
