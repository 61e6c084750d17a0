/*
 * Builds a shell screen for managing player profiles and browsing the active profile's eight save
 * slots. BuildContent creates the widget tree: a rail of sixteen pre-made profile cards, a detail
 * area holding four stacked panels that _mode switches between, and a save-slot grid. Refresh then
 * copies Context.Config and Context.Saves into those widgets. Button and Enter handlers change the
 * config or the save store, call Context.Host.SaveProfiles after profile changes, and call Refresh
 * or RefreshSlots to redraw. Focus requests wait in _pendingFocus and are applied in OnUpdate once
 * the target can take focus.
 */
using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Focus;
using FentaTec.UI.Kit;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UiButton = FentaTec.UI.Widgets.Button;
using UiLabel = FentaTec.UI.Widgets.Label;
using UiTextBox = FentaTec.UI.Widgets.TextBox;

namespace FentaTec.Frontend.Screens;

/// <summary>Profile management and browsing of the active profile's save slots.</summary>
public sealed class ProfilesScreen : ShellScreen
{
    /// <summary>
    /// Chooses which of the four detail panels is shown. UpdateModeVisibility makes exactly one
    /// panel visible for each value, and the default Profile shows the summary of the active
    /// profile.
    /// </summary>
    private enum DetailMode
    {
        Profile,
        Create,
        Rename,
        ConfirmDelete
    }

    /// <summary>
    /// Number of save tiles BuildSaves creates. With SlotColumns at 4, the tiles form two rows of
    /// four.
    /// </summary>
    private const int SlotCount = 8;
    private const int SlotColumns = 4;
    /// <summary>
    /// Refilled each time BuildProfileRail runs, always with sixteen cards. Refresh shows one card
    /// per profile and collapses the rest.
    /// </summary>
    private readonly List<ProfileCard> _cards = [];
    private readonly List<SlotTile> _slots = [];
    private DetailMode _mode;
    private GlassPanel? _profileDetails;
    private GlassPanel? _createDetails;
    private GlassPanel? _deleteDetails;
    private GlassPanel? _renameDetails;
    private UiTextBox? _newName;
    private UiLabel? _renameError;
    private UiButton? _renameProfile;
    /// <summary>
    /// Index into _slots, starting at 0. BuildSaves reads it when it marks the selected tile, so
    /// the highlight survives a rebuild of the layout.
    /// </summary>
    private int _selectedSlot;
    /// <summary>
    /// -1 means no mod warning is pending. Otherwise it holds the slot whose missing-mods warning
    /// was already shown, so a second load of that same slot goes ahead.
    /// </summary>
    private int _confirmedSlot = -1;
    private UiTextBox? _name;
    private Dropdown? _difficulty;
    private Toggle? _unlockAllMissions;
    private UiLabel? _profileName;
    private Stat? _profileDifficulty;
    private Stat? _profileProgress;
    private Stat? _profileMission;
    private UiLabel? _detailsMessage;
    private UiLabel? _formError;
    private UiLabel? _deletePrompt;
    private UiButton? _deleteProfile;
    private UiLabel? _profileCount;
    private UiLabel? _savesTitle;
    private UiLabel? _slotNote;
    /// <summary>
    /// Focus target held back until OnUpdate, because a panel that was just made visible may not
    /// accept focus until the next update.
    /// </summary>
    private Control? _pendingFocus;

    public ProfilesScreen(ShellContext context) : base(context)
    {
    }

    protected override ShellTab Tab => ShellTab.Profile;

