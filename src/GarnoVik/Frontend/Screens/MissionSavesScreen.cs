/*
 * Lists each save slot from the ITitleSaveGames store as a tile and, in a mode fixed at
 * construction, either saves the current mission into a chosen slot or loads one. BuildContent
 * creates the tiles in the same order as the store's Slots. Refresh later writes each slot's state
 * onto the tile at the same index. Choose routes tile activation to Save or Load and reports the
 * outcome through the message label; after a successful load it asks the host to resume the
 * mission.
 */
using System.Globalization;
using GarnoVik.Core.Content;
using GarnoVik.Game.Player;
using GarnoVik.Input;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Kit.Widgets;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

/// <summary>
/// The mission save store: three shared slots. Loading restores the recorded mission directly;
/// saving stores the one being played now.
/// </summary>
public sealed class MissionSavesScreen : ShellScreen
{
    private readonly ITitleSaveGames _saves;
    private readonly bool _isSaving;
    private readonly List<SlotTile> _tiles = [];
    private Label? _left;
    private Label? _message;

    // A save that references mods turned off asks once before loading.
    private int _confirmed = -1;

    public MissionSavesScreen(ShellContext context, ITitleSaveGames saves, bool isSaving) : base(context)
    {
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
        _isSaving = isSaving;
    }

    protected override ShellTab Tab => ShellTab.Home;
    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new KeyHint("ENTER", _isSaving ? "Save" : "Load"),
        new KeyHint("ESC", "Back"),
    ];

    protected override UiElement BuildContent(LayoutContext context)
    {
        UiTheme theme = Context.Theme;
        var column = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16f,
            Width = 880f,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Middle,
            Margin = new Thickness(0f, 64f, 0f, 0f),
        };
        column.AddChild(new SectionTitle(theme, "Operation", _isSaving ? "Save game" : "Load game")
        {
            TitleSize = 88f,
            EyebrowColor = theme.Accent,
            Margin = new Thickness(0f, 0f, 0f, 20f),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12f };
        // Cleared so a repeated build does not keep tiles from an earlier one, since Refresh pairs
        // this list with the slots by index.
        _tiles.Clear();
        foreach (TitleSaveSlot snapshot in _saves.Slots)
        {
            // Copied into a per-iteration local so each tile's handler chooses its own slot. The
            // label is one-based and two digits wide, so slot 0 shows as "Slot 01".
            int number = snapshot.Slot;
            var tile = new SlotTile(theme, $"Slot {number + 1:00}")
            {
                Width = 200f,
                Height = 132f,
            };
            tile.Activated += _ => Choose(number);
            _tiles.Add(tile);
            row.AddChild(tile);
        }

        column.AddChild(row);

        _left = new Label(theme.Body, string.Empty, 17f, UiPalette.TextBody);
        _message = new Label(theme.Body, string.Empty, 17f, theme.Accent);
        column.AddChild(_left);
        column.AddChild(_message);

        if (_tiles.Count == 0)
        {
            _message.Text = "This difficulty keeps no saves.";
        }

        // Fills the new tiles and the saves-left line from the store's current state, now that the
        // labels exist.
        Refresh();
        return column;
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        if (base.HandleInput(nav, input))
        {
            // Going back returns to the pause menu.
            Context.Stack.Reset(new PauseScreen(Context), true);
        }

        // The input is always reported as unhandled, even after the stack was reset.
        return false;
    }

    private void Choose(int slot)
    {
        if (_isSaving)
        {
            // Only a count of exactly zero blocks saving. A negative count, which Refresh hides by
            // leaving the line empty, lets the save go ahead.
            if (_saves.SavesLeft == 0)
            {
                SetMessage("No saves are left for this mission.");
                return;
            }

            SetMessage(_saves.Save(slot) ? "Saving complete." : "Saving failed.");
            // Re-read so the saves-left line and the tiles reflect the save just attempted.
            Refresh();
            return;
        }

        IReadOnlyList<ModReference> missing = _saves.Slots.FirstOrDefault(s => s.Slot == slot).MissingMods;
        // The pattern is false for a null list as well as an empty one. Choosing a different slot
        // replaces the pending one, so a slot must be chosen twice in a row to load past the
        // warning.
        if (missing is { Count: > 0 } && _confirmed != slot)
        {
            _confirmed = slot;
            SetMessage($"Saved with mods that are off: {string.Join(", ", missing)}. Choose it again to load it anyway.");
            return;
        }

        // Cleared before loading, so a later choice, even of the same slot, warns again.
        _confirmed = -1;
        if (_saves.Load(slot))
        {
            Context.Host.ResumeMission();
        }
        else
        {
            SetMessage("Loading failed.");
        }
    }

    private void Refresh()
    {
        IReadOnlyList<TitleSaveSlot> snapshot = _saves.Slots;
        for (int i = 0; i < _tiles.Count && i < snapshot.Count; i++)
        {
            _tiles[i].Content = snapshot[i].IsUsed ? "Mission time" : null;
            _tiles[i].Detail = snapshot[i].Description;
        }

        if (_left is not null)
        {
            int saves = _saves.SavesLeft;
            // A negative count leaves the line empty; otherwise a count of 3 renders as "Saves
            // left this mission: 3".
            _left.Text = saves >= 0 ? string.Create(CultureInfo.InvariantCulture, $"Saves left this mission: {saves}") : string.Empty;
        }
    }

    private void SetMessage(string text)
    {
        if (_message is not null)
        {
            _message.Text = text;
        }
    }
}
