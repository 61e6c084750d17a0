using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Config;
#pragma warning disable IDE0058 // Expression value is never used

namespace FentaTec.Game.Menus;

/// <summary>
/// The Controls submenu: a window listing the player's 27 action bindings, so each can be
/// re-assigned to any key or mouse button.
/// </summary>
/// <remarks>
/// <para>
/// Clicking a row arms its capture: the key column reads "Select a key or button" and the next
/// keyboard key or mouse button pressed is bound to that row's action. Escape cancels the
/// capture, and neither Windows key can be bound.
/// </para>
/// <para>
/// Pressing a key that is already bound to another action swaps the two: the conflicting
/// action takes the old key of the action being changed.
/// </para>
/// </remarks>
public class ControlsMenuTask : MenuWindowTask
{
    /// <inheritdoc cref="ControlsMenuTask"/>
    public ControlsMenuTask()
    {
        // The window is centred on both axes, so the layout position only seeds the centring; the
        // row hit-test below still measures from LayoutY.
        CentreHorizontally = true;
        CentreVertically = true;
        LayoutX = 300;
        LayoutY = 230;
        LayoutWidth = 360;
        LayoutHeight = 200;
    }

    /// <summary>Gets the rows' actions, in order.</summary>
    public static IReadOnlyList<string> Actions { get; } =
    [
        "MoveLeft",
        "MoveRight",
        "MoveUp",
        "MoveDown",
        "Fire",
        "AlternateFire",
        "Reload",
        "Activate",
        "Crouch",
        "Jump",
        "NextWeapon",
        "PrevWeapon",
        "Peek",
        "Binoculars",
        "MapComputer",
        "ToggleWalkRun",
        "ZoomIn",
        "ZoomOut",
        "WeaponCategory1",
        "WeaponCategory2",
        "WeaponCategory3",
        "WeaponCategory4",
        "WeaponCategory5",
        "WeaponCategory6",
        "WeaponCategory7",
        "WeaponCategory8",
        "WeaponCategory9"
    ];

    /// <summary>The row count.</summary>
    public const int RowCount = 27;

    /// <summary>The on-screen row count.</summary>
    public const int VisibleRows = 10;

    /// <summary>The page-scroll step.</summary>
    public const int ScrollRows = 17;

    /// <summary>The row height in screen pixels.</summary>
    public const int RowHeight = 20;

    /// <summary>The action column's width in screen pixels.</summary>
    public const int LabelWidth = 210;

    /// <summary>The input column's width in screen pixels.</summary>
    public const int KeyWidth = 150;

    /// <summary>Text shown in the key column while its capture is armed.</summary>
    public const string Prompt = "Select a key or button";

    /// <summary>The controls window's bitmap font.</summary>
    public const string FontResource = "font1.fnt";

    /// <summary>The sound played when a row's capture is armed.</summary>
    public const string ChooseSoundName = "menu_sel2";

    /// <summary>The sound played when a capture is cancelled.</summary>
    public const string CancelSoundName = "menu_cancel";

    /// <summary>
    /// Raw scan codes as IsKeyDown takes them; the capture loop compares each retail key's code
    /// against these.
    /// </summary>
    private const int EscapeCode = 1;
    private const int LeftWindowsCode = 219;
    private const int RightWindowsCode = 220;

    private int _pointerY;
    private readonly IgiRandom _random = IgiRandom.Seeded();
    /// <summary>
    /// Each slot holds an index into RetailInputKeys.All, or -1 for an action with no key; KeyOf
    /// maps -1 to null.
    /// </summary>
    private readonly int[] _keys = Enumerable.Repeat(-1, RowCount).ToArray();

    /// <summary>Gets the row awaiting a new key (-1 = not capturing).</summary>
    public int CapturingRow { get; private set; } = -1;

    /// <summary>Gets a value indicating whether a key is waiting to be captured.</summary>
    public bool IsCapturing => CapturingRow >= 0;

    /// <summary>Gets or sets the top visible row.</summary>
    public int Offset { get; set; }

    /// <summary>Gets or sets a value indicating whether the bindings reset to their defaults on the next update.</summary>
    public bool IsReset { get; set; }

    /// <summary>Gets a value indicating that the window itself takes pointer clicks.</summary>
    protected override bool TakesPointer => true;

    /// <summary>Gets the bound retail key for an action, or null when it has none bound.</summary>
    public RetailInputKey? KeyOf(int row) =>
        row < 0 || row >= RowCount || _keys[row] < 0 ? null : RetailInputKeys.All[_keys[row]];

    /// <summary>Gets the key column's text: the prompt while capturing, else the key's name.</summary>
    public string KeyTextOf(int row) => row == CapturingRow ? Prompt : KeyOf(row)?.Name ?? string.Empty;

    /// <inheritdoc />
    protected override void OnPointer(MenuPointer pointer, bool inside) => _pointerY = pointer.Y;

