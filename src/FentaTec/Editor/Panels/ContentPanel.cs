using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using FentaTec.Core.Audio;
using FentaTec.Core.Collections;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Audio;
using FentaTec.Host.Editor;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Kit;
using FentaTec.Audio;
using FentaTec.Editor.Core.Configs;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Textures;
using FentaTec.Formats.Sound;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Editor.Panels;

/// <summary>
/// Everything in the game folders, laid out the way the folders are: a tree of
/// them on the left — every loose directory and every <c>*.res</c> archive, so
/// an archive is a thing you can open — and the files of the folder in hand on
/// the right. Pictures draw their own face, <c>MEF</c> models and animations
/// swing in the <see cref="ModelPreview"/>, scripts read as scripts, the rest
/// says what they are.
///
/// <para>Paths are written the way the engine writes them —
/// <c>LOCAL:missions/...</c> — because that is how a config names a file and how it
/// is pasted.</para>
/// </summary>
internal sealed partial class ContentPanel : EditorElement
{
    private const string LocalRoot = "LOCAL:";
    private readonly IEditorHost _host;
    private readonly Action<string> _openScript;
    private readonly TextField _search;
    private readonly TreeView<ContentNode> _folders;
    private readonly TileView<ContentNode> _tiles;
    private readonly Button _back;
    private readonly Button _forward;
    private readonly Button _up;
    private readonly Button[] _filterButtons;
    private readonly Button _open;
    private readonly Button _openForm;
    private string? _formName;
    private readonly CodeEditor _text;
    private readonly ModelPreview _model;
    private readonly SoundPreview _sound;
    private readonly RhiImageFactory _images;
    private readonly ContentThumbnails _thumbnails;
    private ContentNode? _current;
    private ContentFilter _filter;
    private List<ContentNode>? _allFiles;
    private IReadOnlyList<ContentNode>? _shown;
    private (ContentNode? Folder, string Query, ContentFilter Filter) _shownFor;
    private ContentNode? _previewed;
    private UiImage? _image;
    private (int Width, int Height, int MipLevels) _imageSize;
    private readonly PreviewPane _previewPane;
    private readonly Selection<ContentNode> _folderSelection = new();
    private readonly Selection<ContentNode> _selection = new();
    private readonly Stack<ContentNode> _backStack = new();
    private readonly Stack<ContentNode> _forwardStack = new();
    private List<ContentNode> _results = new();
    private string _facts = string.Empty;

    public ContentPanel(EditorTheme theme, IEditorHost host, Action<string> openScript) : base(theme)
    {
        _host = host;
        _openScript = openScript;
        _images = new RhiImageFactory(host.Device);
        _thumbnails = new ContentThumbnails(host, _images);

        _search = new TextField(theme)
        {
            Placeholder = "Search every file",
            SelectAllOnFocus = false,
        };
        _search.TextChanged += Search;

        _folders = new TreeView<ContentNode>(theme, new TreeSource<ContentNode>
        {
            Roots = Roots,
            // Only folders and archives in the tree: the files go in the tiles beside it.
            Children = node =>
            {
                var list = new List<ContentNode>();
                // Only containers go in the tree; files appear in the tiles beside it.
                list.AddRange(node.Children(List).Where(c => c.IsContainer));
                return list;
            },
            HasChildren = node => node.IsFolder,
            Parent = node => node.Parent,
            Label = node => node.Name,
            Icon = Icon,
            IconTint = Tint,
        }, _folderSelection)
        {
            AllowDrag = false,
        };
        _folderSelection.Changed += () =>
        {
            var folder = _folderSelection.Primary;
            // Ignores selection echoes from Navigate setting the same folder, which would
            // otherwise push a duplicate back step.
            if (folder is not null && !ReferenceEquals(folder, _current))
            {
                Navigate(folder);
            }
        };
        _tiles = new TileView<ContentNode>(theme, new TileSource<ContentNode>
        {
            Items = Shown,
            Label = node => node.Name,
            Icon = Icon,
            IconTint = Tint,
            // A picture draws itself. Everything else gets the same tile.
            Thumbnail = _thumbnails.Get,
            // Search looks under every folder, so the tile says which one.
            Detail = node => _search.Text.Length >= 2 && node.Parent is { } parent ? parent.Name : Kind(node),
            // An object can be dragged out by its name.
            Drag = node => node.Extension == ".mef" && !node.IsFolder
                ? new DragDropData(node, Path.GetFileNameWithoutExtension(node.Name))
                : null,
        }, _selection);
        _tiles.ItemActivated += Activate;
        _tiles.ContextRequested += OpenMenu;
        _folders.ContextRequested += OpenMenu;
        _back = NavButton(KitIcon.ChevronLeft, "Back", GoBack);
        _forward = NavButton(KitIcon.ChevronRight, "Forward", GoForward);
        _up = NavButton(KitIcon.Upload, "Up a folder", () =>
        {
            if (_current?.Parent is not null)
            {
                Navigate(_current.Parent);
            }
        });
        // One button per filter. All keeps the folders in it.
        _filterButtons = Filters.Select(filter =>
        {
            var button = new Button(theme, filter.ToString(), KitIcon.Filter)
            {
                Style = ButtonStyle.Flat,
                IsToggle = true,
                IsChecked = filter == ContentFilter.All,
            };
            button.Clicked += () => SetFilter(filter);
            return button;
        }).ToArray();
        _open = new Button(theme, "Open in Script Panel", KitIcon.Script) { IsEnabled = false };
        _open.Clicked += () =>
        {
            var node = _previewed;
            // Only loose files can open in the script panel, which takes a path and cannot reach
            // inside an archive.
            if (node is not null && node.Entry is null && !node.IsFolder)
            {
                _openScript(node.Path);
            }
        };
        _openForm = new Button(theme, "Open in Editor", KitIcon.Document)
        {
            Style = ButtonStyle.Primary,
            Visibility = Visibility.Collapsed,
        };
        _openForm.Clicked += () =>
        {
            var node = _previewed;
            if (node is not null && node.Entry is null && !node.IsFolder)
            {
                OpenConfig?.Invoke(node.Path);
            }
        };
        _text = new CodeEditor(theme) { IsReadOnly = true, Visibility = Visibility.Collapsed };
        _model = new ModelPreview(theme, host, _images) { Visibility = Visibility.Collapsed };
        _sound = new SoundPreview(theme, host.Audio) { Visibility = Visibility.Collapsed };

        var children = new List<UiElement> { _back, _forward, _up, _search };
        children.AddRange(_filterButtons);
        children.Add(_folders);
        children.Add(_tiles);
        // A copy is walked, so adding children cannot disturb the list being iterated.
        foreach (var child in children.ToArray())
        {
            AddChild(child);
        }

        // Prepared now, placed wherever the preview pane is put.
        _previewPane = new PreviewPane(theme, this);
        foreach (var preview in new UiElement[] { _open, _openForm, _text, _model, _sound })
        {
            _previewPane.Hold(preview);
        }
    }

