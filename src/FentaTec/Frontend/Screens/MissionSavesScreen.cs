using FentaTec.Game.Player;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Lists the mission's used save slots and loads the one chosen. A save that needs mods
/// which are switched off says so on the first choice and loads on the second.
/// </summary>
public sealed class MissionSavesScreen : ShellScreen
{
    /// <summary>The first slot number that is shown as the quick save.</summary>
    private const int QuickSaveSlot = 5;

    private readonly ITitleSaveGames _saves;

    /// <summary>
    /// Slot last warned about for missing mods; -1 means none, as slot numbers start at 0.
    /// </summary>
    private int _confirmed = -1;
    private Label? _message;

    public MissionSavesScreen(ShellContext context, ITitleSaveGames saves) : base(context)
    {
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
    }

    protected override ShellTab Tab => ShellTab.Home;

    protected override IReadOnlyList<KeyHint> Hints => new[]
    {
        new KeyHint("Enter", "Load"),
        new KeyHint("Esc", "Back"),
    };

    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16f,
            Width = 880f,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(SideMargin, 0f, 0f, 0f),
        };

        panel.AddChild(new SectionTitle(theme, "Operation", "Load game")
        {
            TitleSize = Size == ShellSize.Compact ? 32f : 88f,
            EyebrowColor = theme.Accent,
            Margin = new Thickness(0f, 0f, 0f, 20f),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12f };
        // Counts only used slots, so the empty-mission message appears when none are shown.
        var loadable = 0;
        foreach (var slot in _saves.Slots)
        {
            if (!slot.IsUsed)
            {
                continue;
            }

            var number = slot.Slot;
            // Slots below the quick save number show one-based and padded, so slot 0 reads "Slot
            // 01" and slot 4 "Slot 05"; any number from 5 up shows as the quick save.
            var name = number < QuickSaveSlot
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Slot {number + 1:00}")
                : "Quick save";
            var tile = new SlotTile(theme, name)
            {
                Width = Size == ShellSize.Compact ? 118f : 200f,
                Height = Size == ShellSize.Compact ? 96f : 132f,
                Content = "Mission time",
                Detail = slot.Description,
            };
            tile.Activated += _ => Choose(number);
            row.AddChild(tile);
            loadable++;
        }

        panel.AddChild(row);

        // The label is created even when empty so that later messages from Choose have a place to
        // appear.
        _message = new Label(theme.Body, string.Empty, 17f, theme.Accent);
        panel.AddChild(_message);
        if (loadable == 0)
        {
            _message.Text = "This mission has no saves. Save from the map computer.";
        }

        return panel;
    }

    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        // Back returns to the pause menu.
        if (base.HandleInput(nav, input))
        {
            // The stack is reset to a fresh pause screen instead of popping, so whatever lies
            // below this screen is dropped.
            Context.Stack.Reset(new PauseScreen(Context), true);
        }

        return false;
    }

    private void Choose(int slot)
    {
        // FirstOrDefault on a tuple-like slot yields a default value when no slot matches, so
        // MissingMods is then null and the load goes straight ahead.
        var missing = _saves.Slots.FirstOrDefault(s => s.Slot == slot).MissingMods;
        // A warning is shown only when mods are missing and this slot was not the one just warned
        // about; choosing another slot warns again.
        if (missing is { Count: > 0 } && _confirmed != slot)
        {
            // A save that needs mods which are off loads only when chosen a second time.
            _confirmed = slot;
            SetMessage($"Saved with mods that are off: {string.Join(", ", missing)}. Choose it again to load it anyway.");
            return;
        }

        // Clearing the mark means a later choice of the same slot warns again before loading.
        _confirmed = -1;
        if (_saves.Load(slot))
        {
            // A load that restarts the mission starts it itself; otherwise the mission resumes.
            if (!_saves.LoadRestartsMission)
            {
                Context.Host.ResumeMission();
            }

            return;
        }

        SetMessage("Loading failed.");
    }

    private void SetMessage(string text)
    {
        if (_message is not null)
        {
            _message.Text = text;
        }
    }
}
