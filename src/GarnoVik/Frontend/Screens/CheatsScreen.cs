/*
 * Shows a full-screen menu of three cheat toggles. Each toggle flips a global player cheat
 * variable and at once repaints its own label and colour from the variable's new value. Merely
 * building the screen switches developer mode and cheats on, before any toggle is pressed. The
 * buttons are kept in fields so their handlers can update them after a click. OK, Back and the
 * back navigation input all leave the same way, by resetting the screen stack to a new main menu,
 * so leaving never undoes a toggle.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Game.Player;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public sealed class CheatsScreen : ShellScreen
{
    private IgiMenuButton _ammoBtn = null!;
    private IgiMenuButton _damageBtn = null!;
    private IgiMenuButton _weaponsBtn = null!;

    /// <summary>
    /// Both flags are set on construction and never cleared here, so they stay on after the screen
    /// is closed.
    /// </summary>
    public CheatsScreen(ShellContext context) : base(context)
    {
        PlayerCheatCVars.DeveloperMode.Value = true;
        PlayerCheatCVars.CheatsEnabled.Value = true;
    }

    /// <summary>
    /// No shell chrome and no backdrop blur, so the canvas built below fills the screen on its own.
    /// </summary>
    protected override bool HasChrome => false;
    protected override ShellTab Tab => ShellTab.Home;
    public override float BackdropBlur => 0f;

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;

        var rootCanvas = new Canvas();

        var logo = new IgiLogo(theme)
        {
            Margin = new Thickness(0f, 20f, 0f, 0f),
            VerticalAlignment = VerticalAlignment.Start,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The logo is anchored across the full width and the top fifth of the canvas.
        rootCanvas.Add(logo, new Anchor(UiVec2.Zero, new UiVec2(1, 0.2f), Thickness.Zero));

        var frame = new IgiTacticalFrame(theme, "Cheats")
        {
            Width = 980,
            Height = 660,
            Margin = new Thickness(0f, 40f, 0f, 0f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The 880-wide column inside the 980-wide frame leaves room for the 840-wide buttons, with
        // the title above them.
        var list = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 28f,
            Width = 880,
            Margin = new Thickness(0f, 72f, 0f, 24f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new Label(theme.Heading, "TACTICAL OVERRIDE SYSTEM", 26f, Bgra32.FromRgb(160, 240, 160))
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16f)
        };
        list.AddChild(title);

        // Initial text and colour are read from the variable, so the button matches any state set
        // before the screen opened; bright green means on and muted green means off.
        _ammoBtn = new IgiMenuButton(theme, GetAmmoText())
        {
            TextSize = 34f,
            Height = 72f,
            Width = 840f,
            NormalColor = PlayerCheatCVars.InfiniteAmmo.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150)
        };
        // The handler flips the variable first and then rebuilds text and colour from the new
        // value, so turning ammo on from off makes the label read "Unlimited Ammo:  [ ON ]".
        _ammoBtn.Activated += () =>
        {
            PlayerCheatCVars.InfiniteAmmo.Value = !PlayerCheatCVars.InfiniteAmmo.Value;
            _ammoBtn.Text = GetAmmoText();
            _ammoBtn.NormalColor = PlayerCheatCVars.InfiniteAmmo.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150);
        };
        list.AddChild(_ammoBtn);

        // Labelled as no damage but bound to the infinite health variable, it uses the same
        // flip-then-repaint pattern as the ammo button.
        _damageBtn = new IgiMenuButton(theme, GetDamageText())
        {
            TextSize = 34f,
            Height = 72f,
            Width = 840f,
            NormalColor = PlayerCheatCVars.InfiniteHealth.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150)
        };
        _damageBtn.Activated += () =>
        {
            PlayerCheatCVars.InfiniteHealth.Value = !PlayerCheatCVars.InfiniteHealth.Value;
            _damageBtn.Text = GetDamageText();
            _damageBtn.NormalColor = PlayerCheatCVars.InfiniteHealth.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150);
        };
        list.AddChild(_damageBtn);

        _weaponsBtn = new IgiMenuButton(theme, GetWeaponsText())
        {
            TextSize = 34f,
            Height = 72f,
            Width = 840f,
            NormalColor = PlayerCheatCVars.AllWeapons.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150)
        };
        _weaponsBtn.Activated += () =>
        {
            PlayerCheatCVars.AllWeapons.Value = !PlayerCheatCVars.AllWeapons.Value;
            _weaponsBtn.Text = GetWeaponsText();
            _weaponsBtn.NormalColor = PlayerCheatCVars.AllWeapons.Value ? Bgra32.FromRgb(78, 255, 120) : Bgra32.FromRgb(150, 180, 150);
        };
        list.AddChild(_weaponsBtn);

        frame.AddChild(list);

        // Anchored to the frame's bottom-right corner, inset 32 from the right and 16 from the
        // bottom.
        var actions = new FlexPanel
        {
            Orientation = Orientation.Horizontal,
            Gap = 28f,
            HorizontalAlignment = HorizontalAlignment.End,
            VerticalAlignment = VerticalAlignment.End,
            Margin = new Thickness(0f, 0f, 32f, 16f)
        };

        var ok = new IgiMenuButton(theme, "OK")
        {
            TextSize = 30f,
            Height = 60f,
            Width = 180f,
            NormalColor = Bgra32.FromRgb(60, 230, 95),
            HoverColor = Bgra32.FromRgb(220, 255, 220)
        };
        // OK and Back do the same thing; neither commits nor reverts anything, because each toggle
        // already wrote its variable when pressed.
        ok.Activated += () => Context.Stack.Reset(new MainMenuScreen(Context));
        actions.Add(ok);

        var back = new IgiMenuButton(theme, "Back")
        {
            TextSize = 30f,
            Height = 60f,
            Width = 180f,
            NormalColor = Bgra32.FromRgb(60, 230, 95),
            HoverColor = Bgra32.FromRgb(220, 255, 220)
        };
        back.Activated += () => Context.Stack.Reset(new MainMenuScreen(Context));
        actions.Add(back);

        frame.AddChild(actions);
        rootCanvas.Add(frame, new Anchor(UiVec2.Zero, UiVec2.One, Thickness.Zero));

        return rootCanvas;
    }

    /// <summary>
    /// Each text helper reads its variable at call time, so calling it after a flip gives the new
    /// state.
    /// </summary>
    private static string GetAmmoText() => $"Unlimited Ammo:  [ {(PlayerCheatCVars.InfiniteAmmo.Value ? "ON" : "OFF")} ]";
    private static string GetDamageText() => $"No Damage:  [ {(PlayerCheatCVars.InfiniteHealth.Value ? "ON" : "OFF")} ]";
    private static string GetWeaponsText() => $"All Weapons:  [ {(PlayerCheatCVars.AllWeapons.Value ? "ON" : "OFF")} ]";

    /// <summary>
    /// The back input leaves the same way the Back button does and returns false without passing
    /// the input on to the base handler.
    /// </summary>
    protected override bool HandleInput(UiNavigation nav, GarnoVik.Input.InputState input)
    {
        if (nav.Back)
        {
            Context.Stack.Reset(new MainMenuScreen(Context));
            return false;
        }
        return base.HandleInput(nav, input);
    }
}
