/*
 * Immutable record structs carry the values a HUD panel shows for weapons, slots, actions,
 * messages, threats and wheel entries. HudWheelView is mutable: Add gathers wheel entries, and
 * From copies openness, hover, current index and pointer angle from a WeaponWheel.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Presentation.Hud;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The panel slice of a weapon.</summary>
public readonly record struct HudWeaponView(
    string Key,
    string Name,
    string FireMode,
    HudIcon Icon,
    int? Magazine,
    int Capacity,
    int? Reserve,
    int? Secondary,
    HudGauge Gauge,
    HudWeaponState State);

public readonly record struct HudSlotView(
    int Column, string KeyLabel, string Name, HudIcon Icon, string Count, bool Selected, bool Head);

public readonly record struct HudActionView(HudIcon Icon, HudIcon Second, HudIcon SecondOverlay, string Key);

public readonly record struct HudMessageView(string Text, float Opacity, int Key);

public readonly record struct HudThreat(float Bearing, float Awareness, Vector3d? Mark = null);

public readonly record struct HudWheelEntry(HudIcon Icon, string Name, string Count);

public sealed class HudWheelView
{
    /// <summary>
    /// Entries pile up across calls until Reset. From leaves them untouched.
    /// </summary>
    private readonly List<HudWheelEntry> _entries = new();

    public IReadOnlyList<HudWheelEntry> Entries => _entries;
    public float Openness { get; set; }
    /// <summary>
    /// A value of -1 means no hovered or current entry. New views start with it and Reset restores
    /// it.
    /// </summary>
    public int Hovered { get; set; } = -1;
    public int Current { get; set; } = -1;

    public float? PointerAngle { get; set; }

    public void Add(in HudWheelEntry entry) => _entries.Add(entry);

    public void Reset()
    {
        _entries.Clear();
        Openness = 0f;
        Hovered = -1;
        Current = -1;
        PointerAngle = null;
    }

    /// <summary>Read the game's own wheel state.</summary>
    public void From(WeaponWheel wheel)
    {
        // The null check runs before any assignment, so a null wheel throws without changing the
        // view.
        ArgumentNullException.ThrowIfNull(wheel);
        Openness = wheel.Openness;
        Hovered = wheel.Hovered;
        Current = wheel.Current;
        PointerAngle = wheel.PointerAngle;
    }
}
