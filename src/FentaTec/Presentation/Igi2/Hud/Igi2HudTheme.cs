/*
 * Defines the I.G.I.-2 HUD theme as one static instance: a name, a 1280×720 authored size, a
 * palette, corner motifs, screen-effect settings and an edge anchor for seven HUD elements. Two
 * palette entries are functions, Health and Visibility, which map a 0–1 value to an opaque colour
 * through Rgb.
 */
using System;
using System.Collections.Generic;

using FentaTec.Core.Graphics;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.Hud;

/// <summary>The published I.G.I.-2 remaster theme.</summary>
public static class Igi2HudTheme
{
    /// <summary>
    /// Besides leading the palette, this equals what Visibility returns for any value up to 0.5.
    /// </summary>
    private static readonly Bgra32 Blue = Bgra32.FromRgba(0x66, 0x99, 0xFF, 0xFF);

    /// <summary>Gets the active I.G.I.-2 theme.</summary>
    public static HudTheme Theme { get; } = new(
        Name: "I.G.I. 2",
        AuthoredWidth: 1280,
        AuthoredHeight: 720,
        Palette: new HudPalette(
            Blue,
            Bgra32.FromRgba(0x3A, 0x5C, 0xA8, 0xD2),
            Bgra32.FromRgba(0xD6, 0xE6, 0xFF, 0xFF),
            Bgra32.FromRgba(0xFF, 0xC4, 0x5C, 0xFF),
            Bgra32.FromRgba(0xFF, 0x4A, 0x40, 0xFF),
            Bgra32.FromRgba(0x0A, 0x16, 0x30, 0x46),
            Health,
            Visibility),
        Motifs: new HudMotifs(HudCorner.Chamfer, 5F, 1F, 7F, false, false),
        Fx: new HudFxSettings
        {
            Intensity = 1F,
            Curvature = 0.008F,
            FringePixels = 1F,
            ScanlineDensity = 540F,
            ScanlineStrength = 0.14F,
            Glow = 0.65F,
            DamageColour = (1F, 0.08F, 0.06F)
        },
        Anchors: new Dictionary<HudElement, HudAnchor>
        {
            [HudElement.Messages] = new(HudEdgeX.Left, 5F, HudEdgeY.Top, 5F),
            [HudElement.Vitals] = new(HudEdgeX.Left, 16F, HudEdgeY.Bottom, 16F),
            [HudElement.Objective] = new(HudEdgeX.Right, 16F, HudEdgeY.Bottom, 16F),
            [HudElement.Visibility] = new(HudEdgeX.Left, 175F, HudEdgeY.Bottom, 90F),
            [HudElement.Weapon] = new(HudEdgeX.Centre, 0F, HudEdgeY.Bottom, 117F),
            [HudElement.Timer] = new(HudEdgeX.Centre, 0F, HudEdgeY.Top, 14F),
            [HudElement.Inventory] = new(HudEdgeX.Centre, 0F, HudEdgeY.Top, 36F)
        });

    /// <summary>Matches the Stage.dba PDA health segment colour formula.</summary>
    public static Bgra32 Health(float health)
    {
        float v = Math.Clamp(health, 0F, 1F);
        // Full health gives (0.28, 0.42, 0.9), bytes 71, 107, 229; zero gives (0.8, 0.2, 0.2),
        // bytes 204, 51, 51; values between blend linearly.
        return Rgb(0.8F - (v * 0.52F), (v * 0.22F) + 0.2F, (v * 0.7F) + 0.2F);
    }

    /// <summary>Matches PDA visibility bar shortening colour formula.</summary>
    public static Bgra32 Visibility(float visibility)
    {
        // Only the part above 0.5 counts, rescaled to 0–1: 0.75 gives (0.6, 0.4, 0.6), and 1 or
        // more gives the same red as zero health.
        float over = Math.Clamp(visibility - 0.5F, 0F, 0.5F) * 2F;
        return Rgb((over + 1F) * 0.4F, 0.6F - (over * 0.4F), 1F - (over * 0.8F));
    }

    /// <summary>
    /// Clamping before scaling stops the byte cast from wrapping; the cast truncates, so only
    /// exactly 1 reaches 255, and alpha is always opaque.
    /// </summary>
    private static Bgra32 Rgb(float r, float g, float b)
    {
        return Bgra32.FromRgba(
            (byte)(Math.Clamp(r, 0F, 1F) * 255F),
            (byte)(Math.Clamp(g, 0F, 1F) * 255F),
            (byte)(Math.Clamp(b, 0F, 1F) * 255F),
            255);
    }
}
