using System.Text;
using FentaTec.Audio;
using FentaTec.Formats.Sound;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>Every script the loaded mission carries: edit its QvmScript and compile it back</summary>
/// <remarks>
///     The script is decompiled with <c>QscDecompiler</c> and shown as <c>QscPrinter</c> prints it.
///     Compile parses, compiles and writes the bytes over the file inside the project, so a script
///     is edited and tried without leaving the editor.
/// </remarks>
internal sealed class ScriptPanel : EditorElement
{
    // the device the project's files are read through
    private const string LocalDevice = "LOCAL:";

    // files kept as plain text: opened and saved as written
    public static bool IsTextFile(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".txt" or ".ini" or ".cfg" or ".csv" or ".qsc" or ".lst" or ".def" or ".mtp";
    }

    private readonly IEditorHost _host;
    private readonly MissionWorkspace _workspace;
    private readonly Dropdown _scripts;
    private readonly Button _compile;
    private readonly CodeEditor _code;

    private readonly List<string> _paths = [];
    private string? _listedFor;
    private string? _openPath;
    private int _openVersion = 5;

    // a file that is not a script as such: read and written as the bytes it is
    private bool _openAsText;

    private string _message = string.Empty;
    private bool _messageIsError;

    public ScriptPanel(EditorTheme theme, IEditorHost host, MissionWorkspace workspace) : base(theme)
    {
        _host = host;
        _workspace = workspace;

        _scripts = new Dropdown(theme) { Placeholder = "No mission open" };
        _scripts.SelectionChanged += index => Open(_paths[index]);

        _compile = new Button(theme, "Compile and Save", KitIcon.Save) { Style = ButtonStyle.Primary, IsEnabled = false };
        _compile.Clicked += Compile;

        _code = new CodeEditor(theme) { Highlight = line => QscHighlighter.Line(theme, line) };
        // Any edit enables the button, but only while a file is open.
        _code.TextChanged += () => _compile.IsEnabled = _openPath is not null;

        AddChild(_scripts);
        AddChild(_compile);
        AddChild(_code);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float pad = Theme.Px(6f);
        _compile.Measure(context, new UiVec2(float.PositiveInfinity, Theme.ControlHeight));
        float buttonWidth = _compile.DesiredSize.X;

        UiRect bar = new(contentRect.X + pad, contentRect.Y + pad, contentRect.Width - pad * 2f, Theme.ControlHeight);
        UiRect select = bar with { Width = Math.Min(Theme.Px(320f), bar.Width - buttonWidth - pad) };
        _scripts.Place(context, select);
        _compile.Arrange(new UiRect(select.Right + pad, bar.Y, buttonWidth, bar.Height));

        UiRect code = UiRect.FromEdges(contentRect.X, bar.Bottom + pad, contentRect.Right, contentRect.Bottom - Theme.StatusBarHeight);
        _code.Place(context, code);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        string? directory = _workspace.Mission?.MissionDirectory;
        // The list is rebuilt only when the mission directory changes, including to null when the
        // mission closes.
        if (directory == _listedFor)
        {
            return;
        }

        _listedFor = directory;
        _paths.Clear();
        _openPath = null;
        _code.Text = string.Empty;
        _message = string.Empty;

        if (directory is not null)
        {
            _paths.AddRange(ListScripts(directory));
        }

        // Scripts from the ai folder keep the folder in their label so they stay apart from
        // top-level files with the same name.
        _scripts.Options = [.. _paths.Select(path => path.Contains("/ai/", StringComparison.OrdinalIgnoreCase)
            ? "ai/" + Path.GetFileName(path)
            : Path.GetFileName(path))];
        _scripts.SelectedIndex = -1;

        // open the mission script: the one that runs the mission
        int missionScript = _paths.FindIndex(path => path.EndsWith("/mission.qvm", StringComparison.OrdinalIgnoreCase));
        if (missionScript >= 0)
        {
            _scripts.SelectedIndex = missionScript;
            Open(_paths[missionScript]);
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Panel);
    }