    /// <summary>
    /// What the preview currently holds: name, size, what it is — and how much of it is
    /// shown, when it did not fit or will not decode, so no file is shown to be right when
    /// it is not.
    /// </summary>
    public string PreviewFacts => _facts;

    /// <summary>What is picked — the one the preview is of.</summary>
    public ContentNode? Selected => _selection.Primary;

    /// <summary>
    /// Finds <paramref name="query"/> anywhere under the game folder — a file's name, or
    /// <c>archive.res/part</c> to go straight to a file <i>inside</i> an archive — and selects it.
    /// Returns false when nothing matched.
    /// </summary>
    public bool Find(string query)
    {
        // A query like "textures.res/wall.tex" splits after ".res": dot + 4 keeps "textures.res",
        // dot + 5 skips the slash to give "wall.tex". A position of 0 means no archive name, and
        // falls through to a plain name search.
        var dot = query.IndexOf(".res/", StringComparison.OrdinalIgnoreCase);
        if (dot > 0)
        {
            // The part up to .res names the archive; after it, the file inside.
            string archiveName = query[..(dot + 4)], entryName = query[(dot + 5)..];
            EnsureIndex();
            // Several archives may share a name; the first that holds the entry wins.
            var entry = _allFiles!.Where(n => n.IsArchive && n.Name.Equals(archiveName, StringComparison.OrdinalIgnoreCase))
                .Select(archive => archive.Children(List).FirstOrDefault(
                    n => n.Name.Equals(entryName, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(found => found is not null);
            // The folder it sits in, with the file picked.
            if (entry?.Parent is not { } folder)
            {
                return false;
            }

            // The search is cleared first so the tiles show the folder and not old results, which
            // lets Reveal find the entry.
            _search.Text = string.Empty;
            Navigate(folder);
            _selection.Set(entry);
            _tiles.Reveal(entry);
            return true;
        }

        // Setting the text may already raise TextChanged; Search is then called directly so
        // _results is filled before it is read below.
        _search.Text = query;
        Search(query);
        if (_results.Count == 0)
        {
            return false;
        }

        // The first match is picked, not revealed; the preview follows it on the next update.
        _selection.Set(_results[0]);
        return true;
    }

    public void Release()
    {
        ReleasePreview();
        _thumbnails.Release();
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var margin = Theme.Px(6f);
        var row = Theme.ControlHeight;
        var x = contentRect.X + margin;
        var y = contentRect.Y + margin;
        foreach (var button in new[] { _back, _forward, _up })
        {
            button.Place(context, new UiRect(x, y, row, row));
            x += row + Theme.Px(2f);
        }

        var searchWidth = MathF.Min(Theme.Px(260f), contentRect.Width * 0.3f);
        _search.Place(context, new UiRect(contentRect.Right - margin - searchWidth, y, searchWidth, row));
        PathBar = UiRect.FromEdges(x + Theme.Px(6f), y, _search.Bounds.X - margin, y + row);

        // The filters, on a row of their own.
        var pickers = y + row + Theme.Px(4f);
        x = contentRect.X + margin;
        foreach (var button in _filterButtons)
        {
            button.Measure(context, new UiVec2(float.PositiveInfinity, row));
            button.Place(context, new UiRect(x, pickers, button.DesiredSize.X, row));
            x += button.DesiredSize.X + Theme.Px(2f);
        }

        var listTop = pickers + row + margin;
        // The tree gets the left 18% of the width; the tiles start one splitter width further
        // right, and OnDraw fills that gap as the divider.
        var split = MathF.Round(contentRect.X + contentRect.Width * 0.18f);
        _folders.Place(context, UiRect.FromEdges(contentRect.X, listTop, split, contentRect.Bottom));
        _tiles.Place(context, UiRect.FromEdges(split + Theme.SplitterSize, listTop, contentRect.Right, contentRect.Bottom));
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        // The panel opens on the game root the first time it updates; this first step is not put
        // on the back stack.
        if (_current is null)
        {
            Navigate(RootFolder, remember: false);
        }

        _back.IsEnabled = _backStack.Count > 0;
        _forward.IsEnabled = _forwardStack.Count > 0;
        _up.IsEnabled = _current?.Parent is not null;
        _thumbnails.Pump();
        // The preview follows the selection by comparing references, so a new node for the same
        // file previews again.
        if (!ReferenceEquals(_selection.Primary, _previewed))
        {
            Preview(_selection.Primary);
        }
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        var at = e.Position;
        if (e.Button == MouseButton.Left)
        {
            var crumb = _crumbs.FirstOrDefault(c => c.Rect.Contains(at)).Node;
            if (crumb is not null)
            {
                Navigate(crumb);
                return true;
            }
        }

        return false;
    }

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Panel, UiBlend.Alpha);
        var splitter = Theme.SplitterSize;
        painter.FillRect(new UiRect(_tiles.Bounds.X - splitter, _tiles.Bounds.Y, splitter, _tiles.Bounds.Height), Theme.Background, UiBlend.Alpha);
        DrawPath(painter);
    }

    /// <summary>Where to open a config in its form. Absent, the button is not offered.</summary>
    public Action<string>? OpenConfig { get; set; }

    /// <summary>Where exported pictures and sounds are written. Absent, no export is offered.</summary>
    public string? ExportsDirectory { get; set; }

    /// <summary>
    /// Puts a replacement for the file at a path into the project folder, where it is read instead
    /// of the stored one. Absent, there is nowhere for the new version to go, and no import is offered.
    /// </summary>
    public Action<string, byte[]>? WriteToProject { get; set; }

    /// <summary>What happened, and whether it is a problem — for the editor's status line.</summary>
    public event Action<string, bool>? Reported;

    private UiRect PathBar { get; set; }
    private UiRect PreviewArea { get; set; }
    private static readonly ContentFilter[] Filters = Enum.GetValues<ContentFilter>();

    /// <summary>Switches what the folder is about.</summary>
    private void SetFilter(ContentFilter filter)
    {
        _filter = filter;
        for (var i = 0; i < Filters.Length; i++)
        {
            _filterButtons[i].IsChecked = Filters[i] == filter;
        }
    }

    /// <summary>The icon a node is drawn with — by what it is, then by its extension.</summary>
    private static KitIcon Icon(ContentNode? node) => node?.Path switch
    {
        ShowroomFavouritesId => KitIcon.Bookmark,
        ShowroomRecentId => KitIcon.Refresh,
        _ when node?.IsFolder == true => KitIcon.Folder,
        _ when node?.IsArchive == true => KitIcon.Archive,
        _ => node!.Extension switch
        {
            ".tex" or ".tga" or ".jpg" or ".spr" or ".pic" or ".png" or ".fnt" or ".bmp" or ".jpeg" => KitIcon.Image,
            ".qvm" or ".qsc" => KitIcon.Script,
            ".wav" or ".mp3" or ".ils" => KitIcon.Sound,
            ".mef" => KitIcon.Object,
            ".grf" or ".dat" => KitIcon.Catalogue,
            ".trn" or ".lmp" or ".ctr" => KitIcon.World,
            _ => KitIcon.Document,
        },
    };

    private static Bgra32? Tint(ContentNode? node) => EditorIcons.KindColour(Icon(node));

    /// <summary>
    /// Which filter a file falls under — by the <see cref="KitIcon"/> it carries. Anything
    /// else is <c>null</c>.
    /// </summary>
    private static ContentFilter? FilterOf(ContentNode node) => Icon(node) switch
    {
        KitIcon.Image => ContentFilter.Textures,
        KitIcon.Object => ContentFilter.Models,
        KitIcon.Sound => ContentFilter.Sounds,
        KitIcon.Script => ContentFilter.Scripts,
        _ => null,
    };

    private static string? Kind(ContentNode? node) =>
        node?.IsFolder == true ? null
        : node?.IsArchive == true ? "archive"
        : node!.Extension.Length > 1 ? node.Extension[1..] : null;

    private Button NavButton(KitIcon icon, string tooltip, Action click)
    {
        var button = new Button(Theme, string.Empty, icon) { Style = ButtonStyle.Flat, Tooltip = tooltip };
        button.Clicked += click;
        return button;
    }

    // ---------------------------------------------------------------- navigation

    /// <summary>
    /// What the files pane shows: the picked folder, or what the search matched. Rebuilt only
    /// when the folder, the search or the filter changes.
    /// </summary>
    private IReadOnlyList<ContentNode> Shown()
    {
        // A one-letter search counts as no search, matching Search, which ignores queries under
        // two characters.
        var query = _search.Text.Length >= 2 ? _search.Text : string.Empty;
        // The cached list is reused only while folder, effective query and filter all match what
        // it was built for; anything that changes the listing without changing these must set
        // _shown to null.
        if (_shown is not null
            && ReferenceEquals(_shownFor.Folder, _current)
            && _shownFor.Query == query
            && _shownFor.Filter == _filter)
        {
            return _shown;
        }

        // A search draws from the whole-game results instead of the current folder.
        var files = query.Length > 0 ? _results : _current?.Children(List) ?? Array.Empty<ContentNode>();
        _shown = new ReadOnlyCollection<ContentNode>(files
            .Where(n => _filter == ContentFilter.All || (query.Length == 0 && n.IsContainer) || FilterOf(n) == _filter)
            .ToList());
        _shownFor = (_current, query, _filter);
        return _shown;
    }

    private void Navigate(ContentNode folder, bool remember = true)
    {
        if (ReferenceEquals(folder, _current))
        {
            return;
        }

        // Going somewhere new drops the forward history, as in a browser.
        if (remember && _current is not null)
        {
            _backStack.Push(_current);
            _forwardStack.Clear();
        }

        _current = folder;
        _search.Text = string.Empty;
        _selection.Clear();
        _tiles.ScrollToTop();
        // Only folders are synced to the tree; an archive opens in the tiles without moving the
        // tree selection.
        if (folder.IsFolder && !ReferenceEquals(_folderSelection.Primary, folder))
        {
            _folderSelection.Set(folder);
            _folders.Reveal(folder);
        }

        if (folder.IsFolder)
        {
            _folders.SetExpanded(folder, true);
        }
    }

    private void GoBack()
    {
        if (_backStack.TryPop(out var node))
        {
            // The current folder moves onto the other stack before the jump, which itself
            // remembers nothing.
            if (_current is not null)
            {
                _forwardStack.Push(_current);
            }

            Navigate(node, remember: false);
        }
    }

    private void GoForward()
    {
        if (_forwardStack.TryPop(out var node))
        {
            if (_current is not null)
            {
                _backStack.Push(_current);
            }

            Navigate(node, remember: false);
        }
    }

    // ---------------------------------------------------------------- path bar

    private readonly List<(UiRect Rect, ContentNode Node)> _crumbs = new();
    private void DrawPath(UiPainter painter)
    {
        // The crumb rectangles are rebuilt on every draw, so OnPointerDown always hits what was
        // last drawn.
        _crumbs.Clear();
        var parts = new List<ContentNode>();
        for (ContentNode? node = _current; node is not null; node = node.Parent)
        {
            // Walks up from the current folder and inserts at the front, so the list reads from
            // root to current.
            parts.Insert(0, node);
        }

        // Segments separated by chevrons; the leading ones drop out when the bar is too narrow.
        var chevron = Theme.Px(14f);
        var widths = parts.Select((p, i) => (i == parts.Count - 1 ? Theme.StrongFont : Theme.Font)
            .MeasureWidth(p.Name.AsSpan(), Theme.TextSize) + Theme.Px(12f)).ToArray();

        var first = 0;
        // Leading crumbs are dropped one at a time until the remaining segments and their chevrons
        // fit; the current folder always stays, even when it alone is wider than the bar.
        while (first < parts.Count - 1 && widths.Skip(first).Sum() + chevron * (parts.Count - first) > PathBar.Width)
        {
            first++;
        }

        var x = PathBar.X;
        var pointer = Root?.PointerPosition ?? default;
        for (var i = first; i < parts.Count; i++)
        {
            var rect = new UiRect(x, PathBar.Y, widths[i], PathBar.Height);
            var last = i == parts.Count - 1;
            if (!last && IsPointerOver && rect.Contains(pointer))
            {
                EditorDraw.Fill(painter, Theme, rect, Theme.Hover);
            }

            EditorDraw.Label(painter, Theme, parts[i].Name, rect.Deflate(new Thickness(Theme.Px(5f), 0f)),
                last ? Theme.Text : Theme.TextMuted, last);
            _crumbs.Add((rect, parts[i]));
            x = rect.Right;
            if (!last)
            {
                painter.DrawChevron(new UiVec2(x + chevron * 0.5f, PathBar.Center.Y), Theme.Px(3f),
                    UiDirection.Right, Theme.Hairline * 1.5f, Theme.TextDisabled);
                x += chevron;
            }
        }
    }

    /// <summary>The tree's roots: the two built-in folders, then the game folder.</summary>
    private readonly List<ContentNode> _roots = new();
    private ContentNode RootFolder => _rootFolder ??= new ContentNode(_host.Title.DisplayName, LocalRoot, parent: null, isFolder: true);
    private ContentNode? _rootFolder;

    /// <summary>
    /// Ids of the two built-in folders: the favourited paths and the recently previewed files.
    /// </summary>
    private const string ShowroomFavouritesId = "@favourites";
    private const string ShowroomRecentId     = "@recent";

    private readonly ContentNode _favouritesFolder = new("Favourites", ShowroomFavouritesId, parent: null, isFolder: true);
    private readonly ContentNode _recentFolder     = new("Recent",      ShowroomRecentId,

         parent: null, isFolder: true);
    private readonly List<ContentNode> _recent = new();

    private IReadOnlyList<ContentNode> Roots()
    {
        if (_roots.Count == 0)
        {
            _roots.Add(_favouritesFolder);
            _roots.Add(_recentFolder);
            _roots.Add(RootFolder);
        }

        return _roots;
    }

    /// <summary>
    /// What a folder holds: for an archive, its entries as files; for a directory, its
    /// sub-folders first, then its files, each sorted by name. One that cannot be read
    /// lists nothing.
    /// </summary>
    private List<ContentNode> List(ContentNode node)
    {
        if (ReferenceEquals(node, _favouritesFolder))
        {
            // Favourites are rebuilt from settings on each listing; a stored trailing slash marks
            // a folder.
            return Favourites()
                .Select(path => path.EndsWith('/')
                    ? new ContentNode(LastPart(path), path.TrimEnd('/'), node, isFolder: true)
                    : new ContentNode(LastPart(path), path, node, isFolder: false))
                .ToList();
        }

        if (ReferenceEquals(node, _recentFolder))
        {
            return _recent.ToList();
        }

        var list = new List<ContentNode>();
        try
        {
            if (node.IsArchive)
            {
                // An archive is read and parsed whole each time it is listed; only unnamed entries
                // become files, and each keeps the archive's path with the entry's file name as
                // its name.
                var iff = IresArchive.Read(_host.Files.ReadAllBytes(node.Path));
                list.AddRange(iff.Entries.Where(e => e.Kind == IresEntryKind.Body)
                    .Select(e => new ContentNode(Path.GetFileName(e.Name.Replace('\\', '/')), node.Path, node, isFolder: false, entry: e)));
                return list;
            }

            if (!node.IsFolder)
            {
                return list;
            }

            // Trailing slashes go; the root keeps its own form.
            var directory = node.Path.TrimEnd('/');
            directory = directory == LocalRoot.TrimEnd('/') ? LocalRoot : directory;
            list.AddRange(_host.Files.EnumerateDirectories(directory)
                .Select(path => new ContentNode(LastPart(path), path.Replace('\\', '/'), node, isFolder: true))
                .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase));
            list.AddRange(_host.Files.EnumerateFiles(directory, "*")
                .Select(path => new ContentNode(LastPart(path), path.Replace('\\', '/'), node, isFolder: false))
                .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IlffFormatException)
        {
            // Protected and vanished folders are not errors: the listing goes on without them.
            _host.Logger.Warning("Editor", $"Could not list {node.Path}: {ex.Message}");
        }

        // Entries of one archive share a path, so duplicates are told apart by path plus name,
        // ignoring case; the first of each pair is kept.
        return list.DistinctBy(n => n.Path + "|" + n.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string LastPart(string path)
    {
        var trimmed = path.Replace('\\', '/').TrimEnd('/');
        // Splits on the last slash or colon, so "LOCAL:maps" gives "maps" and "LOCAL:" gives an
        // empty string.
        var start = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf(':'));
        return start < 0 ? trimmed : trimmed[(start + 1)..];
    }

    /// <summary>Searches every name as it is typed, two characters and up.</summary>
    private void Search(string query)
    {
        // One letter matches nearly everything.
        if (query.Length < 2)
        {
            return;
        }

        EnsureIndex();
        // Results are capped at 500, so a short, common query cannot flood the tiles.
        _results = _allFiles!.Where(n => n.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(500).ToList();
        // Clears the cached listing, since the results changed even when the query text compared
        // equal.
        _shown = null;
        _tiles.ScrollToTop();
    }

    /// <summary>
    /// Every file in the game, walked once and kept, so a search does not walk the folders again.
    /// </summary>
    private void EnsureIndex()
    {
        if (_allFiles is not null)
        {
            return;
        }

        // Built once on first search or find and never refreshed, so files added later are not
        // found until the panel is recreated.
        _allFiles = new List<ContentNode>();
        // Walks depth-first from the game root; archives are not folders, so they land in the
        // index as files and their entries are not searched by name.
        var folders = new Stack<ContentNode>(new[] { RootFolder });
        while (folders.TryPop(out var folder))
        {
            foreach (var child in folder.Children(List))
            {
                if (child.IsFolder)
                {
                    folders.Push(child);
                }
                else
                {
                    _allFiles.Add(child);
                }
            }
        }
    }

    /// <summary>
    /// What is in favourites, as stored — one <c>;</c>-separated string, so it persists in the
    /// settings file like anything else.
    /// </summary>
    private static string[] Favourites() => EditorCVars.ContentFavourites.Value
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>A folder is stored <i>with</i> its trailing slash, so it is told apart from a file.</summary>
    private static string FavouriteKey(ContentNode node) => node.IsFolder ? node.Path.TrimEnd('/') + '/' : node.Path;

    private static bool IsFavourite(ContentNode node) =>
        node.Entry is null && Favourites().Contains(FavouriteKey(node), StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds or removes, then makes the Favourites folder — which is built fresh every time it is opened — show it.</summary>
    private void ToggleFavourite(ContentNode node)
    {
        var key = FavouriteKey(node);
        var favourites = Favourites().ToList();
        // Removing nothing means it was not a favourite, so it is added instead; one call toggles.
        if (favourites.RemoveAll(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            favourites.Add(key);
        }

        EditorCVars.ContentFavourites.Value = string.Join(';', favourites);
        // The Favourites folder keeps its listing until told to forget it, so without this the
        // tree would show the old set.
        _favouritesFolder.Forget();
        _folders.Invalidate();
        _shown = null;
    }

    /// <summary>
    /// Puts a previewed file at the top of Recent — dropping an earlier entry for the same file,
    /// so opening the same model twice is one entry and not two.
    /// </summary>
    private void Remember(ContentNode node)
    {
        // A folder is navigation, and a file picked from Recent is already there.
        if (node.IsFolder || ReferenceEquals(node.Parent, _recentFolder))
        {
            return;
        }

        // The same file is one entry no matter how it was reached: match on path and name, which
        // also separates entries inside one archive.
        _recent.RemoveAll(r => r.Path == node.Path && r.Name == node.Name);
        _recent.Insert(0, new ContentNode(node.Name, node.Path, _recentFolder, isFolder: false, entry: node.Entry));
        // Recent holds at most 20; the oldest falls off the end.
        if (_recent.Count > 20)
        {
            _recent.RemoveAt(_recent.Count - 1);
        }

        _recentFolder.Forget();
        if (ReferenceEquals(_current, _recentFolder))
        {
            _shown = null;
        }
    }

    /// <summary>
    /// The right-click menu — open it, favourite it, copy its path, show it in its folder,
    /// open it with a config form, or pull a resource out to edit (a picture as PNG, a sound
    /// as WAV).
    /// </summary>
    private void OpenMenu(ContentNode node, UiVec2 at)
    {
        var root = Root;
        if (root is null || node is null)
        {
            return;
        }

        var items = new List<MenuItem>
        {
            MenuItem.Command(node.IsContainer ? "Open" : "Preview", () => Activate(node)),
        };

        // Not an entry inside an archive, and not one of the built-in folders.
        if (node.Entry is null && node.Parent is not null
            && !ReferenceEquals(node, _favouritesFolder) && !ReferenceEquals(node, _recentFolder))
        {
            items.Add(MenuItem.Command(IsFavourite(node) ? "Remove from Favourites" : "Add to Favourites", () => ToggleFavourite(node)));
        }

        // An archive entry's path is the archive's, so its name is appended to make the copied
        // path point inside it.
        items.Add(MenuItem.Command("Copy Path", () => root.Clipboard.Text = node.Entry is null ? node.Path : node.Path + "/" + node.Name));
        // From Favourites, Recent or a search this is how the folder that holds it is reached.
        var folder = node.Parent is null ? null : FolderOf(node);
        // Offered only when the file is not already in the folder on screen.
        if (folder is not null && !ReferenceEquals(folder, _current))
        {
            items.Add(MenuItem.Command("Show in Folder", () =>
            {
                Navigate(FolderOf(node));
                _selection.Set(node);
            }));
        }

        // A script that is a known config can open in its form.
        var form = FormFor(node);
        if (form is not null)
        {
            items.Add(MenuItem.Submenu("Open With", OpenWith(node, form)));
        }

        items.AddRange(FileMenu(node));
        MenuPopup.OpenAt(root, at, items);
    }

    /// <summary>
    /// The folder a file sits in — also for one shown under Favourites or Recent, whose parent
    /// is not anywhere in the tree.
    /// </summary>
    private ContentNode FolderOf(ContentNode node)
    {
        var parent = node.Parent;
        if (parent is not null && !ReferenceEquals(parent, _favouritesFolder) && !ReferenceEquals(parent, _recentFolder))
        {
            return parent;
        }

        var path = node.Path;
        var slash = path.LastIndexOf('/');
        // For a file under Favourites or Recent, the folder is cut from its path; a slash at or
        // before the end of "LOCAL:" means the file sits in the root. The node made here is new,
        // so Navigate treats it as a different folder from any shown in the tree.
        var folder = slash > LocalRoot.Length ? path[..slash] : LocalRoot;
        return new ContentNode(LastPart(folder), folder, parent: null, isFolder: true);
    }

    /// <summary>
    /// Double-click or Enter: a folder or archive opens, a script that is a known config asks
    /// how to open, a script or text file goes to the script panel.
    /// </summary>
    private void Activate(ContentNode node)
    {
        if (node.IsContainer)
        {
            Navigate(node);
            return;
        }

        // A script that is a known config asks which way to open it.
        if (node is { Entry: null, Extension: ".qvm" } && FormFor(node) is { } form
            && Root is { } root)
        {
            MenuPopup.OpenAt(root, root.PointerPosition, OpenWith(node, form));
            return;
        }

        if (node is { Entry: null } && (node.Extension == ".qvm" || ScriptPanel.IsTextFile(node.Name)))
        {
            _openScript(node.Path);
        }
    }

    /// <summary>
    /// The two ways a script file can be opened: in its config form, or as text in the script panel.
    /// </summary>
    private List<MenuItem> OpenWith(ContentNode node, string form) => new()
    {
        MenuItem.Command("Open in " + form, () => OpenConfig?.Invoke(node.Path)),
        MenuItem.Command("Open in Script Panel", () => _openScript(node.Path)),
    };

    /// <summary>
    /// Which config form fits a file — a loose <c>.qvm</c> the config editor recognises by its
    /// content. <c>null</c> where there is none, or nowhere to open it.
    /// </summary>
    private string? FormFor(ContentNode node)
    {
        // Reads the whole file to ask the config editor; this runs on every preview and every
        // context menu for a loose .qvm.
        if (OpenConfig is null || node is null || node.Entry is not null || node.IsFolder
            || node.Extension != ".qvm"
            || !_host.TryReadFile(node.Path, out var bytes))
        {
            return null;
        }

        return ConfigPanel.EditorFor(bytes);
    }

    // ---------------------------------------------------------------- export and import

    private IEnumerable<MenuItem> FileMenu(ContentNode node)
    {
        if (ExportsDirectory is null)
        {
            yield break;
        }

        if (IsSound(node))
        {
            yield return MenuItem.Separator;
            yield return MenuItem.Command("Export as WAV", () => ExportWav(node));
            if (WriteToProject is not null)
            {
                // Import is offered but disabled until an exported file exists at the path it
                // would be read from.
                yield return MenuItem.Command("Import Edited WAV", () => ImportWav(node), File.Exists(ExportPath(node, ".wav")));
            }

            yield return MenuItem.Command("Open Exports Folder", OpenExports);
            yield break;
        }

        // A model may count as a picture for thumbnails, but it has no pixels to export.
        if (!ContentThumbnails.IsPicture(node) || node.Extension == ".mef")
        {
            yield break;
        }

        yield return MenuItem.Separator;
        yield return MenuItem.Command("Export as PNG", () => ExportPng(node));
        if (node.Extension == ".tex" && WriteToProject is not null)
        {
            yield return MenuItem.Command("Import Edited PNG", () => ImportPng(node), File.Exists(ExportPath(node, ".png")));
        }

        yield return MenuItem.Command("Open Exports Folder", OpenExports);
    }

    /// <summary>Where a file is exported to: its game path under the exports folder, with the given extension.</summary>
    private string ExportPath(ContentNode node, string extension = ".png")
    {
        // The engine prefix is dropped so the export lands under the exports folder as a plain
        // relative path; an archive entry becomes a file inside a folder named after the archive.
        var relative = node.Path.StartsWith(LocalRoot, StringComparison.OrdinalIgnoreCase) ? node.Path[LocalRoot.Length..] : node.Path;
        if (node.Entry is not null)
        {
            relative = relative + "/" + node.Name;
        }

        var path = Path.Combine(ExportsDirectory!, relative.Replace('/', Path.DirectorySeparatorChar));
        // The extension is swapped only when it differs, so "a.wav" exported as WAV keeps its
        // name.
        return string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, extension);
    }

    private void ExportPng(ContentNode node)
    {
        try
        {
            if (Bytes(node) is not { } bytes || !ImageSniffer.TryDecode(bytes.Span, out var image) || image is null)
            {
                Reported?.Invoke(node.Name + " could not be read as a picture.", true);
                return;
            }

            var path = ExportPath(node, ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            PngWriter.Write(path, image.GetLevel(0), image.Width, image.Height);
            Reported?.Invoke($"Exported {node.Name} to {path}. Edit it, then Import Edited PNG.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TextureFormatException)
        {
            Reported?.Invoke("Could not export " + node.Name + ": " + ex.Message, true);
        }
    }

    private void ImportPng(ContentNode node)
    {
        try
        {
            if (Bytes(node) is not { } bytes || WriteToProject is not { } write)
            {
                return;
            }

            var (pixels, width, height) = PngReader.Read(ExportPath(node, ".png"));
            // The header and version of the stored texture are reused, so the written texture
            // keeps the format the game expects.
            var descriptor = TexFile.ReadHeader(bytes.Span, out _);
            var version = TexFile.ReadVersion(bytes.Span);
            var image = TextureImage.FromPixels(width, height, pixels);
            // A texture that had mip levels keeps having them.
            if (ImageSniffer.TryDecode(bytes.Span, out var original) && original is not null && original.MipLevels > 1)
            {
                image = image.WithMipChain();
            }

            Replace(node, TexWriter.WriteTexture(image, version, descriptor.SecondaryFormat), write);
            Reported?.Invoke($"Imported {node.Name} ({width} × {height}) into the project. Reload the mission to see it in the world.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TextureFormatException or IlffFormatException or InvalidDataException)
        {
            Reported?.Invoke("Could not import " + node.Name + ": " + ex.Message, true);
        }
    }

    private void ExportWav(ContentNode node)
    {
        try
        {
            if (Bytes(node) is not { } bytes || !IlsfFile.IsIlsf(bytes.Span))
            {
                Reported?.Invoke(node.Name + " could not be read as a sound.", true);
                return;
            }

            var sound = IlsfFile.Read(bytes);
            var path = ExportPath(node, ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WaveWriter.Write(path, sound.DecodePcm().Span, sound.SampleRate, sound.Channels, sound.BitsPerSample);
            Reported?.Invoke($"Exported {node.Name} to {path}. Edit it, then Import Edited WAV.", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IlsfFormatException)
        {
            Reported?.Invoke("Could not export " + node.Name + ": " + ex.Message, true);
        }
    }

    private void ImportWav(ContentNode node)
    {
        try
        {
            if (Bytes(node) is not { } bytes || WriteToProject is not { } write)
            {
                return;
            }

            if (!WavPcm.TryRead(File.ReadAllBytes(ExportPath(node, ".wav")), out var format, out var pcm))
            {
                Reported?.Invoke("The edited " + node.Name + " is not an 8- or 16-bit PCM WAV; save it as one and import again.", true);
                return;
            }

            // A streamed sound stays streamed.
            var streamed = IlsfFile.IsIlsf(bytes.Span) && IlsfFile.Read(bytes).IsStreamed;
            Replace(node, IlsfWriter.WritePcm(pcm, format.SampleRate, format.Channels, format.BitsPerSample, streamed), write);
            // Bytes per second are rate × channels × bits / 8; 88200 bytes of 22050 Hz mono 16-bit
            // is 2.0 s.
            var seconds = (double)pcm.Length / (format.SampleRate * format.Channels * format.BitsPerSample / 8);
            Reported?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"Imported {node.Name} ({seconds:0.0} s, {format.SampleRate} Hz, {format.Channels} channel(s)) into the project. Reload the mission to hear it."), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IlsfFormatException or IlffFormatException or InvalidDataException or ArgumentException)
        {
            Reported?.Invoke("Could not import " + node.Name + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// Writes a new body for a file into the project: a loose file as it is, an archive entry as
    /// the whole archive with that one entry changed.
    /// </summary>
    private void Replace(ContentNode node, byte[] body, Action<string, byte[]> write)
    {
        // The project path has no engine prefix, matching ExportPath.
        var path = node.Path.StartsWith(LocalRoot, StringComparison.OrdinalIgnoreCase) ? node.Path[LocalRoot.Length..] : node.Path;
        var entry = node.Entry;
        if (entry is not null)
        {
            // The archive is read afresh and only the entry with the same name gets the new body;
            // every other entry is written back as it was.
            var archive = IresArchive.Read(_host.Files.ReadAllBytes(node.Path))
                .WithBodies(e => e.Name == entry.Name ? (ReadOnlyMemory<byte>?)body : null);
            var entries = archive.Entries.Select(e => new IresWriter.Entry(e.Name, e.Kind, e.Data)).ToList();
            write(path, IresWriter.Write(entries, 4));
        }
        else
        {
            write(path, body);
        }

        // Thumbnails and the preview are dropped so the next update decodes the new file rather
        // than showing the cached one.
        _thumbnails.Release();
        _previewed = null;
    }

    private bool IsSound(ContentNode node) =>
        !node.IsFolder && node.Extension == ".wav" && Bytes(node) is { } bytes && IlsfFile.IsIlsf(bytes.Span);

    private void OpenExports()
    {
        if (ExportsDirectory is { } directory)
        {
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
    }

    private ReadOnlyMemory<byte>? Bytes(ContentNode node) =>
        node.Entry is { } entry ? entry.Data
        : _host.TryReadFile(node.Path, out var bytes) ? bytes : ReadOnlyMemory<byte>.Empty;

    // ---------------------------------------------------------------- preview

    private void ReleasePreview()
    {
        _sound.Release();
        if (_image is { } image)
        {
            _images.DestroyImage(image);
            _image = null;
        }
    }

    private void DrawPreview(UiPainter painter)
    {
        var area = PreviewArea;
        EditorDraw.Label(painter, Theme, _facts,
            new UiRect(area.X + Theme.Px(8f), _open.Bounds.Bottom + Theme.Px(4f), area.Width - Theme.Px(16f), Theme.RowHeight),
            Theme.TextMuted, false);
        if (_image is { } image)
        {
            DrawImage(painter, image, UiRect.FromEdges(area.X + Theme.Px(8f), _open.Bounds.Bottom + Theme.RowHeight + Theme.Px(8f),
                area.Right - Theme.Px(8f), area.Bottom - Theme.Px(8f)));
            return;
        }

        if (_previewed is null)
        {
            const string hint = "Select a file to preview it.";
            var width = Theme.Font.MeasureWidth(hint.AsSpan(), Theme.TextSize);
            EditorDraw.Label(painter, Theme, hint,
                new UiRect(area.Center.X - width * 0.5f, area.Center.Y, width + 1f, Theme.RowHeight),
                Theme.TextDisabled, false);
        }
    }

    /// <summary>
    /// Shows a file: each kind of preview is tried in turn, and what none of them takes is shown
    /// as bytes, with the reason the first one gave up.
    /// </summary>
    private void Preview(ContentNode? node)
    {
        if (node is not null)
        {
            // Recording comes first so Recent is updated even when the file cannot be read.
            Remember(node);
        }

        // Set before anything else so OnUpdate does not try this node again next frame, even if
        // every preview fails.
        _previewed = node;
        ReleasePreview();
        _text.Visibility = Visibility.Collapsed;
        _model.Visibility = Visibility.Collapsed;
        // Every preview is emptied and hidden before the new one is tried, so nothing from the
        // last file stays on screen.
        _model.Show(null, null, null, -1);
        _sound.Visibility = Visibility.Collapsed;
        _sound.Show(ReadOnlyMemory<byte>.Empty);
        _open.IsEnabled = node is { Entry: null, IsFolder: false } && (node.Extension == ".qvm" || ScriptPanel.IsTextFile(node.Name));
        _formName = node is null ? null : FormFor(node);
        _openForm.Text = _formName is not null ? "Open in " + _formName : "Open in Editor";
        _openForm.Visibility = _formName is null ? Visibility.Collapsed : Visibility.Visible;
        _facts = string.Empty;
        if (node is null || node.IsFolder)
        {
            return;
        }

        ReadOnlyMemory<byte> bytes;
        if (node.Entry is { } entry)
        {
            bytes = entry.Data;
        }
        else if (!_host.TryReadFile(node.Path, out bytes))
        {
            _facts = "The file could not be read.";
            return;
        }

        _facts = node.Name + "  •  " + Size(bytes.Length);
        string? failure = null;
        // Order matters: the earlier kinds test their own format first, and plain text comes last
        // as the broadest guess before bytes.
        foreach (var show in new Func<ContentNode, ReadOnlyMemory<byte>, bool>[] { ShowScript, ShowPicture, ShowSound, ShowModel, ShowAnimation, ShowPlainText })
        {
            try
            {
                if (show(node, bytes))
                {
                    return;
                }
            }
            catch (Exception ex) when (ex is TextureFormatException or BitmapFormatException or QvmFormatException
                or QscDecompileException or PackFormatException or IlffFormatException or IlsfFormatException
                or InvalidDataException or ArgumentException)
            {
                // Only the first failure is kept, as that is the preview most likely meant for
                // this file.
                failure ??= ex.Message;
            }
        }

        _facts += failure is null ? "  •  shown as bytes" : "  •  shown as bytes (" + failure + ")";
        ShowText(HexDump(bytes.Span));
    }

    private bool ShowScript(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        if (node.Extension != ".qvm" || !QvmProgram.IsQvm(bytes.Span))
        {
            return false;
        }

        if (ConfigDocument.TryRead(bytes) is { } config)
        {
            ShowText(ConfigSummary(config));
            _facts += "  •  " + config.Title.ToLowerInvariant() + " config";
            return true;
        }

        ShowText(QscPrinter.Print(QscDecompiler.Decompile(bytes)));
        _facts += "  •  script";
        return true;
    }

    /// <summary>A config's values, one per line under the section they belong to.</summary>
    private static string ConfigSummary(ConfigDocument config)
    {
        var text = new StringBuilder();
        for (var call = 0; call < config.Calls.Count; call++)
        {
            var entry = config.Calls[call];
            string? section = null;
            for (var value = 0; value < entry.Values.Count; value++)
            {
                var field = ConfigSchemas.FieldAt(entry.Schema, value);
                if (field.Section != section)
                {
                    section = field.Section;
                    text.Append(text.Length > 0 ? "\n" : string.Empty).Append("// ").Append(section).Append('\n');
                }

                text.Append("  ").Append(field.Name.PadRight(26)).Append(config.Text(call, value)).Append('\n');
            }
        }

        return text.ToString();
    }

    private bool ShowPicture(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        if (!ContentThumbnails.IsPicture(node) || node.Extension == ".mef"
            || !ContentPictures.TryDecode(node.Extension, bytes, out var image, out var note) || image is null)
        {
            return false;
        }

        if (note.Length > 0)
        {
            _facts += "  •  " + note;
        }

        _image = _images.CreateImage(image.Width, image.Height, image.GetLevel(0).ToArray());
        _imageSize = (image.Width, image.Height, image.MipLevels);
        _facts += string.Create(CultureInfo.InvariantCulture, $"  •  {image.Width} × {image.Height}, {image.MipLevels} mip level(s)");
        return true;
    }

    private bool ShowSound(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        if (!_sound.Show(bytes))
        {
            return false;
        }

        _sound.Visibility = Visibility.Visible;
        _facts += "  •  " + _sound.Facts;
        return true;
    }

    private bool ShowModel(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        if (node.Extension != ".mef")
        {
            return false;
        }

        var model = MefModel.Read(bytes, AssetFormatProfile.Permissive);
        _model.Show(model, Path.GetFileNameWithoutExtension(node.Name), null, -1);
        _model.Visibility = Visibility.Visible;
        _facts += string.Create(CultureInfo.InvariantCulture,
            $"  •  {model.Vertices.Length} vertices, {model.TriangleCount} triangles{Detail(node.Name, model)}  •  {_model.Facts}  •  drag to turn");
        return true;
    }

    /// <summary>Says which level of detail a model named <c>…_2</c> to <c>…_9</c> is, and which one is the full model.</summary>
    private static string Detail(string name, MefModel model)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        // Only rigid models named with "_2" to "_9" at the end count: "crate_3" is level 3, and
        // the full model is "crate_1".
        if (model.Format == MefMeshFormat.Skinned || stem.Length <= 2 || stem[^2] != '_' || stem[^1] is < '2' or > '9')
        {
            return string.Empty;
        }

        return string.Create(CultureInfo.InvariantCulture,
            $"  •  level of detail {stem[^1]}, for far away (the full one is {stem[..^1]}1)");
    }

    private bool ShowAnimation(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        if (node.Extension != ".iff" || _host.PreviewAnimation(bytes) is not { } animation)
        {
            return false;
        }

        _model.Show(animation.Body, animation.BodyName, animation.Animator, animation.OpenClip);
        _model.Visibility = Visibility.Visible;
        _facts += "  •  " + animation.Facts + "  •  pick a clip below";
        return true;
    }

    private bool ShowPlainText(ContentNode node, ReadOnlyMemory<byte> bytes)
    {
        var known = node.Extension is ".txt" or ".qsc" or ".ini" or ".cfg";
        if (!known && !LooksLikeText(bytes.Span))
        {
            return false;
        }

        // Latin-1 maps every byte to one character, so no byte fails to decode.
        ShowText(Encoding.Latin1.GetString(bytes.Span));
        return true;
    }

    private void ShowText(string text)
    {
        _text.Text = text;
        _text.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The bytes as a hex listing: an offset, sixteen bytes in hex, and the same bytes as
    /// characters (a dot for anything unprintable). Only the first 64 KiB are listed; the rest is
    /// counted on the last line.
    /// </summary>
    private static string HexDump(ReadOnlySpan<byte> bytes)
    {
        const int perLine = 16;
        const int limit = 64 * 1024;
        var shown = bytes[..Math.Min(bytes.Length, limit)];
        var text = new StringBuilder((shown.Length / perLine + 2) * 78);
        for (var offset = 0; offset < shown.Length; offset += perLine)
        {
            var line = shown.Slice(offset, Math.Min(perLine, shown.Length - offset));
            text.Append(offset.ToString("X8", CultureInfo.InvariantCulture)).Append("  ");
            for (var i = 0; i < perLine; i++)
            {
                text.Append(i < line.Length ? line[i].ToString("X2", CultureInfo.InvariantCulture) : "  ");
                // A wider gap after the eighth byte splits the line in two halves.
                text.Append(i == 7 ? "  " : " ");
            }

            text.Append(' ');
            foreach (var b in line)
            {
                text.Append(b is >= 32 and < 127 ? (char)b : '.');
            }

            text.Append('\n');
        }

        if (bytes.Length > limit)
        {
            text.Append(CultureInfo.InvariantCulture, $"… {bytes.Length - limit} more bytes not shown");
        }

        return text.ToString();
    }

    /// <summary>Whether the first 512 bytes hold no control characters but tabs and line breaks.</summary>
    private static bool LooksLikeText(ReadOnlySpan<byte> bytes)
    {
        var count = Math.Min(bytes.Length, 512);
        for (var i = 0; i < count; i++)
        {
            var b = bytes[i];
            // Bytes 9 to 13 are tab, line feed, vertical tab, form feed and carriage return; every
            // other byte under 32 marks the file as binary. Only the first 512 bytes are looked
            // at.
            if (b < 9 || (b > 13 && b < 32))
            {
                return false;
            }
        }

        // An empty file is not text, so it falls through to the byte view.
        return count > 0;
    }

    private static string Size(int bytes) => bytes switch
    {
        < 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes} B"),
        < 1048576 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024d:0.#} KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1048576d:0.#} MB"),
    };

    /// <summary>Draws the picture fitted to the area, never larger than its own size, over a checkerboard.</summary>
    private void DrawImage(UiPainter painter, UiImage image, UiRect area)
    {
        var (width, height, _) = _imageSize;
        // Fits the picture into the area but never enlarges it past the theme scale (at least 1).
        // A 64 × 64 picture in a 400 × 300 area at scale 1 stays 64 × 64; a 1024 × 512 one in the
        // same area shrinks to 400 × 200.
        var scale = MathF.Min(MathF.Max(1f, Theme.Scale), MathF.Min(area.Width / width, area.Height / height));
        var shownWidth = MathF.Round(width * scale);
        var shownHeight = MathF.Round(height * scale);
        // Pixel edges are rounded so the checkerboard cells and the picture border land on whole
        // pixels.
        var rect = new UiRect(MathF.Round(area.Center.X - shownWidth * 0.5f), MathF.Round(area.Y), shownWidth, shownHeight);
        var cell = Theme.Px(8f);
        painter.PushClip(rect);
        for (var y = rect.Y; y < rect.Bottom; y += cell)
        {
            for (var x = rect.X; x < rect.Right; x += cell)
            {
                // Cells alternate by their column plus row index, so neighbours always differ in
                // shade.
                var even = ((int)((x - rect.X) / cell) + (int)((y - rect.Y) / cell)) % 2 == 0;
                painter.FillRect(new UiRect(x, y, cell, cell),
                    even ? Bgra32.FromRgb(60, 62, 66) : Bgra32.FromRgb(90, 92, 96), UiBlend.Alpha);
            }
        }

        painter.PopClip();
        painter.DrawSprite(image, rect, new UiRect(0f, 0f, 1f, 1f), Bgra32.White, UiBlend.Alpha);
        painter.StrokeRect(rect, Theme.Hairline, Theme.Border, UiBlend.Alpha);
    }

    /// <summary>The preview of the picked file, placed wherever the host puts it.</summary>
    public EditorElement PreviewPanel => _previewPane;

    private void ArrangePreview(LayoutContext context, UiRect preview)
    {
        var margin = Theme.Px(6f);
        var row = Theme.ControlHeight;
        var area = UiRect.FromEdges(preview.X, preview.Y + margin, preview.Right, preview.Bottom);
        var x = area.X + margin;
        if (_openForm.Visibility == Visibility.Visible)
        {
            _openForm.Measure(context, new UiVec2(float.PositiveInfinity, row));
            _openForm.Arrange(new UiRect(x, area.Y, _openForm.DesiredSize.X, row));
            x += _openForm.DesiredSize.X + Theme.Px(4f);
        }

        _open.Measure(context, new UiVec2(float.PositiveInfinity, row));
        _open.Arrange(new UiRect(x, area.Y, _open.DesiredSize.X, row));
        var body = UiRect.FromEdges(area.X, area.Y + row + margin + Theme.RowHeight, area.Right, area.Bottom);
        _text.Place(context, body);
        _model.Place(context, body);
        _sound.Place(context, body);
        PreviewArea = area;
    }

    private sealed class PreviewPane : EditorElement
    {
        private readonly ContentPanel _owner;

        public PreviewPane(EditorTheme theme, ContentPanel owner) : base(theme)
        {
            _owner = owner;
        }

        protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

        protected override void ArrangeContent(LayoutContext context, UiRect contentRect) =>
            _owner.ArrangePreview(context, contentRect);

        protected override void OnDraw(UiPainter painter)
        {
            painter.FillRect(Bounds, Theme.Panel, UiBlend.Alpha);
            _owner.DrawPreview(painter);
        }

        public void Hold(UiElement child) => AddChild(child);
    }
}
