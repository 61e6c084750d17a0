/*
 * Builds and runs the profile management screen: a rail of profile cards, a details area that
 * switches between viewing, creating and confirming deletion of a profile, and an eight-slot save
 * grid for the active profile. BuildContent creates every widget once and keeps references in
 * fields, and Refresh and RefreshSlots later copy the current config and save data into them. Each
 * action (select, create, delete, save, load) changes Context.Config or Context.Saves and then
 * calls Refresh or RefreshSlots. Focus requests are held in _pendingFocus and applied later in
 * OnUpdate, so a panel can become visible before its control takes focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarnoVik.Core.Content;
using GarnoVik.Frontend.Saves;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Config;
using GarnoVik.UI;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Kit.Widgets;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Widgets;
using Colors = GarnoVik.UI.Widgets.UiPalette;

namespace GarnoVik.Frontend.Screens;

public sealed class ProfilesScreen : ShellScreen
{
    /// <summary>
    /// Chooses which of the three detail panels UpdateModeVisibility shows. Only one is visible at
    /// a time.
    /// </summary>
    private enum DetailMode
    {
        Profile,
        Create,
        ConfirmDelete
    }

    private DetailMode _mode;
    /// <summary>
    /// Eight slots laid out four per row give two rows, matching the two star rows added in
    /// BuildSaves.
    /// </summary>
    private const int SlotCount = 8;
    private const int SlotColumns = 4;

    /// <summary>
    /// A fixed pool of cards, filled or collapsed by Refresh.
    /// </summary>
    private readonly List<ProfileCard> _cards = [];
    private readonly List<SlotTile> _slots = [];
    private GlassPanel? _profileDetails;
    private GlassPanel? _createDetails;
    private GlassPanel? _deleteDetails;
    /// <summary>
    /// The slot whose missing-mods warning has already been shown once, so the next LOAD on it goes
    /// ahead. -1 means no slot is waiting for confirmation.
    /// </summary>
    private int _confirmedSlot = -1;
    /// <summary>
    /// Defaults to slot 0. BuildSaves reads it to mark the first selected tile.
    /// </summary>
    private int _selectedSlot;
    private TextBox? _name;
    private Dropdown? _difficulty;
    private Toggle? _unlockAllMissions;
    private Label? _profileName;
    private Stat? _profileDifficulty;
    private Stat? _profileProgress;
    private Stat? _profileMission;
    private Label? _detailsMessage;
    private Label? _formError;
    private Label? _deletePrompt;
    private Button? _deleteProfile;
    /// <summary>
    /// Applied in OnUpdate only once the control reports CanFocus. A request made while its panel
    /// is still collapsed therefore waits instead of being lost.
    /// </summary>
    private Control? _pendingFocus;

    public ProfilesScreen(ShellContext context) : base(context)
    {
    }

    protected override ShellTab Tab => ShellTab.Profile;

    protected override IReadOnlyList<KeyHint> Hints =>
    [
        new("CLICK", "Set active"),
        new("ENTER", "Load save"),
        new("ESC", "Back")
    ];

    /// <summary>
    /// Lays out a 600-wide profile rail in column 0 and the details and saves workspace filling
    /// column 1.
    /// </summary>
    protected override UiElement BuildContent(LayoutContext context)
    {
        var theme = Context.Theme;
        var root = new Grid
        {
            ColumnSpacing = 32,
            Padding = new Thickness(64, 48, 64, 40),
            ColumnDefinitions = { GridLength.Absolute(600), GridLength.Star },
            RowDefinitions = { GridLength.Star }
        };

        root.Add(BuildProfileRail(theme), 0, 0);
        root.Add(BuildWorkspace(theme), 0, 1);
        // Runs after both halves are built, because Refresh writes into the card, stat and slot
        // fields those builders assign.
        Refresh();
        return root;
    }

    /// <summary>
    /// In the create or delete panel, Back returns to the profile view and skips base.HandleInput.
    /// In the profile view, Back falls through to the base screen.
    /// </summary>
    protected override bool HandleInput(UiNavigation nav, GarnoVik.Input.InputState input)
    {
        if (nav.Back && _mode != DetailMode.Profile)
        {
            ShowProfileDetails();
            return false;
        }

        return base.HandleInput(nav, input);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        // The pattern match also covers null, so nothing happens until a request exists and the
        // control can take focus. The request is cleared only after it is applied.
        if (_pendingFocus is { CanFocus: true })
        {
            Focus?.Focus(_pendingFocus);
            _pendingFocus = null;
        }
    }

    private Grid BuildProfileRail(UiTheme theme)
    {
        var grid = new Grid { RowSpacing = 20 };
        grid.ColumnDefinitions.Add(GridLength.Star);
        grid.RowDefinitions.Add(GridLength.Auto);
        grid.RowDefinitions.Add(GridLength.Auto);
        grid.RowDefinitions.Add(GridLength.Star);
        grid.RowDefinitions.Add(GridLength.Auto);
        grid.Add(new SectionTitle(theme, "Operatives", "Player profiles")
        {
            HorizontalAlignment = HorizontalAlignment.Center
        }, 0, 0);

        grid.Add(new Label(theme.Body, "Choose the operative whose progress and difficulty you want to use.", 16, Colors.TextTertiary)
        {
            Wrap = true
        }, 1, 0);

        var scroll = new ScrollView(theme);
        var list = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        _cards.Clear();
        // Builds 16 hidden cards up front, the same number as the profile limit checked in
        // ShowCreateDetails and CreateProfile. Each card's Activated handler captures its own copy
        // of the index, so it selects the profile at that position.
        for (var i = 0; i < 16; i++)
        {
            var index = i;
            var card = new ProfileCard(theme, string.Empty)
            {
                Visibility = Visibility.Collapsed,
                Id = $"profile-card-{i}"
            };
            card.Activated += _ => SelectProfile(index);
            _cards.Add(card);
            list.AddChild(card);
        }

        scroll.SetContent(list);
        grid.Add(scroll, 2, 0);
        var addProfile = new Button(theme, "NEW PROFILE")
        {
            Accent = ButtonAccent.Gold,
            Font = theme.Display,
            TextSize = 22,
            Tracking = 0.2f,
            Padding = new Thickness(24, 20, 24, 20),
            Tooltip = "Create a new player profile with its own campaign difficulty."
        };
        addProfile.Activated += _ => ShowCreateDetails();
        grid.Add(addProfile, 3, 0);
        return grid;
    }

    private Grid BuildWorkspace(UiTheme theme)
    {
        // The auto row holds the stacked detail panels and the star row gives the remaining height
        // to the save grid.
        var grid = new Grid { RowSpacing = 24, ColumnDefinitions = { GridLength.Star }, RowDefinitions = { GridLength.Auto, GridLength.Star } };
        var details = new Panel();
        _profileDetails = BuildProfileDetails(theme);
        _createDetails = BuildCreateDetails(theme);
        // All three panels share one Panel container. The create and delete panels start collapsed
        // so the profile view shows first, before _mode is ever assigned.
        _deleteDetails = BuildDeleteDetails(theme);
        _createDetails.Visibility = Visibility.Collapsed;
        _deleteDetails.Visibility = Visibility.Collapsed;
        details.AddChild(_profileDetails);
        details.AddChild(_createDetails);
        details.AddChild(_deleteDetails);
        grid.Add(details, 0, 0);
        grid.Add(BuildSaves(theme), 1, 0);
        return grid;
    }

    private GlassPanel BuildProfileDetails(UiTheme theme)
    {
        var panel = DetailPanel(theme);
        var row = new Grid { ColumnSpacing = 24 };
        row.ColumnDefinitions.Add(GridLength.Star);
        row.ColumnDefinitions.Add(GridLength.Auto);
        row.RowDefinitions.Add(GridLength.Auto);

        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 18 };
        content.AddChild(new Eyebrow(theme, "Active profile"));
        _profileName = new Label(theme.Display, string.Empty, 112, theme.Text);
        content.AddChild(_profileName);
        var stats = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 40, Margin = new Thickness(0, 8, 0, 0) };
        _profileDifficulty = new Stat(theme, "Difficulty") { ValueColor = theme.Accent };
        _profileProgress = new Stat(theme, "Campaign progress");
        _profileMission = new Stat(theme, "Current mission");
        stats.Add(_profileDifficulty, 0f);
        stats.Add(_profileProgress, 0f);
        stats.Add(_profileMission, 0f);
        content.AddChild(stats);
        _detailsMessage = new Label(theme.Body, string.Empty, 16, theme.TextMuted);
        content.AddChild(_detailsMessage);
        row.Add(content, 0, 0);

        // Refresh enables this button only when more than one profile exists, and updates its
        // tooltip to match.
        _deleteProfile = new Button(theme, "DELETE PROFILE")
        {
            Accent = ButtonAccent.Destructive,
            TextSize = 17,
            Tracking = 0.18f,
            Padding = new Thickness(24, 16, 24, 16),
            VerticalAlignment = VerticalAlignment.Bottom,
            Tooltip = "Permanently delete this profile and every save slot belonging to it."
        };
        _deleteProfile.Activated += _ => ShowDeleteDetails();
        row.Add(_deleteProfile, 0, 1);

        panel.AddChild(row);
        return panel;
    }

    private GlassPanel BuildCreateDetails(UiTheme theme)
    {
        var panel = DetailPanel(theme);
        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10 };
        content.AddChild(new SectionTitle(theme, "New operative", "Create profile")
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        });
        content.AddChild(new Label(
            theme.Body,
            "Campaign difficulty belongs to the profile and applies whenever it is active.",
            16,
            theme.TextMuted)
        {
            Wrap = true
        });
        _name = new TextBox(theme)
        {
            Id = "profile-name",
            Placeholder = "Enter profile name",
            MaxLength = 31,
            Tooltip = "Names must be unique and can be up to 31 characters."
        };
        content.AddChild(_name);
        // Starts at index 1, and ShowCreateDetails resets it each time the form opens.
        _difficulty = new Dropdown(
            theme,
            "Difficulty",
            AiDifficultyNames.All,
            1)
        {
            Tooltip = "Easy, Normal, and Hard are saved with this profile."
        };
        content.AddChild(_difficulty);
        _unlockAllMissions = new Toggle(theme, "Temporary: unlock all missions", false)
        {
            Tooltip = "Testing option: make every campaign mission available for this profile."
        };
        content.AddChild(_unlockAllMissions);
        _formError = new Label(theme.Body, string.Empty, 16, theme.Danger)
        {
        };
        content.AddChild(_formError);
        var buttons = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 12 };
        var create = new Button(theme, "CREATE PROFILE") { Accent = ButtonAccent.Gold, CutCorner = 10, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 14, 26, 14) };
        create.Activated += _ => CreateProfile();
        var cancel = new Button(theme, "CANCEL") { Accent = ButtonAccent.Muted, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 14, 26, 14) };
        cancel.Activated += _ => ShowProfileDetails();
        buttons.Add(create, 0);
        buttons.Add(cancel, 0);
        content.AddChild(buttons);
        panel.AddChild(content);
        return panel;
    }

    private GlassPanel BuildDeleteDetails(UiTheme theme)
    {
        var panel = DetailPanel(theme);
        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 12 };
        content.AddChild(new SectionTitle(theme, "Delete profile", "Remove this operative?")
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            EyebrowColor = theme.Destructive,
            Margin = new Thickness(0, 0, 0, 6)
        });
        _deletePrompt = new Label(theme.Body, string.Empty, 17, UiPalette.TextBody)
        {
            Wrap = true
        };
        content.AddChild(_deletePrompt);
        content.AddChild(new Label(theme.Body, "This cannot be undone.", 16, theme.Destructive));
        var buttons = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 12, Margin = new Thickness(0, 8, 0, 0) };
        var delete = new Button(theme, "DELETE PERMANENTLY")
        {
            Accent = ButtonAccent.Destructive,
            TextSize = 17,
            Tracking = 0.18f,
            Padding = new Thickness(26, 14, 26, 14)
        };
        delete.Activated += _ => DeleteProfile();
        var cancel = new Button(theme, "CANCEL") { Accent = ButtonAccent.Muted, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 14, 26, 14) };
        cancel.Activated += _ => ShowProfileDetails();
        buttons.Add(delete, 0);
        buttons.Add(cancel, 0);
        content.AddChild(buttons);
        panel.AddChild(content);
        return panel;
    }

    private GlassPanel BuildSaves(UiTheme theme)
    {
        var panel = new GlassPanel(theme) { Padding = new Thickness(44, 32, 44, 32) };
        var content = new Grid { RowSpacing = 20 };
        content.ColumnDefinitions.Add(GridLength.Star);
        content.ColumnDefinitions.Add(GridLength.Auto);
        content.RowDefinitions.Add(GridLength.Auto);
        content.RowDefinitions.Add(GridLength.Star);
        content.Add(new Eyebrow(theme, "Profile saves")
        {
            VerticalAlignment = VerticalAlignment.Center
        }, 0, 0);
        var actions = new FlexPanel { Orientation = Orientation.Horizontal, Gap = 10 };
        var save = new Button(theme, "SAVE") { Accent = ButtonAccent.Gold, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 12, 26, 12) };
        save.Activated += _ => SaveToSelectedSlot();
        var load = new Button(theme, "LOAD") { Accent = ButtonAccent.Muted, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 12, 26, 12) };
        load.Activated += _ => LoadSelectedSlot();
        var delete = new Button(theme, "DELETE SAVE") { Accent = ButtonAccent.Destructive, TextSize = 17, Tracking = 0.18f, Padding = new Thickness(26, 12, 26, 12) };
        delete.Activated += _ => DeleteSelectedSlot();
        actions.Add(save, 0);
        actions.Add(load, 0);
        actions.Add(delete, 0);
        content.Add(actions, 0, 1);

        var grid = new Grid { RowSpacing = 12, ColumnSpacing = 12, Id = "profile-saves" };
        grid.RowDefinitions.Add(GridLength.Star);
        grid.RowDefinitions.Add(GridLength.Star);
        for (var i = 0; i < SlotColumns; i++)
        {
            grid.ColumnDefinitions.Add(GridLength.Star);
        }

        _slots.Clear();
        for (var i = 0; i < SlotCount; i++)
        {
            var index = i;
            // Labels are 1-based and zero-padded under the invariant culture, so index 5 shows as
            // "Slot 06".
            var tile = new SlotTile(theme, string.Create(CultureInfo.InvariantCulture, $"Slot {i + 1:00}")) { Selected = i == _selectedSlot };
            tile.Activated += _ => SelectSlot(index);
            _slots.Add(tile);
            // Row is index / 4 and column is index % 4. Index 5 lands in row 1, column 1, and
            // index 3 in row 0, column 3.
            grid.Add(tile, i / SlotColumns, i % SlotColumns);
        }

        // Spans both columns of row 1, so the grid sits below the eyebrow and action buttons.
        content.Add(grid, 1, 0, 1, 2);
        panel.AddChild(content);
        return panel;
    }

    private static GlassPanel DetailPanel(UiTheme theme) =>
        new(theme) { Padding = new Thickness(44, 40, 44, 40) };

    /// <summary>
    /// Activating the slot that is already selected loads it, but only if RefreshSlots gave it
    /// content (a mission name). Otherwise the tile becomes the selection and every tile's
    /// highlight is updated.
    /// </summary>
    private void SelectSlot(int index)
    {
        if (index == _selectedSlot && _slots[index].Content is not null)
        {
            LoadSelectedSlot();
            return;
        }

        _selectedSlot = index;
        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].Selected = i == index;
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. A valid one becomes the active profile, returns the
    /// details area to the profile view and repaints everything from the new active profile.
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

    private void ShowCreateDetails()
    {
        // Above the limit the form never opens. The profile view shows the reason instead.
        if (Context.Config.Profiles.Count >= 16)
        {
            ShowProfileDetails();
            SetDetailsMessage($"Profile limit reached ({16}).");
            return;
        }

        _mode = DetailMode.Create;
        if (_name is not null)
        {
            _name.Text = string.Empty;
            _pendingFocus = _name;
        }

        if (_difficulty is not null)
        {
            // The form's difficulty defaults to the active profile's, or 1 with no active profile,
            // clamped to the dropdown's range. With three names, a stored value of 5 becomes 2.
            _difficulty.SelectedIndex = Math.Clamp(
                Context.Config.Active?.Difficulty ?? 1,
                0,
                AiDifficultyNames.All.Length - 1);
        }

        if (_unlockAllMissions is not null)
        {
            _unlockAllMissions.Value = false;
        }

        if (_formError is not null)
        {
            _formError.Text = string.Empty;
        }

        // Every form field is reset before the panel becomes visible, so reopening the form never
        // shows a previous entry or error.
        UpdateModeVisibility();
    }

    private void ShowDeleteDetails()
    {
        // Does nothing when there is no active profile or only one profile remains. Refresh also
        // disables the delete button in the one-profile case.
        if (Context.Config.Profiles.Count <= 1 || Context.Config.Active is not { } profile)
        {
            return;
        }

        _mode = DetailMode.ConfirmDelete;
        // Counts the saves whose owner matches the active profile's name, ignoring case, so the
        // prompt can state how many slots go with it.
        var saveCount = Context.Saves.Slots.Count(slot =>
            string.Equals(slot.ProfileName, profile.Name, StringComparison.OrdinalIgnoreCase));
        if (_deletePrompt is not null)
        {
            _deletePrompt.Text =
                $"Delete {profile.Name} and {saveCount} associated {(saveCount == 1 ? "save slot" : "save slots")}? " +
                "Their profile settings, campaign progress, and screenshots will be removed.";
        }

        UpdateModeVisibility();
        // Queues focus on the first Button found among the delete panel's descendants.
        _pendingFocus = _deleteDetails?.Descendants().OfType<Button>().FirstOrDefault();
    }

    private void ShowProfileDetails()
    {
        _mode = DetailMode.Profile;
        // Drops any queued focus so a form field does not take focus after its panel is hidden.
        _pendingFocus = null;
        UpdateModeVisibility();
    }

    private void UpdateModeVisibility()
    {
        // Returns early if called before BuildWorkspace has assigned all three panels.
        if (_profileDetails is null || _createDetails is null || _deleteDetails is null)
        {
            return;
        }

        _profileDetails.Visibility = _mode == DetailMode.Profile ? Visibility.Visible : Visibility.Collapsed;
        _createDetails.Visibility = _mode == DetailMode.Create ? Visibility.Visible : Visibility.Collapsed;
        _deleteDetails.Visibility = _mode == DetailMode.ConfirmDelete ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks run in order: profile limit, a name that is empty after trimming trailing spaces and
    /// tabs, then a case-insensitive duplicate name. Only then is Config.CreateProfile called. The
    /// duplicate check uses the trimmed name, but the typed text is what gets passed on.
    /// </summary>
    private void CreateProfile()
    {
        var typedName = _name?.Text ?? string.Empty;
        var difficulty = _difficulty?.SelectedIndex ?? 1;
        var unlockAll = _unlockAllMissions?.Value ?? false;
        var trimmed = typedName.TrimEnd(' ', '\t');
        if (Context.Config.Profiles.Count >= 16)
        {
            SetFormError($"You can keep at most {16} profiles.");
            return;
        }

        if (trimmed.Length == 0)
        {
            SetFormError("Enter a profile name to continue.");
            // Sends focus back to the name box so the user can correct the entry right away.
            _pendingFocus = _name;
            return;
        }
        if (Context.Config.Profiles.Any(profile =>
            string.Equals(profile.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            SetFormError("That profile name is already in use.");
            _pendingFocus = _name;
            return;
        }

        if (!Context.Config.CreateProfile(typedName, difficulty))
        {
            SetFormError("The profile could not be created.");
            return;
        }

        // The option sets the active profile's mission to the last mission's id. UnlockedOf counts
        // missions up to that position, so all of them show as unlocked. With three missions whose
        // ids are 10, 20 and 30, the profile becomes 3/3.
        if (unlockAll && Context.Missions.Count > 0)
        {
            if (Context.Config.Active is { } profile)
            {
                profile.ActiveMission = Context.Missions[^1].Id;
            }
        }

        // Profiles are persisted before the view is rebuilt. The confirmation message is set after
        // Refresh so the refresh cannot overwrite it.
        Context.Host.SaveProfiles();
        ShowProfileDetails();
        Refresh();
        SetDetailsMessage($"Created {Context.Config.Active?.Name} on {AiDifficultyNames.Of(difficulty)}.");
    }

    private void DeleteProfile()
    {
        // Repeats the guard from ShowDeleteDetails because the config may have changed while the
        // confirmation panel was open.
        if (Context.Config.Profiles.Count <= 1 || Context.Config.Active is not { } profile)
        {
            ShowProfileDetails();
            return;
        }

        // The name and save count are captured before removal because the message is built after
        // the profile is gone.
        var deletedName = profile.Name;
        // The profile's saves are deleted before the profile itself. If Config.DeleteProfile then
        // fails, the method returns without persisting or leaving the confirmation panel.
        var deletedSaveCount = Context.Saves.DeleteByProfile(profile.Name);
        if (!Context.Config.DeleteProfile(Context.Config.ActiveIndex))
        {
            return;
        }

        Context.Host.SaveProfiles();
        ShowProfileDetails();
        Refresh();
        SetDetailsMessage($"Deleted {deletedName} and {deletedSaveCount} {(deletedSaveCount == 1 ? "save slot" : "save slots")}.");
    }

    private void SaveToSelectedSlot()
    {
        var profile = Context.Config.Active;
        if (profile is null)
        {
            return;
        }

        // Writes to the selected slot under the active profile's name with its current mission, a
        // captured thumbnail, the current local time and the host's played mods. RefreshSlots then
        // shows the new entry.
        var slot = _selectedSlot;
        var missionId = profile.ActiveMission;
        var pixels = Context.Host.CaptureThumbnail(out var width, out var height);
        Context.Saves.Save(
            slot,
            profile.Name,
            missionId,
            MissionName(missionId),
            DateTimeOffset.Now,
            pixels,
            width,
            height,
            Context.Host.PlayedMods);
        RefreshSlots();
    }

    private void LoadSelectedSlot()
    {
        var profile = Context.Config.Active;
        if (profile is null)
        {
            return;
        }

        // Saves are looked up by profile name and slot, so an empty slot or another profile's save
        // does nothing here.
        var save = Context.Saves.Find(profile.Name, _selectedSlot);
        if (save is null)
        {
            return;
        }

        // When the save used mods that are now off, the first LOAD only warns and records the
        // slot. A second LOAD on the same slot starts the mission. For example, if slot 2 needs a
        // disabled mod, the first press sets _confirmedSlot to 2 and the second press loads it.
        // Selecting a different slot needs its own confirmation.
        var absent = ModReference.Missing(save.Mods, Context.Host.PlayedMods);
        if (absent.Count > 0 && _confirmedSlot != _selectedSlot)
        {
            _confirmedSlot = _selectedSlot;
            SetDetailsMessage(
                $"Saved with mods that are off: {string.Join(", ", absent)}. Load it again to play it anyway.");
            return;
        }

        _confirmedSlot = -1;
        // The mission starts at the active profile's current difficulty, not at any difficulty
        // stored with the save.
        Context.Host.StartMission(save.MissionId, profile.Difficulty);
    }

    private void DeleteSelectedSlot()
    {
        var profile = Context.Config.Active;
        if (profile is not null && Context.Saves.Delete(profile.Name, _selectedSlot))
        {
            RefreshSlots();
        }
    }

    /// <summary>
    /// Shows one card per profile up to the 16 cards built, collapses the rest, and marks the card
    /// at ActiveIndex as active.
    /// </summary>
    private void Refresh()
    {
        var profileCount = Context.Config.Profiles.Count;
        for (var i = 0; i < _cards.Count; i++)
        {
            var card = _cards[i];
            if (i >= profileCount)
            {
                card.Visibility = Visibility.Collapsed;
                continue;
            }

            var profile = Context.Config.Profiles[i];
            card.Visibility = Visibility.Visible;
            card.Name = profile.Name;
            card.Active = i == Context.Config.ActiveIndex;
            card.Difficulty = AiDifficultyNames.Of(profile.Difficulty) + " difficulty";
            card.Progress = ProgressOf(profile);
            card.Unlocked = UnlockedOf(profile);
            card.Total = Context.Missions.Count;
            card.Mission = "CURRENT  ·  " + MissionName(profile.ActiveMission);
        }

        // The profile view keeps its previous text when there is no active profile.
        if (Context.Config.Active is { } active)
        {
            if (_profileName is not null)
            {
                _profileName.Text = active.Name;
            }

            if (_profileDifficulty is not null)
            {
                _profileDifficulty.Value = AiDifficultyNames.Of(active.Difficulty);
            }

            if (_profileProgress is not null)
            {
                _profileProgress.Value = FormattableString.Invariant(
                    $"{UnlockedOf(active)}/{Context.Missions.Count} unlocked");
            }

            if (_profileMission is not null)
            {
                _profileMission.Value = MissionName(active.ActiveMission);
            }
        }

        if (_deleteProfile is not null)
        {
            _deleteProfile.IsEnabled = profileCount > 1;
            _deleteProfile.Tooltip = profileCount > 1
                ? "Permanently delete this profile and every save slot belonging to it."
                : "Keep at least one profile so campaign progress and difficulty always have an owner.";
        }

        // Slots are refreshed last because they depend on which profile is now active.
        RefreshSlots();
    }

    private void RefreshSlots()
    {
        var profileName = Context.Config.Active?.Name;
        for (var i = 0; i < _slots.Count; i++)
        {
            // With no active profile every slot reads as empty. An empty slot has null Content,
            // which SelectSlot uses to decide whether a second activation loads it.
            var save = profileName is null ? null : Context.Saves.Find(profileName, i);
            _slots[i].Content = save?.MissionName;
            // "g" gives the short date and time in the user's current culture, shown in local
            // time.
            _slots[i].Detail = save is null ? string.Empty : save.SavedAt.LocalDateTime.ToString(
                "g",
                CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Returns the 1-based position of the active mission in Context.Missions as the unlocked
    /// count. With mission ids 10, 20 and 30 and ActiveMission 20, the result is 2. An unknown
    /// mission counts as 1, or 0 when the mission list is empty.
    /// </summary>
    private int UnlockedOf(PlayerProfile profile)
    {
        for (var i = 0; i < Context.Missions.Count; i++)
        {
            if (Context.Missions[i].Id == profile.ActiveMission)
            {
                return i + 1;
            }
        }

        return Context.Missions.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Uses the same position rule as UnlockedOf, but renders it as card text. An unknown mission
    /// shows as 1/N, and an empty list returns a fixed message.
    /// </summary>
    private string ProgressOf(PlayerProfile profile)
    {
        if (Context.Missions.Count == 0)
        {
            return "CAMPAIGN PROGRESS  ·  mission data unavailable";
        }

        var current = 0;
        for (var i = 0; i < Context.Missions.Count; i++)
        {
            if (Context.Missions[i].Id == profile.ActiveMission)
            {
                current = i;
                break;
            }
        }

        return FormattableString.Invariant($"CAMPAIGN PROGRESS  ·  {current + 1}/{Context.Missions.Count} UNLOCKED");
    }

    /// <summary>
    /// Formats a known mission as its two-digit number, two spaces, then its name, so number 3
    /// appears as "03". An id not in the list falls back to "MISSION" plus the id.
    /// </summary>
    private string MissionName(int missionId)
    {
        foreach (var mission in Context.Missions)
        {
            if (mission.Id == missionId)
            {
                return $"{mission.Number:00}  {mission.Name}";
            }
        }

        return $"MISSION {missionId}";
    }

    /// <summary>
    /// Both message setters ignore calls made before their label exists.
    /// </summary>
    private void SetFormError(string message)
    {
        if (_formError is not null)
        {
            _formError.Text = message;
        }
    }

    private void SetDetailsMessage(string message)
    {
        if (_detailsMessage is not null)
        {
            _detailsMessage.Text = message;
        }
    }
}