    protected override void OnDrawOverlay(UiPainter painter)
    {
        UiRect bar = new(Bounds.X, Bounds.Bottom - Theme.StatusBarHeight, Bounds.Width, Theme.StatusBarHeight);
        painter.FillRect(bar, Theme.Chrome);

        string position = _openPath is null
            ? string.Empty
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Ln {_code.CaretLine + 1}, Col {_code.CaretColumn + 1}");
        float width = Theme.SmallFont.MeasureWidth(position, Theme.SmallTextSize);
        painter.DrawText(
            Theme.SmallFont,
            position,
            new UiVec2(bar.Right - width - Theme.Padding, MathF.Round(bar.Y + (bar.Height - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f)),
            Theme.SmallTextSize,
            Theme.TextMuted);

        EditorDraw.Label(painter, Theme, _message, bar with { X = bar.X + Theme.Padding, Width = bar.Width - width - Theme.Padding * 3f },
            _messageIsError ? Theme.Error : Theme.TextMuted);
    }

    /// <summary>Show <paramref name="path"/> in the editor (or say why it cannot be read)</summary>
    public void OpenFile(string path)
    {
        // A file outside the mission's list gets index -1, and its name is shown as the
        // placeholder instead.
        int index = _paths.FindIndex(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        _scripts.SelectedIndex = index;
        _scripts.Placeholder = index < 0 ? Path.GetFileName(path) : "No mission open";
        Open(path);
    }

    /// <summary>Every .qvm the loaded mission's scripts are, in the loaded project</summary>
    private List<string> ListScripts(string directory)
    {
        string projectRoot = LocalDevice + directory.TrimEnd('/', '\\');

        // the two places the games sort a mission's scripts into
        List<string> paths = [];
        // The ai folder may not exist; that case is caught and the scan goes on.
        foreach (string scanned in new[] { projectRoot, projectRoot + "/ai" })
        {
            try
            {
                paths.AddRange(_host.Files.EnumerateFiles(scanned, "*.qvm").Select(path => path.Replace('\\', '/')));
            }
            catch (IOException)
            {
                // no ai directory
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Top-level scripts sort before ai scripts because false orders before true, then each
        // group sorts by name.
        return [.. paths.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path.Contains("/ai/", StringComparison.OrdinalIgnoreCase))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)];
    }

    private void Open(string path)
    {
        _openPath = null;
        _compile.IsEnabled = false;

        if (!_host.TryReadFile(path, out ReadOnlyMemory<byte> bytes))
        {
            Say($"{path} could not be read.", error: true);
            return;
        }

        // a text file that does not hold qvm bytes opens and saves as text
        _openAsText = IsTextFile(path) && !QvmProgram.IsQvm(bytes.Span);
        _compile.Text = _openAsText ? "Save" : "Compile and Save";
        if (_openAsText)
        {
            // Latin-1 maps every byte to one character and back, so a text file saves byte for
            // byte as it was read.
            _code.Text = Encoding.Latin1.GetString(bytes.Span);
            _openPath = path;
            Say($"{_code.LineCount} lines of text, saved as written into the project.", error: false);
            return;
        }

        try
        {
            QscScript script = QscDecompiler.Decompile(bytes);
            // The version read here is the one the script is parsed against on compile, so the
            // file is written back in the same format.
            _openVersion = script.Version;
            _code.Text = QscPrinter.Print(script);
            _openPath = path;
            Say(IsObjects(path)
                ? "The object script: the Outliner and Inspector edit it too; compiling here replaces their document."
                : $"{_code.LineCount} lines.", error: false);
        }
        catch (Exception ex) when (ex is QvmFormatException or QscDecompileException)
        {
            _code.Text = string.Empty;
            Say("Not a script the decompiler can read: " + ex.Message, error: true);
        }
    }

    private void Compile()
    {
        string? path = _openPath;
        if (path is null)
        {
            return;
        }

        // the object script is edited in the document too: compiling it here would replace that
        // document and throw away edits it does not yet contain
        if (IsObjects(path) && _workspace.History.IsDirty)
        {
            Say("Save or undo the object edits first: compiling the object script replaces the document they are in.",
                error: true);
            return;
        }

        byte[] compiled;
        try
        {
            compiled = _openAsText
                ? Encoding.Latin1.GetBytes(_code.Text)
                : QscCompiler.Compile(QscParser.ParseScript(_code.Text, _openVersion));
        }
        catch (QscParseException ex)
        {
            // Parser positions count from 1 while the editor counts lines and columns from 0.
            _code.ErrorLine = ex.Position.Line - 1;
            _code.GoTo(ex.Position.Line - 1, ex.Position.Column - 1);
            Say($"Line {ex.Position.Line}: {ex.Problem}.", error: true);
            return;
        }

        try
        {
            // The project write takes the path without the device prefix, since every listed path
            // was built as LOCAL: plus the mission directory.
            _workspace.WriteToProject(path[LocalDevice.Length..], compiled);
        }
        catch (IOException ex)
        {
            Say("Could not save: " + ex.Message, error: true);
            return;
        }

        _compile.IsEnabled = false;
        if (IsObjects(path))
        {
            // the running mission is built from the project's objects: reload rather than leave
            // the screen offering an edit that did not take
            _workspace.Reload();
        }

        Say(_openAsText
            ? $"Saved into {_workspace.Project.Name}. The game reads it the next time it loads it."
            : $"Compiled and saved into {_workspace.Project.Name}. Save and Reload (Ctrl+R) runs it.", error: false);
    }

    // objects.qvm is the mission's object table rather than behaviour the game calls
    private static bool IsObjects(string path) => path.EndsWith("/objects.qvm", StringComparison.OrdinalIgnoreCase);

    private void Say(string message, bool error)
    {
        _message = message;
        _messageIsError = error;
    }
}