    /// <summary>
    /// Builds a new three-entry list on each read. Enter is labelled Load here, although in a name
    /// box HandleInput uses Enter to submit the form instead.
    /// </summary>
    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new("↑ ↓ ← →", "Move"),
        new("Enter", "Load"),
        new("Esc", "Back")
    ];

    /// <summary>
    /// Every Build* call replaces the cached widget fields, so Refresh must run after the whole
    /// tree exists to fill in the new widgets. Both branches call it before they return. The
    /// compact branch puts details, rail and saves into a single scrolling column.
    /// </summary>
    protected override UiElement BuildContent(LayoutContext context)
    {
        UiTheme theme = Context.Theme;
        if (Size == ShellSize.Compact)
        {
            StackPanel page = new()
            {
                Orientation = Orientation.Vertical,
                Spacing = 10f
            };
            page.AddChild(new SectionTitle(theme, string.Empty, "Profile")
            {
                TitleSize = 24f,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0f, 4f, 0f, 0f)
            });
            page.AddChild(BuildDetails(theme));
            page.AddChild(BuildProfileRail(theme));
            page.AddChild(BuildSaves(theme));
            Refresh();
            return ScrollPage(page);
        }

        // Wide gives the profile rail a 520-wide absolute column and other sizes 440. The
        // workspace fills the remaining star column.
        float sideWidth = Size == ShellSize.Wide ? 520f : 440f;
        Grid layout = new()
        {
            ColumnSpacing = Size == ShellSize.Wide ? 48f : 32f,
            Padding = new Thickness(SideMargin, 32f, SideMargin, 24f),
            ColumnDefinitions = { GridLength.Absolute(sideWidth), GridLength.Star },
            RowDefinitions = { GridLength.Star }
        };
        layout.Add(BuildProfileRail(theme), 0, 0);
        layout.Add(BuildWorkspace(theme), 0, 1);
        Refresh();
        return layout;
    }

    /// <summary>
    /// Back from the create, rename or delete panel returns to the profile summary and is not
    /// passed to base.HandleInput. Entered text in either name box submits that box's form. All
    /// other input goes to the base class.
    /// </summary>
    protected override bool HandleInput(UiNavigation nav, InputState input)
    {
        if (nav.Back && _mode != DetailMode.Profile)
        {
            ShowProfileDetails();
            return false;
        }
        if (Focus?.Focused is UiTextBox field && EnteredText(nav, input))
        {
            if (field == _newName)
            {
                RenameProfile();
                return false;
            }
            if (field == _name)
            {
                CreateProfile();
                return false;
            }
        }
        return base.HandleInput(nav, input);
    }

    /// <summary>
    /// If the target cannot take focus yet, _pendingFocus is kept and tried again on the next
    /// update.
    /// </summary>
    protected override void OnUpdate(float elapsedSeconds)
    {
        if (_pendingFocus is { CanFocus: true } target)
        {
            Focus?.Focus(target);
            _pendingFocus = null;
        }
    }

    /// <summary>
    /// Returns the card list plus a New profile button. Compact shells get a plain stack, while
    /// larger shells add a header with the profile count label and put the list in a scroll view.
    /// </summary>
    private UiElement BuildProfileRail(UiTheme theme)
    {
        bool compact = Size == ShellSize.Compact;
        StackPanel cards = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 8f
        };
        _cards.Clear();
        // Sixteen matches the profile limit checked in ShowCreateDetails and CreateProfile and
        // shown by Refresh as "n / 16". Every card starts collapsed until Refresh gives it a
        // profile.
        for (int i = 0; i < 16; i++)
        {
            // Copied per iteration so each card's handler selects its own index, not the loop's
            // final value.
            int index = i;
            ProfileCard card = new(theme, string.Empty)
            {
                Visibility = Visibility.Collapsed,
                Id = $"profile-card-{i}"
            };
            card.Activated += _ => SelectProfile(index);
            _cards.Add(card);
            cards.AddChild(card);
        }

        UiButton create = new(theme, "New profile")
        {
            Accent = ButtonAccent.Neutral,
            LeadingGlyph = (painter, centre, size, ink) => KitIcons.Draw(painter, KitIcon.ProfilePlus, centre, size, ink),
            GlyphSize = 14f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Height = 44f,
            Tooltip = "Create a new player profile with its own campaign difficulty."
        };
        create.Activated += _ => ShowCreateDetails();

        if (compact)
        {
            StackPanel stack = new()
            {
                Orientation = Orientation.Vertical,
                Spacing = 8f
            };
            stack.AddChild(new Eyebrow(theme, "Profiles"));
            stack.AddChild(cards);
            stack.AddChild(create);
            return stack;
        }

        Grid panel = new()
        {
            RowSpacing = 16f,
            ColumnDefinitions = { GridLength.Star },
            RowDefinitions =
            {
                GridLength.Auto,
                GridLength.Auto,
                GridLength.Star
            }
        };
        Grid header = new();
        header.RowDefinitions.Add(GridLength.Auto);
        header.ColumnDefinitions.Add(GridLength.Star);
        header.ColumnDefinitions.Add(GridLength.Auto);
        header.Add(new SectionTitle(theme, "Operatives", "Profiles")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, 0, 0);
        // Starts empty and is filled by Refresh with the profile count.
        _profileCount = new UiLabel(theme.Mono, string.Empty, 14f, theme.TextSecondary)
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0f, 0f, 0f, 6f)
        };
        header.Add(_profileCount, 0, 1);
        panel.Add(header, 0, 0);
        panel.Add(new UiLabel(theme.Body,
            "Each operative keeps its own difficulty, progress and saves.",
            17f, theme.TextSecondary)
        {
            Wrap = true
        }, 1, 0);
        StackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12f
        };
        content.AddChild(cards);
        content.AddChild(create);
        ScrollView scrolling = new(theme);
        scrolling.SetContent(content);
        panel.Add(scrolling, 2, 0);
        return panel;
    }

    private UiElement BuildWorkspace(UiTheme theme)
    {
        Grid workspace = new()
        {
            RowSpacing = 20f,
            ColumnDefinitions = { GridLength.Star },
            RowDefinitions = { GridLength.Auto, GridLength.Star }
        };
        workspace.Add(BuildDetails(theme), 0, 0);
        workspace.Add(BuildSaves(theme), 1, 0);
        return workspace;
    }

    /// <summary>
    /// Puts all four panels in one Panel and leaves only the profile summary visible.
    /// UpdateModeVisibility toggles them later. The four fields must be set here, or
    /// UpdateModeVisibility returns without doing anything.
    /// </summary>
    private Panel BuildDetails(UiTheme theme)
    {
        Panel stack = new();
        _profileDetails = BuildProfileDetails(theme);
        _createDetails = BuildCreateDetails(theme);
        _deleteDetails = BuildDeleteDetails(theme);
        _renameDetails = BuildRenameDetails(theme);
        _createDetails.Visibility = Visibility.Collapsed;
        _deleteDetails.Visibility = Visibility.Collapsed;
        _renameDetails.Visibility = Visibility.Collapsed;
        stack.AddChild(_profileDetails);
        stack.AddChild(_createDetails);
        stack.AddChild(_renameDetails);
        stack.AddChild(_deleteDetails);
        return stack;
    }

    private GlassPanel BuildProfileDetails(UiTheme theme)
    {
        GlassPanel panel = DetailPanel(theme);
        bool compact = Size == ShellSize.Compact;
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = compact ? 6f : 10f
        };
        stack.AddChild(new Eyebrow(theme, "Active profile")
        {
            Color = theme.Accent,
            TextSize = compact ? 12f : 14f
        });

        // Display size depends on shell size: 84 for Wide, 72 for Medium, 32 for any other size.
        UiLabel name = new(theme.Display, string.Empty, Size switch
        {
            ShellSize.Wide => 84f,
            ShellSize.Medium => 72f,
            _ => 32f
        }, theme.Text)
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        _profileName = name;

        FlexPanel facts = new()
        {
            Orientation = Orientation.Horizontal,
            Gap = compact ? 20f : 36f,
            VerticalAlignment = VerticalAlignment.Top
        };
        float factSize = compact ? 18f : 24f;
        _profileDifficulty = new Stat(theme, "Difficulty")
        {
            ValueColor = theme.Accent,
            ValueSize = factSize
        };
        _profileProgress = new Stat(theme, "Campaign") { ValueSize = factSize };
        _profileMission = new Stat(theme, "Current mission") { ValueSize = factSize };
        facts.Add(_profileDifficulty);
        facts.Add(_profileProgress);
        facts.Add(_profileMission);
        // Compact shells pass an empty label, so the button shows only its icon. Refresh later
        // enables it only when more than one profile exists.
        _deleteProfile = new UiButton(theme, compact ? string.Empty : "Delete")
        {
            Accent = ButtonAccent.Danger,
            LeadingGlyph = (painter, centre, size, ink) =>
                KitIcons.Draw(painter, KitIcon.DeleteRecord, centre, size, ink),
            GlyphSize = 16f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 16f : 20f, 0f),
            Height = 44f,
            VerticalAlignment = VerticalAlignment.Top,
            Tooltip = "Permanently delete this profile and every save slot belonging to it."
        };
        _deleteProfile.Activated += _ => ShowDeleteDetails();
        _renameProfile = new UiButton(theme, compact ? string.Empty : "Rename")
        {
            Accent = ButtonAccent.NeutralStrong,
            LeadingGlyph = (painter, centre, size, ink) =>
                KitIcons.Draw(painter, KitIcon.Rename, centre, size, ink),
            GlyphSize = 16f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 14f : 12f, 0f),
            Height = 44f,
            VerticalAlignment = VerticalAlignment.Top,
            Tooltip = "Give this profile another name. Its progress, settings and saves stay with it."
        };
        _renameProfile.Activated += _ => ShowRenameDetails();
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = compact ? 4f : 12f,
            VerticalAlignment = VerticalAlignment.Top
        };
        actions.AddChild(_renameProfile);
        actions.AddChild(_deleteProfile);
        // Compact shells hide the current-mission stat to save width. Refresh still writes its
        // value.
        if (compact)
        {
            _profileMission.Visibility = Visibility.Collapsed;
        }

        // Three columns: the name sized to content, the stats taking the remaining width, and the
        // action buttons sized to content on the right.
        Grid summary = new()
        {
            ColumnSpacing = compact ? 20f : 40f
        };
        summary.RowDefinitions.Add(GridLength.Auto);
        summary.ColumnDefinitions.Add(GridLength.Auto);
        summary.ColumnDefinitions.Add(GridLength.Star);
        summary.ColumnDefinitions.Add(GridLength.Auto);
        summary.Add(name, 0, 0);
        summary.Add(facts, 0, 1);
        summary.Add(actions, 0, 2);
        stack.AddChild(summary);
        // Stays collapsed until SetDetailsMessage gives it non-empty text.
        _detailsMessage = new UiLabel(theme.Body, string.Empty, 16f, theme.TextMuted)
        {
            Visibility = Visibility.Collapsed
        };
        stack.AddChild(_detailsMessage);
        panel.AddChild(stack);
        return panel;
    }

    private GlassPanel BuildCreateDetails(UiTheme theme)
    {
        GlassPanel panel = DetailPanel(theme);
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 10f
        };
        stack.AddChild(new SectionTitle(theme, "New operative", "Create profile")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0f, 0f, 0f, 6f)
        });
        stack.AddChild(new UiLabel(theme.Body,
            "Campaign difficulty belongs to the profile and applies whenever it is active.",
            16f, theme.TextMuted)
        {
            Wrap = true
        });

        // The box stops input at 31 characters. Uniqueness is checked in CreateProfile, not here.
        _name = new UiTextBox(theme)
        {
            Id = "profile-name",
            Placeholder = "Enter profile name",
            MaxLength = 31,
            Tooltip = "Names must be unique and can be up to 31 characters."
        };
        stack.AddChild(_name);
        // Starts at index 1. ShowCreateDetails resets the choice each time the form opens.
        _difficulty = new Dropdown(theme, "Difficulty", AiDifficultyNames.All, 1)
        {
            Tooltip = "Easy, Normal, and Hard are saved with this profile."
        };
        stack.AddChild(_difficulty);
        // When on, CreateProfile moves the new profile's active mission to the last mission in
        // Context.Missions, which counts every mission as unlocked.
        _unlockAllMissions = new Toggle(theme, "Temporary: unlock all missions", false)
        {
            Tooltip = "Testing option: make every campaign mission available for this profile."
        };
        stack.AddChild(_unlockAllMissions);
        // Empty until SetFormError writes a message. ShowCreateDetails clears it each time the
        // form opens.
        _formError = new UiLabel(theme.Body, string.Empty, 16f, theme.Danger);
        stack.AddChild(_formError);

        FlexPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Gap = 12f
        };
        UiButton confirm = new(theme, "CREATE PROFILE")
        {
            Accent = ButtonAccent.Affirm,
            CutCorner = 10f,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        confirm.Activated += _ => CreateProfile();
        UiButton cancel = new(theme, "CANCEL")
        {
            Accent = ButtonAccent.Neutral,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        cancel.Activated += _ => ShowProfileDetails();
        actions.Add(confirm);
        actions.Add(cancel);
        stack.AddChild(actions);
        panel.AddChild(stack);
        return panel;
    }

    private GlassPanel BuildRenameDetails(UiTheme theme)
    {
        GlassPanel panel = DetailPanel(theme);
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 10f
        };
        stack.AddChild(new SectionTitle(theme, "Operative", "Rename profile")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0f, 0f, 0f, 6f)
        });
        stack.AddChild(new UiLabel(theme.Body,
            "The profile keeps its difficulty, progress, settings and saves under its new name.",
            16f, theme.TextMuted)
        {
            Wrap = true
        });
        _newName = new UiTextBox(theme)
        {
            Id = "profile-rename",
            Placeholder = "Enter profile name",
            MaxLength = 31,
            Tooltip = "Names must be unique and can be up to 31 characters."
        };
        stack.AddChild(_newName);
        // Cleared by ShowRenameDetails and written by RenameProfile when validation or the rename
        // fails.
        _renameError = new UiLabel(theme.Body, string.Empty, 16f, theme.Danger);
        stack.AddChild(_renameError);

        FlexPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Gap = 12f
        };
        UiButton confirm = new(theme, "RENAME PROFILE")
        {
            Accent = ButtonAccent.Affirm,
            CutCorner = 10f,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        confirm.Activated += _ => RenameProfile();
        UiButton cancel = new(theme, "CANCEL")
        {
            Accent = ButtonAccent.Neutral,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        cancel.Activated += _ => ShowProfileDetails();
        actions.Add(confirm);
        actions.Add(cancel);
        stack.AddChild(actions);
        panel.AddChild(stack);
        return panel;
    }

    private GlassPanel BuildDeleteDetails(UiTheme theme)
    {
        GlassPanel panel = DetailPanel(theme);
        StackPanel stack = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12f
        };
        stack.AddChild(new SectionTitle(theme, "Delete profile", "Remove this operative?")
        {
            EyebrowColor = theme.Destructive,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0f, 0f, 0f, 6f)
        });
        // Filled by ShowDeleteDetails with the profile's name and the number of save slots that
        // will be removed.
        _deletePrompt = new UiLabel(theme.Body, string.Empty, 17f, UiPalette.TextBody)
        {
            Wrap = true
        };
        stack.AddChild(_deletePrompt);
        stack.AddChild(new UiLabel(theme.Body, "This cannot be undone.", 16f, theme.Destructive));

        FlexPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Gap = 12f,
            Margin = new Thickness(0f, 8f, 0f, 0f)
        };
        UiButton confirm = new(theme, "DELETE PERMANENTLY")
        {
            Accent = ButtonAccent.Danger,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        confirm.Activated += _ => DeleteProfile();
        UiButton cancel = new(theme, "CANCEL")
        {
            Accent = ButtonAccent.Neutral,
            TextSize = 17f,
            Tracking = 0.12f,
            Padding = new Thickness(24f, 0f),
            Height = 44f
        };
        cancel.Activated += _ => ShowProfileDetails();
        actions.Add(confirm);
        actions.Add(cancel);
        stack.AddChild(actions);
        panel.AddChild(stack);
        return panel;
    }

    /// <summary>
    /// Four grid rows: the title, the fixed slot grid, a star row that takes spare height, and the
    /// footer with the slot note and the Delete, Save and Load buttons.
    /// </summary>
    private GlassPanel BuildSaves(UiTheme theme)
    {
        bool compact = Size == ShellSize.Compact;
        GlassPanel panel = DetailPanel(theme);
        Grid stack = new()
        {
            RowSpacing = compact ? 10f : 16f
        };
        stack.ColumnDefinitions.Add(GridLength.Star);
        stack.RowDefinitions.Add(GridLength.Auto);
        stack.RowDefinitions.Add(GridLength.Auto);
        stack.RowDefinitions.Add(GridLength.Star);
        stack.RowDefinitions.Add(GridLength.Auto);

        _savesTitle = new UiLabel(theme.Heading, "SAVES", compact ? 13f : 14f, theme.TextSecondary)
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        stack.Add(_savesTitle, 0, 0);

        // A fixed 2x4 column order regardless of window width keeps a slot's position
        // indicating what is where, instead of reflowing as the window is resized.
        float tileHeight = Size switch
        {
            ShellSize.Wide => 152f,
            ShellSize.Medium => 128f,
            _ => 84f
        };
        // Two rows of absolute tileHeight and four equal star columns. Tiles therefore share the
        // width, and the height is fixed by shell size.
        Grid slots = new()
        {
            RowSpacing = compact ? 8f : 12f,
            ColumnSpacing = compact ? 8f : 12f,
            Id = "profile-saves"
        };
        slots.RowDefinitions.Add(GridLength.Absolute(tileHeight));
        slots.RowDefinitions.Add(GridLength.Absolute(tileHeight));
        for (int column = 0; column < SlotColumns; column++)
        {
            slots.ColumnDefinitions.Add(GridLength.Star);
        }

        _slots.Clear();
        for (int i = 0; i < SlotCount; i++)
        {
            int index = i; // Capture-per-iteration by hand: the lambda outlives the loop.
            // Labels run "Slot 01" to "Slot 08". The highlight is taken from _selectedSlot so a
            // rebuilt grid keeps the current selection.
            SlotTile tile = new(theme, string.Create(CultureInfo.InvariantCulture, $"Slot {i + 1:00}")) { Selected = i == _selectedSlot };
            tile.Activated += _ => SelectSlot(index);
            _slots.Add(tile);
            // Row is i / 4 and column is i % 4. For example, i = 5 goes to row 1, column 1, the
            // second tile of the lower row.
            slots.Add(tile, i / SlotColumns, i % SlotColumns);
        }
        stack.Add(slots, 1, 0);

        UiButton save = new(theme, compact ? "Save" : "Save here")
        {
            Accent = ButtonAccent.Neutral,
            LeadingGlyph = (painter, centre, size, ink) => KitIcons.Draw(painter, KitIcon.SaveRecord, centre, size, ink),
            GlyphSize = 16f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 14f : 20f, 0f),
            Height = 44f
        };
        save.Activated += _ => SaveToSelectedSlot();
        // Shows the Enter key label only on non-compact shells that are not touch screens.
        UiButton load = new(theme, "Load")
        {
            Accent = ButtonAccent.Affirm,
            CutCorner = 10f,
            Key = compact || Context.Host.TouchScreen ? string.Empty : "Enter",
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 18f : 28f, 0f),
            Height = 44f
        };
        load.Activated += _ => LoadSelectedSlot();
        UiButton delete = new(theme, compact ? "Delete" : "Delete save")
        {
            Accent = ButtonAccent.Danger,
            LeadingGlyph = (painter, centre, size, ink) => KitIcons.Draw(painter, KitIcon.DeleteRecord, centre, size, ink),
            GlyphSize = 16f,
            TextSize = compact ? 15f : 17f,
            Tracking = 0.12f,
            Padding = new Thickness(compact ? 14f : 20f, 0f),
            Height = 44f
        };
        delete.Activated += _ => DeleteSelectedSlot();

        Grid footer = new()
        {
            ColumnSpacing = 10f
        };
        footer.RowDefinitions.Add(GridLength.Auto);
        footer.RowDefinitions.Add(GridLength.Auto);
        footer.ColumnDefinitions.Add(GridLength.Star);
        footer.ColumnDefinitions.Add(GridLength.Auto);
        footer.ColumnDefinitions.Add(GridLength.Auto);
        footer.ColumnDefinitions.Add(GridLength.Auto);
        // Row 0 holds a divider across all four columns. Row 1 holds the note in the star column,
        // then Delete, Save and Load in the auto columns.
        footer.Add(new Rule
        {
            Orientation = Orientation.Horizontal,
            Length = 0f,
            Color = UiPalette.White(0.12f),
            Margin = new Thickness(0f, 0f, 0f, compact ? 10f : 16f)
        }, 0, 0, columnSpan: 4);
        _slotNote = new UiLabel(theme.Body, string.Empty, compact ? 15f : 17f, theme.TextSecondary)
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        footer.Add(_slotNote, 1, 0);
        footer.Add(delete, 1, 1);
        footer.Add(save, 1, 2);
        footer.Add(load, 1, 3);
        stack.Add(footer, 3, 0);
        panel.AddChild(stack);
        return panel;
    }

    /// <summary>
    /// Shared frame for every detail and save panel. Compact shells get a more opaque tint (alpha
    /// 235 instead of 199) and tighter padding.
    /// </summary>
    private GlassPanel DetailPanel(UiTheme theme) => new(theme)
    {
        Tint = Bgra32.FromRgba(12, 14, 15, Size == ShellSize.Compact ? (byte)235 : (byte)199),
        Border = UiPalette.White(0.12f),
        Padding = Size == ShellSize.Compact ? new Thickness(16f, 12f) : new Thickness(28f, 28f)
    };

    /// <summary>
    /// Activating the highlighted tile while it has content loads it. Any other activation moves
    /// the highlight, updates every tile's Selected flag, and calls RefreshSlots so the footer note
    /// names the new slot.
    /// </summary>
    private void SelectSlot(int index)
    {
        // Selecting the already selected slot is the "click to load" gesture, so a mouse
        // can load without a separate button while the keyboard still uses Enter.
        if (index == _selectedSlot && _slots[index].Content != null)
        {
            LoadSelectedSlot();
            return;
        }
        _selectedSlot = index;
        for (int i = 0; i < _slots.Count; i++)
        {
            _slots[i].Selected = i == index;
        }
        RefreshSlots();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. Otherwise the profile becomes active, any open form
    /// closes, and Refresh redraws the cards, summary and save slots for that profile.
    /// </summary>
    private void SelectProfile(int index)
    {
        if (index < 0 || index >= Context.Config.Profiles.Count)
        {
            return;
        }
        Context.Config.ActiveIndex = index;
        ShowProfileDetails();
        Refresh();
    }

    /// <summary>
    /// At sixteen profiles the form stays closed and the summary shows a limit message. Otherwise
    /// the form is reset: empty name, difficulty copied from the active profile, unlock toggle off,
    /// no error.
    /// </summary>
    private void ShowCreateDetails()
    {
        if (Context.Config.Profiles.Count >= 16)
        {
            ShowProfileDetails();
            SetDetailsMessage("Profile limit reached (16).");
            return;
        }
        _mode = DetailMode.Create;
        if (_name != null)
        {
            _name.Text = string.Empty;
            _pendingFocus = _name;
        }
        if (_difficulty != null)
        {
            // With no active profile this uses 1. The value is clamped to the range of
            // AiDifficultyNames.All, so an out-of-range stored difficulty still gives a valid
            // dropdown index.
            _difficulty.SelectedIndex =
                System.Math.Clamp(Context.Config.Active?.Difficulty ?? 1, 0,
                    AiDifficultyNames.All.Length - 1);
        }
        if (_unlockAllMissions != null)
        {
            _unlockAllMissions.Value = false;
        }
        if (_formError != null)
        {
            _formError.Text = string.Empty;
        }
        UpdateModeVisibility();
    }

    /// <summary>
    /// Does nothing without an active profile. Otherwise it fills the box with the current name and
    /// queues focus on it.
    /// </summary>
    private void ShowRenameDetails()
    {
        PlayerProfile? profile = Context.Config.Active;
        if (profile == null)
        {
            return;
        }
        _mode = DetailMode.Rename;
        if (_newName != null)
        {
            _newName.Text = profile.Name;
            _pendingFocus = _newName;
        }
        if (_renameError != null)
        {
            _renameError.Text = string.Empty;
        }
        UpdateModeVisibility();
    }

    /// <summary>
    /// Trims only trailing spaces and tabs, so "Ana \t" becomes "Ana" but leading blanks are kept.
    /// The duplicate check ignores case and skips the profile itself, so a change of case alone
    /// passes. The config rename runs first, then the save store is moved to the new name, then
    /// profiles are persisted.
    /// </summary>
    private void RenameProfile()
    {
        PlayerProfile? profile = Context.Config.Active;
        if (profile == null)
        {
            ShowProfileDetails();
            return;
        }
        string value = _newName?.Text ?? string.Empty;
        string trimmed = value.TrimEnd(' ', '\t');
        string? error = trimmed.Length == 0
            ? "Enter a profile name to continue."
            : Context.Config.Profiles.Any(other => other != profile &&
                string.Equals(other.Name, trimmed, System.StringComparison.OrdinalIgnoreCase))
                ? "That profile name is already in use."
                : null;
        if (error != null)
        {
            if (_renameError != null)
            {
                _renameError.Text = error;
            }
            _pendingFocus = _newName;
            return;
        }

        // Read before the config call, so the save store can be moved from the old name to
        // whatever name the config ends up storing in profile.Name.
        string oldName = profile.Name;
        string requestedName = GameConfig.Truncate(trimmed);
        // Compares the truncated request with an exact, case-sensitive match. An unchanged name
        // just closes the form without touching config or saves.
        if (string.Equals(oldName, requestedName, System.StringComparison.Ordinal))
        {
            ShowProfileDetails();
            return;
        }
        if (!Context.Config.RenameProfile(Context.Config.ActiveIndex, trimmed))
        {
            if (_renameError != null)
            {
                _renameError.Text = "The profile could not be renamed.";
            }
            return;
        }

        Context.Saves.RenameProfile(oldName, profile.Name);
        Context.Host.SaveProfiles();
        ShowProfileDetails();
        Refresh();
        SetDetailsMessage($"Renamed {oldName} to {profile.Name}.");
    }

    /// <summary>
    /// Returns without opening the panel when only one profile is left or none is active. It counts
    /// save slots owned by the profile, matching names without regard to case, and the prompt says
    /// "1 associated save slot" or "3 associated save slots" to match. Focus goes to the first
    /// button found under the delete panel.
    /// </summary>
    private void ShowDeleteDetails()
    {
        if (Context.Config.Profiles.Count <= 1 || Context.Config.Active is not { } profile)
        {
            return;
        }
        _mode = DetailMode.ConfirmDelete;
        int ownedSlots = Context.Saves.Slots.Count(slot =>
            string.Equals(slot.ProfileName, profile.Name, System.StringComparison.OrdinalIgnoreCase));
        if (_deletePrompt != null)
        {
            _deletePrompt.Text = string.Create(CultureInfo.InvariantCulture,
                $"Delete {profile.Name} and {ownedSlots} associated {(ownedSlots == 1 ? "save slot" : "save slots")}? Their profile settings, campaign progress, and screenshots will be removed.");
        }
        UpdateModeVisibility();
        _pendingFocus = _deleteDetails?.Descendants().OfType<UiButton>().FirstOrDefault();
    }

    /// <summary>
    /// Clears _pendingFocus as well, so focus queued for a form that is now hidden is never
    /// applied.
    /// </summary>
    private void ShowProfileDetails()
    {
        _mode = DetailMode.Profile;
        _pendingFocus = null;
        UpdateModeVisibility();
    }

    /// <summary>
    /// Does nothing until BuildDetails has created all four panels.
    /// </summary>
    private void UpdateModeVisibility()
    {
        if (_profileDetails == null || _createDetails == null || _deleteDetails == null || _renameDetails == null)
        {
            return;
        }
        _renameDetails.Visibility = _mode == DetailMode.Rename ? Visibility.Visible : Visibility.Collapsed;
        _profileDetails.Visibility = _mode == DetailMode.Profile ? Visibility.Visible : Visibility.Collapsed;
        _createDetails.Visibility = _mode == DetailMode.Create ? Visibility.Visible : Visibility.Collapsed;
        _deleteDetails.Visibility = _mode == DetailMode.ConfirmDelete ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks run in order: the sixteen-profile limit, an empty trimmed name, then a name already
    /// in use ignoring case. Only then is Context.Config.CreateProfile called. Each failure leaves
    /// the form open with a message, and the two name errors also queue focus back to the name box.
    /// </summary>
    private void CreateProfile()
    {
        string name = _name?.Text ?? string.Empty;
        int difficulty = _difficulty?.SelectedIndex ?? 1;
        bool unlockAll = _unlockAllMissions?.Value ?? false;
        string trimmed = name.TrimEnd(' ', '\t');
        if (Context.Config.Profiles.Count >= 16)
        {
            SetFormError("You can keep at most 16 profiles.");
            return;
        }
        if (trimmed.Length == 0)
        {
            SetFormError("Enter a profile name to continue.");
            _pendingFocus = _name;
            return;
        }
        if (Context.Config.Profiles.Any(profile =>
                string.Equals(profile.Name, trimmed, System.StringComparison.OrdinalIgnoreCase)))
        {
            SetFormError("That profile name is already in use.");
            _pendingFocus = _name;
            return;
        }
        if (!Context.Config.CreateProfile(name, difficulty))
        {
            SetFormError("The profile could not be created.");
            return;
        }
        // Skipped when the campaign has no missions. Otherwise the active profile's ActiveMission
        // becomes the last mission's Id, so UnlockedOf counts all missions.
        if (unlockAll && Context.Missions.Count > 0 && Context.Config.Active is { } profile)
        {
            profile.ActiveMission = Context.Missions[^1].Id;
        }
        Context.Host.SaveProfiles();
        ShowProfileDetails();
        Refresh();
        SetDetailsMessage($"Created {Context.Config.Active?.Name} on {AiDifficultyNames.Of(difficulty)}.");
    }

    /// <summary>
    /// Reads the name first, then removes the profile's saves from the store, then removes the
    /// profile from the config. Profiles are persisted and the screen refreshed only if the config
    /// delete returns true.
    /// </summary>
    private void DeleteProfile()
    {
        if (Context.Config.Profiles.Count <= 1 || Context.Config.Active is not { } active)
        {
            ShowProfileDetails();
            return;
        }
        string name = active.Name;
        int deletedSlots = Context.Saves.DeleteByProfile(name);
        if (!Context.Config.DeleteProfile(Context.Config.ActiveIndex))
        {
            return;
        }
        Context.Host.SaveProfiles();
        ShowProfileDetails();
        Refresh();
        // The message matches the count, e.g. "Deleted Ana and 1 save slot." or "... and 0 save
        // slots."
        SetDetailsMessage($"Deleted {name} and {deletedSlots} {(deletedSlots == 1 ? "save slot" : "save slots")}.");
    }

    /// <summary>
    /// Writes the active profile's current mission, a host-captured thumbnail with its size, the
    /// current local time and the host's played mods into the selected slot. RefreshSlots then
    /// redraws the tiles and the footer note.
    /// </summary>
    private void SaveToSelectedSlot()
    {
        PlayerProfile? profile = Context.Config.Active;
        if (profile == null)
        {
            return;
        }
        int slot = _selectedSlot;
        int missionId = profile.ActiveMission;
        Bgra32[] thumbnail = Context.Host.CaptureThumbnail(out int width, out int height);
        Context.Saves.Save(slot, profile.Name, missionId, MissionName(missionId),
            System.DateTimeOffset.Now, thumbnail, width, height, Context.Host.PlayedMods);
        RefreshSlots();
    }

    /// <summary>
    /// An empty slot does nothing. If the save lists mods that are now off, the first load only
    /// records the slot and shows a warning. A second load of the same slot clears the record and
    /// starts the mission with the profile's current difficulty.
    /// </summary>
    private void LoadSelectedSlot()
    {
        PlayerProfile? profile = Context.Config.Active;
        if (profile == null)
        {
            return;
        }
        Saves.SaveSlot? slot = Context.Saves.Find(profile.Name, _selectedSlot);
        if (slot == null)
        {
            return;
        }
        var missing = Core.Content.ModReference.Missing(slot.Mods, Context.Host.PlayedMods);
        // Example: loading slot index 2 with a missing mod sets _confirmedSlot to 2 and returns.
        // Loading index 2 again skips this branch and starts the mission.
        if (missing.Count > 0 && _confirmedSlot != _selectedSlot)
        {
            // The save was made with mods that are now off, so name exactly what is
            // involved and ask once before loading it.
            _confirmedSlot = _selectedSlot;
            SetDetailsMessage("Saved with mods that are off: "
                + string.Join(", ", missing)
                + ". Load it again to play it anyway.");
            return;
        }
        _confirmedSlot = -1;
        Context.Host.StartMission(slot.MissionId, profile.Difficulty);
    }

    private void DeleteSelectedSlot()
    {
        PlayerProfile? profile = Context.Config.Active;
        if (profile == null)
        {
            return;
        }
        // Redraws only when the store reports that a save was removed.
        if (Context.Saves.Delete(profile.Name, _selectedSlot))
        {
            RefreshSlots();
        }
    }

    /// <summary>
    /// Cards past the profile count are collapsed and the others are filled in. The card shows the
    /// mission as "mission 3 · Name" and the summary stat as "03 · Name". Both fall back to
    /// MissionName when the id is not in the campaign. The save slots are refreshed last.
    /// </summary>
    private void Refresh()
    {
        int profileCount = Context.Config.Profiles.Count;
        for (int i = 0; i < _cards.Count; i++)
        {
            ProfileCard card = _cards[i];
            if (i >= profileCount)
            {
                card.Visibility = Visibility.Collapsed;
                continue;
            }
            PlayerProfile profile = Context.Config.Profiles[i];
            card.Visibility = Visibility.Visible;
            card.Name = profile.Name;
            card.Active = i == Context.Config.ActiveIndex;
            card.Difficulty = AiDifficultyNames.Of(profile.Difficulty);
            card.Progress = ProgressOf(profile);
            card.Unlocked = UnlockedOf(profile);
            card.Total = Context.Missions.Count;
            MissionInfo? mission = Context.Missions.FirstOrDefault(mission => mission.Id == profile.ActiveMission);
            card.Mission = mission == null
                ? MissionName(profile.ActiveMission)
                : string.Create(CultureInfo.InvariantCulture, $"mission {mission.Number} · {mission.Name}");
        }
        if (Context.Config.Active is { } active)
        {
            if (_profileName != null)
            {
                _profileName.Text = active.Name;
            }
            if (_profileDifficulty != null)
            {
                _profileDifficulty.Value = AiDifficultyNames.Of(active.Difficulty);
            }
            if (_profileProgress != null)
            {
                _profileProgress.Value = string.Create(CultureInfo.InvariantCulture,
                    $"{UnlockedOf(active)} / {Context.Missions.Count}");
            }
            if (_profileMission != null)
            {
                MissionInfo? mission = Context.Missions
                    .FirstOrDefault(mission => mission.Id == active.ActiveMission);
                _profileMission.Value = mission == null
                    ? MissionName(active.ActiveMission)
                    : string.Create(CultureInfo.InvariantCulture, $"{mission.Number:00} · {mission.Name}");
            }
        }
        if (_profileCount != null)
        {
            _profileCount.Text = System.FormattableString.Invariant(
                $"{profileCount} / 16");
        }
        if (_deleteProfile != null)
        {
            // Disabled at one profile, matching the guards in ShowDeleteDetails and DeleteProfile.
            // The tooltip explains why.
            _deleteProfile.IsEnabled = profileCount > 1;
            _deleteProfile.Tooltip = profileCount > 1
                ? "Permanently delete this profile and every save slot belonging to it."
                : "Keep at least one profile so campaign progress and difficulty always have an owner.";
        }
        RefreshSlots();
    }

    /// <summary>
    /// Looks up each slot for the active profile, and without one every tile is blank. Content is
    /// the mission name or null, and Detail is the save time in local time using the current
    /// culture's short "g" format. The title counts tiles that are not empty, e.g. "SAVES  ·  3 OF
    /// 8 USED".
    /// </summary>
    private void RefreshSlots()
    {
        string? profileName = Context.Config.Active?.Name;
        for (int i = 0; i < _slots.Count; i++)
        {
            Saves.SaveSlot? slot = profileName == null ? null : Context.Saves.Find(profileName, i);
            _slots[i].Content = slot?.MissionName;
            _slots[i].Detail = slot == null ? string.Empty : slot.SavedAt.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
        }
        int used = _slots.Count(slot => !slot.IsEmpty);
        if (_savesTitle != null)
        {
            _savesTitle.Text = string.Create(CultureInfo.InvariantCulture,
                $"SAVES  ·  {used} OF {_slots.Count} USED");
        }
        // The range check keeps the note from reading outside the tile list.
        if (_slotNote != null && _selectedSlot is >= 0 && _selectedSlot < _slots.Count)
        {
            Saves.SaveSlot? selected = profileName == null ? null : Context.Saves.Find(profileName, _selectedSlot);
            _slotNote.Text = selected == null
                ? string.Create(CultureInfo.InvariantCulture, $"Slot {_selectedSlot + 1:00} · Empty")
                : string.Create(CultureInfo.InvariantCulture, $"Slot {_selectedSlot + 1:00} · {selected.MissionName}");
        }
    }

    /// <summary>
    /// Returns the 1-based position of the profile's active mission in Context.Missions: an active
    /// third mission gives 3. An id not in the list gives 1, or 0 when there are no missions.
    /// </summary>
    private int UnlockedOf(PlayerProfile profile)
    {
        for (int i = 0; i < Context.Missions.Count; i++)
        {
            if (Context.Missions[i].Id == profile.ActiveMission)
            {
                return i + 1;
            }
        }
        return Context.Missions.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Uses the same position as UnlockedOf. An unknown mission id falls back to index 0, so the
    /// text reads "1/N UNLOCKED", and an empty campaign gets a fixed unavailable text instead.
    /// </summary>
    private string ProgressOf(PlayerProfile profile)
    {
        if (Context.Missions.Count == 0)
        {
            return "CAMPAIGN PROGRESS  ·  mission data unavailable";
        }
        int active = 0;
        for (int i = 0; i < Context.Missions.Count; i++)
        {
            if (Context.Missions[i].Id == profile.ActiveMission)
            {
                active = i;
                break;
            }
        }
        return System.FormattableString.Invariant(
            $"CAMPAIGN PROGRESS  ·  {active + 1}/{Context.Missions.Count} UNLOCKED");
    }

    /// <summary>
    /// Known ids give the two-digit number, two spaces and the name, e.g. "07  Name". Unknown ids
    /// give "MISSION " followed by the id.
    /// </summary>
    private string MissionName(int missionId)
    {
        foreach (MissionInfo mission in Context.Missions)
        {
            if (mission.Id == missionId)
            {
                return $"{mission.Number:00}  {mission.Name}";
            }
        }
        return $"MISSION {missionId}";
    }

    private void SetFormError(string message)
    {
        if (_formError != null)
        {
            _formError.Text = message;
        }
    }

    /// <summary>
    /// An empty message hides the label, and any other text shows it.
    /// </summary>
    private void SetDetailsMessage(string message)
    {
        if (_detailsMessage != null)
        {
            _detailsMessage.Text = message;
            _detailsMessage.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
