using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// A menu image-picker window - the class behind <c>Igi2_PictureBox</c>.
/// </summary>
public sealed class Igi2PictureBoxTask : PictureBoxTask, IIgi2MenuData, IIgi2MenuItemList
{
    /// <summary>The script type name behind the carousel scene's window.</summary>
    public const string TypeName = "PictureBox";

    /// <summary>
    /// The reader consumes arguments in this order, so BindScriptParameters must follow it.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Get RGBA", ScriptParamType.LevelExpression),
        new TaskParameter("On Click Script", ScriptParamType.LevelExpression),
        new TaskParameter("Click Sound Resource", ScriptParamType.VarString),
    };

    /// <summary>
    /// Unlike the scroll list, repeated Ids are kept here.
    /// </summary>
    private readonly List<Igi2MenuItem> _entries = new();
    private LevelExpression? _collect;
    private LevelExpression? _active;
    /// <summary>
    /// Each script compiles once into its field; edits to the source after the first run have no
    /// effect.
    /// </summary>
    private LevelExpression? _rgba;

    /// <summary>The tint script; its value is not stored.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Get RGBA")]
    public string RgbaScript { get; set; } = string.Empty;

    /// <summary>The expression a picture click runs.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Click Script")]
    public string OnClickScript { get; set; } = string.Empty;

    /// <summary>The press sound resource.</summary>
    [ScriptParam(ScriptParamType.VarString, "Click Sound Resource")]
    public string ClickSoundResource { get; set; } = string.Empty;

    /// <summary>Gets or sets the box's tint; it opens white.</summary>
    public (float, float, float, float) Colour { get; set; } = (1f, 1f, 1f, 1f);

    /// <summary>
    /// Gets or sets the menu that collects the entries, set at construction.
    /// </summary>
    public Igi2InGameMenu? Menu { get; set; }

    /// <summary>Gets the picture the active item's data var named; zero when absent.</summary>
    public int ActivePicture { get; private set; }

    IReadOnlyList<Igi2MenuItem> IIgi2MenuItemList.Items => _entries;

    /// <inheritdoc cref="IIgi2MenuItemList.Add"/>
    public void Add(Igi2MenuItem item)
    {
        // No duplicate check, so every collected row is appended.
        _entries.Add(item);
    }

    /// <summary>Collects the carousel's own items, then seeds from its data and child windows.</summary>
    public void InitData(Igi2LevelRun level)
    {
        _entries.Clear();

        // The active picture and tint are read inside the collect scope, after the items are
        // gathered.
        Menu?.Collect(this, () =>
        {
            Igi2MenuData.TryRun(level, ref _collect, CollectItems, this, out _);

            if (Igi2MenuData.TryRun(level, ref _active, GetActivePicture, this, out var value))
            {
                // The result is truncated, so 2.7 gives picture 2; if the script is empty, the
                // previous value stays.
                ActivePicture = (int)LevelExpression.Truncate(value);
            }

            // The tint script's result is discarded, so Colour keeps its value.
            Igi2MenuData.TryRun(level, ref _rgba, RgbaScript, this, out _);
        });

        // With no Menu set, none of the three scripts run, but the children still initialise.
        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>Fires the DATA window's change listeners.</summary>
    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters { get; } =
        GeneratedScriptParameters;
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Read in table order: tint, click, then sound.
        RgbaScript = reader.ReadString();
        OnClickScript = reader.ReadString();
        ClickSoundResource = reader.ReadString();
    }


    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Get RGBA":
                value = RgbaScript;

                return true;

            case "On Click Script":
                value = OnClickScript;

                return true;

            case "Click Sound Resource":
                value = ClickSoundResource;

                return true;

            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Get RGBA":
                // A value that is not a string is refused and the stored script stays.
                if (value is not string rgbaScript)
                {
                    return false;
                }
                RgbaScript = rgbaScript;

                return true;

            case "On Click Script":
                if (value is not string onClickScript)
                {
                    return false;
                }
                OnClickScript = onClickScript;

                return true;

            case "Click Sound Resource":
                if (value is not string clickSoundResource)
                {
                    return false;
                }
                ClickSoundResource = clickSoundResource;

                return true;

            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