    /// <inheritdoc />
    protected override void OnUpdate()
    {
        // A reset raised through the exported isReset flag is applied once on the next update,
        // then cleared so it does not repeat.
        if (IsReset)
        {
            Reset();
            IsReset = false;
        }

        var manager = Manager as MenuManagerTask;
        if (!IsCapturing)
        {
            if (WasClicked)
            {
                // The row under the pointer arms its capture.
                var row = (_pointerY - LayoutY) / RowHeight + Offset;
                // Clicks above the first row or below the last give an out-of-range row and arm
                // nothing.
                if (row is >= 0 and < RowCount)
                {
                    CapturingRow = row;
                    // The action column stops highlighting while its key awaits.
                    manager?.Navigator.Deactivate();
                    Manager?.PlaySound(ChooseSoundName);
                }
            }
        }
        else if (manager?.Host is { } host)
        {
            Capture(manager, host);
        }

        base.OnUpdate();
    }

    /// <inheritdoc />
    protected override void OnLoadData()
    {
        var bindings = Bindings;
        if (bindings is null)
        {
            return;
        }

        // An action with no stored binding is cleared to -1, so stale keys from a previous load do
        // not survive.
        for (var i = 0; i < RowCount; i++)
        {
            _keys[i] = bindings.Find(Actions[i]) is { } binding
                ? RetailInputKeys.IndexOf(binding.Device, binding.Key)
                : -1;
        }
    }

    /// <inheritdoc />
    protected override void OnSaveData()
    {
        var bindings = Bindings;
        if (bindings is null)
        {
            return;
        }

        // Unbound actions are skipped rather than written, so whatever the configuration holds
        // for them stays, unless it holds a key this menu lists: a capture took that key, so the
        // action is written unbound.
        for (var i = 0; i < RowCount; i++)
        {
            if (KeyOf(i) is { } key)
            {
                bindings.Bind(new InputBinding(Actions[i], key.Device, key.Name));
            }
            else if (bindings.Find(Actions[i]) is { } stored && RetailInputKeys.IndexOf(stored.Device, stored.Key) >= 0)
            {
                bindings.Bind(stored with { Key = PlayerProfile.UnboundKey });
            }
        }
    }

    private IMenuInputBindings? Bindings => (Manager as MenuManagerTask)?.Configuration as IMenuInputBindings;

    private void Reset()
    {
        var bindings = Bindings;
        if (bindings is null)
        {
            return;
        }

        for (var i = 0; i < RowCount; i++)
        {
            _keys[i] = bindings.DefaultOf(Actions[i]) is { } binding
                ? RetailInputKeys.IndexOf(binding.Device, binding.Key)
                : -1;
        }
    }

    private void Capture(MenuManagerTask manager, IMenuHost host)
    {
        // Escape is checked before the key scan, so it cancels instead of being captured as a
        // binding.
        if (host.IsKeyDown(EscapeCode))
        {
            Manager?.PlaySound(CancelSoundName);
            EndCapture(manager);
            return;
        }

        var mouse = host.MouseButtons;
        var matched = -1;
        // The scan stops at the first pressed key, so when several are down the one earliest in
        // RetailInputKeys.All wins.
        for (var i = 0; i < RetailInputKeys.All.Count && matched < 0; i++)
        {
            var key = RetailInputKeys.All[i];
            // Mouse keys match only when the whole button mask equals their code, so holding two
            // buttons at once matches neither single button.
            var pressed = key.IsMouse ? mouse == key.Code : host.IsKeyDown(key.Code);
            if (pressed && key.Code is not (LeftWindowsCode or RightWindowsCode))
            {
                matched = i; // neither Windows key is bindable
            }
        }

        // Nothing pressed yet: the capture stays armed and is polled again next update.
        if (matched < 0)
        {
            return;
        }

        // A random one of the seven key sounds per captured key.
        Manager?.PlaySound($"menu_k0{Math.Abs((long)(int)_random.NextRaw()) % 7 + 1}");
        var row = CapturingRow;
        // The row's previous index, possibly -1, is kept so a conflicting action can take it over.
        var stealFrom = _keys[row];
        _keys[row] = matched;
        // A conflicting binding takes the captured row's old key.
        for (var i = 0; i < RowCount; i++)
        {
            // Any other row that held the captured key receives the old one, so no key ends up
            // bound to two actions; if the row had no key, the other action is left unbound.
            if (i != row && _keys[i] == matched)
            {
                _keys[i] = stealFrom;
            }
        }

        EndCapture(manager);
    }

    private void EndCapture(MenuManagerTask manager)
    {
        // Input is flushed before navigation resumes, so the key just captured is not also taken
        // as a menu keystroke.
        manager.FlushInput();
        // The action column's highlight returns now.
        manager.Navigator.Activate();
        CapturingRow = -1;
    }

    /// <inheritdoc />
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        // Scripts can move the scroll offset directly; it is not clamped here.
        variables.BindInt(this, "nOffset", () => Offset, value => Offset = value, 4);
        variables.BindBool(this, "isReset", () => IsReset, value => IsReset = value);
    }
}
