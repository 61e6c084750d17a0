/*
 * Builds and opens the new-mission wizard dialog. Card lists, number and text fields and a check
 * box are made up front, grouped into page contents by the private Stack and Form layouts, and
 * handed to a Wizard as five pages. Local functions (Blank, BlankGround, Target, Level) read the
 * current selections when they are called, so page checks, review lines and the final request all
 * agree. Create turns those selections into a NewMissionRequest for the caller's create delegate,
 * and the wizard's Finished event closes the dialog that Open returns.
 */
using System.Globalization;

using FentaTec.Core.Titles;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>
/// Makes a whole new mission rather than editing one. The new mission starts
/// from an existing level, which is left as it was.
/// </summary>
/// <remarks>
/// A wizard, not a dialogue: each page asks one question. The game and where
/// the mission may be played, the level that starts it, what the ground is
/// made of, and the name and number, before a review of what will be made.
/// Games, targets, levels and grounds are picked as cards.
/// </remarks>
internal static class NewMissionWizard
{
    public static Dialog Open(
        EditorRoot root,
        IEditorHost host,
        Func<NewMissionRequest, bool> create,
        MissionTarget target = MissionTarget.Retail,
        string name = "")
    {
        EditorTheme theme = root.Theme;
        // Card positions in games and levels match positions in these two lists, and every later
        // lookup by SelectedIndex relies on that.
        IReadOnlyList<GameTitle> titles = host.InstalledTitles;
        IReadOnlyList<MissionDescriptor> missions = host.Missions;

        // Which game the new mission is made for.
        OptionCards games = new(theme) { Horizontal = true };
        games.Cards = titles.Select(t => new OptionCard(
            t.DisplayName,
            t == host.Title ? "The game the editor has open." : "The editor switches to it first.",
            t == host.Title ? "open now" : string.Empty,
            true)).ToList();
        // IndexOf gives -1 when host.Title is not among the installed titles, and Math.Max turns
        // that into 0, so the first card is picked instead.
        games.SelectedIndex = Math.Max(0, titles.ToList().IndexOf(host.Title));

        // Where the mission may be played. A retail mission also plays in
        // FentaTec; the converse is not true.
        OptionCards targets = new(theme);
        // The order here is fixed: Target() maps index 1 to FentaTec and anything else to Retail.
        targets.Cards = new[]
        {
            new OptionCard(
                "Retail compatible",
                "Plays in the original game too. Kept to what it can load, and can be exported for it.",
                "recommended",
                true),
            new OptionCard(
                "FentaTec only",
                host.Title.Id == "igi1"
                    ? "Free to use what FentaTec adds, such as mountain areas. The original game cannot play it."
                    : "Free to use what FentaTec adds. The original game cannot play it.",
                string.Empty,
                true),
        };
        // Card 0 is Retail and card 1 is FentaTec only. Target() reads the same order back.
        targets.SelectedIndex = target == MissionTarget.Retail ? 0 : 1;

        // A Fill of 0 on both sections means each stands at its natural height rather than sharing
        // out spare space.
        var game = new Stack(theme, new (string Label, EditorElement Field, float Fill)[]
        {
            ("Game", games, 0),
            ("Runs in", targets, 0),
        });

        OptionCards levels = new(theme);
        levels.Cards = missions.Select(m => new OptionCard(
            $"{m.Id}.  {host.MissionName(m)}",
            m.MissionDirectory.TrimEnd('/'),
            host.Mission is { } open && open.Id == m.Id ? "open now" : string.Empty,
            true)).ToList();
        // FindIndex returns -1 when no mission is open or the open one is not listed, and that
        // falls back to the first level. With no missions the index stays 0, and the Level page's
        // Problem catches it because 0 is not below a count of zero.
        levels.SelectedIndex = Math.Max(0,
            missions.ToList().FindIndex(m => host.Mission is { } open && m.Id == open.Id));

        bool igi1 = host.Title.Id == "igi1";

        OptionCards starts = new(theme) { Horizontal = true };
        // The Blank card's last argument is true only when the open title's id is igi1, and its
        // description changes with the same test.
        starts.Cards = new[]
        {
            new OptionCard(
                "Copy of the level",
                "Everything in it comes too: buildings, soldiers, cutscenes, triggers and objectives.",
                string.Empty,
                true),
            new OptionCard(
                "Blank",
                igi1
                    ? "Its ground, sky and light, and the player with their kit. An exit ahead of them ends the mission."
                    : "Blank missions are for Project I.G.I. for now.",
                igi1 ? "bare minimum" : string.Empty,
                igi1),
        };
        // A new wizard always starts on "Copy of the level", so Blank() is false and the Ground
        // page is skipped until the user picks Blank.
        starts.SelectedIndex = 0;

        // Level has a Fill of 1, so the level list takes whatever height "Start with" leaves.
        var start = new Stack(theme, new (string Label, EditorElement Field, float Fill)[]
        {
            ("Start with", starts, 0),
            ("Level", levels, 1),
        });

        // The ground cards stay empty here and are filled in each time the Ground page is entered.
        var grounds = new OptionCards(theme);
        // The default seed comes from Random.Shared.Next(1, 1_000_000), so it lies between 1 and
        // 999,999, though the field accepts anything from 0 to int.MaxValue.
        var seedField = new NumberField(theme)
        {
            Decimals = 0,
            Minimum = 0,
            Maximum = int.MaxValue,
            Step = 1,
            Value = Random.Shared.Next(1, 1_000_000),
        };
        var seedForm = new Form(theme, new (string Text, EditorElement Field)[]
        {
            ("Seed", seedField),
        });

        var ground = new Stack(theme, new (string Label, EditorElement Field, float Fill)[]
        {
            ("Ground", grounds, 0),
            ("Seed", seedForm, 1),
        });

        // Whether the mission starts blank, and what ground it is then given.
        bool Blank() => starts.SelectedIndex == 1;
        // A copy always keeps its ground. On a blank, card 1 gives Flat, card 2 gives Seeded, and
        // card 0 or no selection (-1) gives Keep.
        BlankGround BlankGround() => !Blank() ? FentaTec.Editor.Core.Missions.BlankGround.Keep : grounds.SelectedIndex switch
        {
            1 => FentaTec.Editor.Core.Missions.BlankGround.Flat,
            2 => FentaTec.Editor.Core.Missions.BlankGround.Seeded,
            _ => FentaTec.Editor.Core.Missions.BlankGround.Keep,
        };

        // The seed is only offered when the ground is generated from it.
        void UpdateSeed() => seedForm.Visibility =
            grounds.SelectedIndex == 2
                ? Visibility.Visible : Visibility.Collapsed;

        // The seed row's visibility follows the ground choice live; Stack skips collapsed
        // sections, so the Seed label and field disappear together.
        grounds.SelectionChanged += _ => UpdateSeed();

        // The number after the highest one taken.
        int nextId = missions.Count == 0 ? 1 : missions.Max(m => m.Id) + 1;

        // Defaults to nextId, one above the highest id in use. With ids 1, 2 and 5 it is 6, and
        // with no missions it is 1.
        var number = new NumberField(theme)
        {
            Decimals = 0,
            Minimum = 1,
            Maximum = 999,
            Step = 1,
            Value = nextId,
        };

        // Validate checks the raw text, while the Details page's Problem checks the trimmed text,
        // so surrounding spaces do not count against the limit there.
        var nameField = new TextField(theme)
        {
            Text = name,
            Placeholder = "Mission name",
            // The original keeps at most 31 characters of a name.
            Validate = text => text.Length <= 31,
        };

        var campaign = new CheckBox(theme,
            "Play it after the campaign's last mission (it joins the mission menu)")
        {
            IsChecked = true,
        };

        // The check box row has an empty label, so Form leaves its label column blank.
        var form = new Form(theme, new (string Text, EditorElement Field)[]
        {
            ("Name", nameField),
            ("Number", number),
            (string.Empty, campaign),
        });

        var review = new Review(theme);

        // Declared before the wizard so the Finished handler can capture it. It is only assigned
        // by Dialog.Open at the end, so the handler uses ?. in case it runs while dialog is still
        // null.
        Dialog? dialog = null;

        // Pages are in the order they are shown; Create is called when "Create Mission" is
        // pressed.
        var wizard = new Wizard(theme, new[]
        {
            new WizardPage(
                "Game",
                "What is it for?",
                "The game decides which levels and objects there are; the target decides what the mission may use.",
                game)
            {
                // NextText names the chosen game when it differs from the open one, and null
                // leaves the button text to the wizard.
                Problem = () => titles.Count == 0 ? "No game is installed." : null,
                NextText = () => titles.ToList()[Math.Clamp(games.SelectedIndex, 0, titles.Count - 1)] != host.Title
                    ? "Switch to " + titles.ToList()[Math.Clamp(games.SelectedIndex, 0, titles.Count - 1)].DisplayName
                    : null,
                Leave = () =>
                {
                    // The index is clamped into the title list so a -1 or stale selection still
                    // picks a title.
                    var chosen = titles.ToList()[Math.Clamp(games.SelectedIndex, 0, titles.Count - 1)];
                    if (chosen == host.Title)
                    {
                        // Staying on the open game needs no switch, so Leave reports false.
                        return false;
                    }

                    // The switch carries the wizard's choices so far as strings: "wizard",
                    // "newmission", the target as "retail" or "fentatec", then the name's words.
                    var flags = new List<string> { "wizard", "newmission" };
                    flags.Add(Target() == MissionTarget.Retail ? "retail" : "fentatec");
                    // Split on spaces with empties dropped turns "  Dam  Raid " into "Dam" and
                    // "Raid".
                    flags.AddRange(nameField.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    var extra = flags.ToArray();
                    // The flags array is wrapped as the single element of an outer array before it
                    // is passed to SwitchTitle.
                    host.SwitchTitle(chosen.Id, new[] { extra });
                    return true;
                },
            },
            new WizardPage(
                "Level",
                "Start from which level?",
                "A copy takes everything in it; a blank takes the place and the player. The level itself is left as it was.",
                start)
            {
                Problem = () => levels.SelectedIndex < 0 || levels.SelectedIndex >= missions.Count
                    ? "Pick the level to start from."
                    : null,
            },
            new WizardPage("Ground", "What ground?", "The ground the blank mission is played on.", ground)
            {
                // The choice only exists on a blank mission; on a copy the
                // level's own ground is the only one there is, so the page is
                // stepped over.
                Entered = () =>
                {
                    // With igi1 the extent reads "0.5 km across round the player", since
                    // BlankGroundAcross formats 512 / 1000 = 0.512 with "0.#"; other titles cover
                    // the whole map.
                    string extent = host.Title.Id == "igi1"
                        ? BlankGroundAcross() + " km across round the player"
                        : "over the whole map";
                    // Replacing Cards may reset the selection, so the old index is kept and
                    // restored, with -1 on first entry becoming card 0.
                    var keep = grounds.SelectedIndex;
                    grounds.Cards = new[]
                    {
                        new OptionCard("Keep the level's ground", "The terrain as it shipped, with nothing else of the level on it.", string.Empty, true),
                        new OptionCard("Flat", "Level ground at the player's height, " + extent + ", blending into the level's ground.", string.Empty, true),
                        new OptionCard("Hills from a seed", "Rolling hills, " + extent + ". The same seed always gives the same hills.", string.Empty, true),
                    };
                    grounds.SelectedIndex = Math.Max(0, keep);
                    // The cards were just replaced, so the seed row is brought in line with the
                    // restored selection without waiting for a SelectionChanged.
                    UpdateSeed();
                },
                Skipped = () => !Blank(),
            },
            new WizardPage(
                "Details",
                "Name and number",
                "The name shows in the mission menu (at most 31 characters); the number is its place among the missions.",
                form)
            {
                Problem = () =>
                {
                    // An all-space name trims to empty and is refused here, though the field's own
                    // Validate accepts it.
                    if (nameField.Text.Trim().Length == 0)
                    {
                        return "Give the mission a name.";
                    }
                    if (nameField.Text.Trim().Length > 31)
                    {
                        return "The original keeps at most 31 characters of a name.";
                    }

                    // The number is rounded to an int the same way Create and the review do, so
                    // the id checked for a clash is the id that is made. For example, with mission
                    // 3 existing and 3 entered, the page reports mission 3 by its name.
                    int i = (int)Math.Round(number.Value);
                    MissionDescriptor? taken = missions.FirstOrDefault(m2 => m2.Id == i);
                    return taken is null
                        ? null
                        : $"Mission {i} is {host.MissionName(taken)} already.";
                },
            },
            new WizardPage(
                "Review",
                "Make this mission?",
                "Nothing is written until you create it. The game's own files are never changed.",
                review)
            {
                Entered = () => review.Lines = ReviewLines(),
            },
        }, "Create Mission", Create);

        // Closing the dialog is tied to the wizard finishing rather than to Create's result.
        wizard.Finished += () => dialog?.Close();

        // Returns null when the level index is outside the missions list, for example -1 or any
        // index when the list is empty.
        MissionDescriptor? Level() => levels.SelectedIndex < 0 || levels.SelectedIndex >= missions.Count
            ? null
            : missions[levels.SelectedIndex];

        MissionTarget Target() => targets.SelectedIndex == 1 ? MissionTarget.FentaTec : MissionTarget.Retail;

        // Returns false without calling create when no level is picked; otherwise the delegate's
        // answer is returned.
        bool Create()
        {
            MissionDescriptor? chosen = Level();
            // The seed is always passed rounded, even when the ground is not Seeded.
            return chosen is not null && create(new NewMissionRequest(chosen, nameField.Text.Trim(), (int)Math.Round(number.Value), campaign.IsChecked, Target())
            {
                Blank = Blank(),
                Ground = BlankGround(),
                Seed = (int)Math.Round(seedField.Value),
            });
        }

        // Built fresh each time the Review page is entered, so edits made after going back are
        // shown.
        IReadOnlyList<(string Term, string Detail, bool Warning)> ReviewLines()
        {
            MissionDescriptor? chosen = Level();
            // Level() is dereferenced with !, relying on the Level page's Problem having held back
            // any invalid index.
            var lines = new List<(string Term, string Detail, bool Warning)>
            {
                ("Game", host.Title.DisplayName, false),
                ("Runs in", Target() == MissionTarget.Retail ? "The original game and FentaTec" : "FentaTec only", false),
                ("Mission", $"{(int)Math.Round(number.Value)}. {nameField.Text.Trim()}", false),
                (starts.SelectedIndex == 1 ? "Blank on" : "Copy of", $"{chosen!.Id}. {host.MissionName(chosen)}", false),
                ("Ground", BlankGround() switch
                {
                    FentaTec.Editor.Core.Missions.BlankGround.Flat => "Flat",
                    FentaTec.Editor.Core.Missions.BlankGround.Seeded => "Generated from seed " + (int)Math.Round(seedField.Value),
                    _ => "The level's own",
                }, false),
                ("Folder", NewMission.DirectoryFor(chosen.MissionDirectory, (int)Math.Round(number.Value)), false),
                ("Menu", campaign.IsChecked ? "After the campaign's last mission" : "Not in the campaign; opened from the editor", false),
            };

            // A gap is legal, but worth pointing out.
            if ((int)Math.Round(number.Value) != nextId)
            {
                // The line is marked as a warning, so Review draws its detail in Theme.Warning.
                lines.Add(("Note", $"Numbers between {nextId - 1} and {(int)Math.Round(number.Value)} stay free.", true));
            }

            // Only a FentaTec-only target adds this note; Retail adds none.
            if (Target() == MissionTarget.FentaTec)
            {
                // An FentaTec-only mission is flagged here too, since the review is the last chance
                // before anything is written.
                lines.Add(("Note", "Export for the retail game will refuse this mission.", true));
            }

            return lines;
        }

        // The dialog is opened at 720 by 520 with the wizard as its content, and the same object
        // is stored for the Finished handler and returned.
        dialog = Dialog.Open(root, "New Mission", wizard, 720, 520);
        return dialog;
    }

    /// <summary>
    /// How wide the blank ground is, in kilometres.
    /// </summary>
    private static string BlankGroundAcross() =>
        (512.0 / 1000).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// A column of labelled sections which shares its space out between them: a
    /// section either stands at a sound height or fills what the others leave.
    /// </summary>
    private sealed class Stack : EditorElement
    {
        /// <summary>
        /// Each section pairs a label, a child element and a fill weight, where 0 means natural
        /// height.
        /// </summary>
        private readonly (string Label, EditorElement Field, float Fill)[] _sections;

        /// <summary>
        /// The fields become children in section order, which is also the order they are placed and
        /// labelled.
        /// </summary>
        public Stack(EditorTheme theme, (string Label, EditorElement Field, float Fill)[] sections)
            : base(theme)
        {
            _sections = sections;
            foreach ((_, EditorElement field, _) in sections)
            {
                AddChild(field);
            }
        }

        /// <summary>
        /// A label row plus 4 px of space sits above each section's field.
        /// </summary>
        private float LabelHeight => Theme.RowHeight + Theme.Px(4);

        /// <summary>
        /// Asks for all the space it is offered; ArrangeContent then divides it.
        /// </summary>
        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
        {
            // Every section's label and 10 px gap are taken out first, collapsed or not. Visible
            // fixed sections keep their natural height, and fill sections share the rest by
            // weight. For example, with 400 px, two sections, a 28 px label and 10 px gap, height
            // is 400 - 2 × 38 = 324; a 120 px fixed section leaves 204 px for the one with Fill 1.
            float fill = _sections.Sum(s => s.Fill);
            float height = contentRect.Height - _sections.Length * (LabelHeight + Theme.Px(10));
            float fixedHeight = _sections.Where(s => s.Fill == 0 && s.Field.Visibility != Visibility.Collapsed)
                                         .Sum(s => Natural(s.Field));
            float y = contentRect.Y;

            foreach ((_, EditorElement field, float grow) in _sections)
            {
                if (field.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                // A fixed section is capped at the whole free height; a fill section never goes
                // below 0.
                float fieldHeight = grow == 0
                    ? Math.Min(Natural(field), height)
                    : MathF.Max(0, height - fixedHeight) * grow / fill;

                field.Place(context, new UiRect(contentRect.X, y + LabelHeight, contentRect.Width, fieldHeight));
                // The next section starts below this field's label, the field itself and a 10 px
                // gap.
                y += LabelHeight + fieldHeight + Theme.Px(10);
            }
        }

        // The height a section asks for when it has not been asked to fill: a
        // card list says how tall it is, anything else is a single control.
        private float Natural(EditorElement element) => element is OptionCards cards ? cards.NaturalHeight : Theme.ControlHeight;

        /// <summary>
        /// Labels are drawn upper case just above each visible field's placed bounds, in the space
        /// left by the LabelHeight offset in ArrangeContent.
        /// </summary>
        protected override void OnDraw(UiPainter painter)
        {
            foreach ((string label, EditorElement field, _) in _sections.Where(s => s.Field.Visibility != Visibility.Collapsed))
            {
                EditorDraw.Label(painter, Theme, label.ToUpperInvariant(),
                    new UiRect(field.Bounds.X, field.Bounds.Y - LabelHeight, field.Bounds.Width, Theme.RowHeight),
                    Theme.TextDisabled, strong: true);
            }
        }
    }

    /// <summary>
    /// One field per row, each beside its own label, all at a sound height
    /// rather than sharing the page out between them.
    /// </summary>
    private sealed class Form : EditorElement
    {
        /// <summary>
        /// Each row is a label text and the control beside it, placed top to bottom in array order.
        /// </summary>
        private readonly (string Text, EditorElement Field)[] _rows;

        public Form(EditorTheme theme, (string Text, EditorElement Field)[] rows)
            : base(theme)
        {
            _rows = rows;
            foreach ((_, EditorElement field) in rows)
            {
                AddChild(field);
            }
        }

        /// <summary>
        /// The label column is 110 px wide, and fields start at its right edge.
        /// </summary>
        private float LabelWidth => Theme.Px(110);

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
        {
            // Rows start 6 px below the top, each a control high and 10 px apart, whatever space
            // is offered.
            float y = contentRect.Y + Theme.Px(6);
            foreach ((_, EditorElement field) in _rows)
            {
                // A field is at most 420 px wide and otherwise takes what is left after the label
                // column.
                field.Place(context, new UiRect(
                    contentRect.X + LabelWidth, y,
                    MathF.Min(Theme.Px(420), contentRect.Width - LabelWidth),
                    Theme.ControlHeight));
                y += Theme.ControlHeight + Theme.Px(10);
            }
        }

        protected override void OnDraw(UiPainter painter)
        {
            foreach ((string text, EditorElement field) in _rows)
            {
                // Each label is drawn at the left edge on its field's row, using the field's
                // placed Y.
                EditorDraw.Label(painter, Theme, text,
                    new UiRect(Bounds.X, field.Bounds.Y, LabelWidth, Theme.ControlHeight),
                    Theme.TextMuted, strong: false);
            }
        }
    }

    /// <summary>The last page's content: what is about to happen, before anything does.</summary>
    private sealed class Review : EditorElement
    {
        /// <summary>
        /// Starts empty, so the page draws only its frame until the Review page's Entered sets the
        /// lines.
        /// </summary>
        public IReadOnlyList<(string Term, string Detail, bool Warning)> Lines { get; set; } = Array.Empty<(string, string, bool)>();

        public Review(EditorTheme theme) : base(theme)
        {
        }

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void OnDraw(UiPainter painter)
        {
            // The frame fills the whole bounds, and the lines are drawn over it.
            EditorDraw.Frame(painter, Theme, Bounds, Theme.Input, Theme.Border, null);

            float pad = Theme.Px(12);
            float y = Bounds.Y + pad;
            // Each line puts its term in a 100 px column and its detail in the rest, one row apart
            // with 6 px between rows; nothing stops lines from running past the bottom edge.
            foreach ((string term, string detail, bool warning) in Lines)
            {
                EditorDraw.Label(painter, Theme, term,
                    new UiRect(Bounds.X + pad, y, Theme.Px(100), Theme.RowHeight),
                    Theme.TextMuted, strong: false);

                EditorDraw.Label(painter, Theme, detail,
                    new UiRect(Bounds.X + pad + Theme.Px(100), y, Bounds.Width - pad * 2 - Theme.Px(100), Theme.RowHeight),
                    warning ? Theme.Warning : Theme.Text, strong: false);

                y += Theme.RowHeight + Theme.Px(6);
            }
        }
    }
}
