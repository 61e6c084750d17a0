using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.Presentation.Hud.Remastered.Widgets;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;
using FentaTec.UI.Layout;
using FentaTec.UI;
using FentaTec.UI.Text;

namespace FentaTec.Tests.Presentation;

/// <summary>The remastered HUD drawn for a player on the recording device.</summary>
public sealed class RemasteredHudTests
{
    private static readonly HudTheme Theme = new(
        "test", 1280, 720,
        new HudPalette(Bgra32.White, Bgra32.White, Bgra32.White, Bgra32.White, Bgra32.White, Bgra32.White,
            _ => Bgra32.White, _ => Bgra32.White),
        new HudMotifs(HudCorner.Cut, 8f, 1f, 8f, false, false),
        default,
        new Dictionary<HudElement, HudAnchor>
        {
            [HudElement.Vitals] = new(HudEdgeX.Left, 24f, HudEdgeY.Bottom, 24f),
            [HudElement.Weapon] = new(HudEdgeX.Right, 24f, HudEdgeY.Bottom, 24f),
        });

    private sealed class NoIcons : IHudIconSource
    {
        public bool TryMeasure(HudIcon icon, out float width, out float height) { width = height = 0f; return false; }
        public void Draw(SpriteBatch batch, HudIcon icon, float x, float y, float scale, Bgra32 colour) { }
    }

    /// <summary>
    /// The full HUD's fonts come from the shipped font files (Assets/fonts), which a checkout lacks,
    /// so the frame is put together here as <see cref="RemasteredHud.Draw"/> puts it together, over a
    /// font of ten-pixel printable glyphs.
    /// </summary>
    [Fact]
    public void APlayersVitalsAndWeaponDockAreLaidOutFromTheThemesAnchors()
    {
        var device = new RecordingGraphicsDevice();
        var batch = new SpriteBatch(device);
        var glyphs = Enumerable.Range(32, 95).Select(c => new GlyphInfo(c, 0, 0, 4, 6, 0f, -6f, 10f)).ToList();
        var font = RhiFontExtensions.Upload(device, new FontAtlasData(FontAtlasKind.Coverage, 8, 8, new byte[64], 20f, 16f, 4f, 0f, glyphs));
        var model = new HudModel
        {
            Show = HudParts.Status | HudParts.Weapon,
            Health = 0.74f,
            Visibility = 0.3f,
            Weapon = new HudWeaponView("WEAPON_ID_AK47", "AK-47", "AUTO", HudIcon.None, 12, 30, 90, null, HudGauge.Clip, HudWeaponState.Ready),
        };
        var reactive = new HudReactiveState();
        reactive.Update(model, 0f);
        var layout = new HudLayoutOverrides(new TouchLayout());
        var context = new HudDrawContext(batch, RhiPainterExtensions.Create(batch, new LayoutContext(1280f, 720f)), Theme,
            new HudFonts(font, font, font, font), new NoIcons(), reactive, 1280f, 720f, Theme.ScaleFor(0, 1280, 720))
        {
            Layout = layout,
        };

        batch.Begin();
        context.BeginElement(HudElement.Vitals);
        HudStatus.Draw(context, model);
        context.EndElement();
        context.BeginElement(HudElement.Weapon);
        HudWeapon.Draw(context, model);
        context.EndElement();
        batch.End();

        // The vitals grow up from the bottom-left anchor, as wide as the bar and the visibility meter
        // (10 + 12 + 8 + 6 + 10 design pixels); the dock ends at the bottom-right one.
        Assert.Equal(new UiRect(24f, 720f - 24f - 146f, 46f, 146f), layout.Boxes[HudElement.Vitals]);
        Assert.Equal(new UiRect(1280f - 24f - 232f, 720f - 24f - 146f, 232f, 146f), layout.Boxes[HudElement.Weapon]);
        Assert.Contains(device.Draws, draw => draw.Texture == font.Texture.ToTextureHandle());
    }

    /// <summary>
    /// The crosshair flashes only for what changes while it is shown: the counts the first frame
    /// finds are taken as they stand, a hit flashes for <see cref="HudCrosshairState.HitSeconds"/>,
    /// and a kill replaces the hit's flash with its own.
    /// </summary>
    [Fact]
    public void TheCrosshairFlashesForNewHitsAndAKillReplacesTheHitsFlash()
    {
        var state = new HudCrosshairState();
        static PlayerAimFeedback Aim(int hits, int kills) => new(CrosshairShape.Dot, 0.02f, false, hits, hits, kills, false, false);

        state.Update(Aim(3, 1), 0f, 0f);
        Assert.Equal((CrosshairShape.Dot, false, false), (state.Shape, state.HitShowing, state.KillShowing));

        state.Update(Aim(4, 1), 1f, 0.1f);
        Assert.True(state.HitShowing);
        state.Update(Aim(4, 1), 1.05f + HudCrosshairState.HitSeconds, 0.1f);
        Assert.False(state.HitShowing);

        state.Update(Aim(5, 1), 2f, 0.1f);
        state.Update(Aim(5, 2), 2.1f, 0.1f);
        Assert.Equal((false, true), (state.HitShowing, state.KillShowing));
    }

    /// <summary>A free-for-all board before anyone joins has no leader to name, and still draws.</summary>
    [Fact]
    public void AnEmptyFreeForAllScoreboardDrawsWithoutALeader()
    {
        var device = new RecordingGraphicsDevice();
        using var hud = new RemasteredHudRenderer(device, NullLogger.Instance);
        Assert.True(hud.Load());
        var batch = new SpriteBatch(device);

        batch.Begin();
        hud.DrawScoreboard(batch, new Scoreboard(1, 0, 0, []), null, null, "", 1280, 720, mode: GameModes.FreeForAll);
        batch.End();

        Assert.NotEmpty(device.Draws);
    }
}
