using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Menus;

/// <summary>
/// The menu layer's expression context – QVM natives for the <c>MenuManager_*</c> family,
/// dispatched onto a <see cref="MenuNavigator"/>, with variable reads and writes resolved
/// against the menu set's variable table.
/// </summary>
/// <remarks>
/// Natives this context does not own ride a host-supplied <see cref="Fallback"/>, keeping this
/// layer free of the render graph.
/// </remarks>
public sealed class MenuScriptContext : IScriptExpressionContext
{
    private const string LogCategory = "MenuScript";

    /// <summary>The prefix of a member path qualified by the running set root.</summary>
    public const string SelfPrefix = "this.";

    private readonly MenuNavigator _stack;
    private readonly IFentaTecLogger _logger;

    /// <summary>Initializes the context.</summary>
    public MenuScriptContext(MenuNavigator stack, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(stack);
        _stack = stack;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// A fallback for natives this context does not own. Called for every invocation not
    /// resolved here.
    /// </summary>
    public Func<string, ScriptArguments, QvmValue>? Fallback { get; set; }

    /// <summary>
    /// Window update requested by <c>MenuManager_ForceUpdateWindow</c>, whose argument is the
    /// script's current window-resolution index.
    /// </summary>
    public Action<int>? UpdateWindow { get; set; }

    /// <summary>
    /// The active menu set's variable table, against which member paths are read and written.
    /// </summary>
    public ScriptVarRegistry? Variables { get; set; }

    /// <summary>The running menu set root, for <c>this.</c>-qualified member reads.</summary>
    public GameTask? Self { get; set; }

    /// <summary>Whether menu <c>Update()</c> runs – <see langword="false"/> after
    /// <c>MenuManager_SetEnabled(false)</c>.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>The pending language name, or empty.</summary>
    public string Language { get; private set; } = string.Empty;

    /// <summary>
    /// Resolves a <c>this.</c>-qualified menu script member path to its concrete set-root path,
    /// or <see langword="null"/> for a bare name or when the running set is not reachable.
    /// </summary>
    public string? ResolveMemberPath(string name)
    {
        // A bare name, with no dot, is never looked up here, so it always reads as 0.
        if (string.IsNullOrEmpty(name) || !name.Contains('.', StringComparison.Ordinal))
        {
            return null;
        }

        if (!name.StartsWith(SelfPrefix, StringComparison.Ordinal))
        {
            return name;
        }

        // Only the leading "this." is replaced. Example: "this.a.b" with Self named "S" gives
        // "S.a.b".
        return Self is null ? null : Self.Name + "." + name[SelfPrefix.Length..];
    }

    /// <inheritdoc />
    public bool TryGetValue(string name, out QvmValue value)
    {
        if (Variables is not null)
        {
            string? path = ResolveMemberPath(name);
            if (path is not null && Variables.TryRead(path, out value))
            {
                return true;
            }
        }

        // An unresolved read still reports success and yields 0, so scripts keep running.
        _logger.Debug(LogCategory, $"read {name} (unresolved, reads 0)");
        value = QvmValue.Zero;
        return true;
    }

    /// <inheritdoc />
    public QvmValueKind GetValueKind(string name)
    {
        if (Variables is null)
        {
            return QvmValueKind.None;
        }

        string? path = ResolveMemberPath(name);
        return path is null ? QvmValueKind.None : Variables.GetValueKind(path);
    }

    /// <inheritdoc />
    public bool TrySetValue(string name, QvmValue value)
    {
        if (Variables is not null)
        {
            string? path = ResolveMemberPath(name);
            if (path is not null && Variables.TryWrite(path, value))
            {
                return true;
            }
        }

        // An unresolved write is dropped but still reports success.
        _logger.Debug(LogCategory, $"write {name} = {value} (unresolved)");
        return true;
    }

    /// <inheritdoc />
    public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Every handled MenuManager native returns 1 unless a case sets its own result.
        result = QvmValue.FromInt32(1);
        switch (name)
        {
            // A case whose argument count is too low falls through to Fallback rather than
            // failing.
            case "MenuManager_PushScreen" when arguments.Count >= 1:
                _stack.Push(arguments.GetInt32(0));
                return true;

            case "MenuManager_PopScreen" when arguments.Count >= 1:
                _stack.Pop(arguments.GetBoolean(0));
                return true;

            case "MenuManager_RequestScreen" when arguments.Count >= 2:
                _stack.Request(arguments.GetInt32(0), arguments.GetBoolean(1));
                return true;

            case "MenuManager_ActivatePopupScreen" when arguments.Count >= 1:
                _stack.ActivatePopup(arguments.GetInt32(0));
                return true;

            case "MenuManager_DeactivatePopuScreen":
                _stack.DeactivatePopup();
                return true;

            case "MenuManager_SetEnabled" when arguments.Count >= 1:
                IsEnabled = arguments.GetBoolean(0);
                return true;

            case "MenuManager_LeaveMenus" when arguments.Count >= 2:
                // The script passes a numeric state, which the dialect maps to a MenuManagerState.
                _stack.Leave(arguments.GetInt32(0), _stack.Dialect.StateOf(arguments.GetInt32(1)));
                return true;

            case "MenuManager_SetLanguage" when arguments.Count >= 1:
                // The name is stored before the fade starts. The switch itself waits for the
                // ChangeLanguage step after fade-out.
                Language = MenuStringTable.LanguageNameOf(arguments.GetInt32(0));
                _stack.SetLanguage();
                return true;

            case "ControlsMenu_ConvertFloatFromOffset" when arguments.Count >= 1:
                // 17 offset units make 1.0. Example: 34 gives 2.0.
                result = QvmValue.FromDouble(arguments.GetInt32(0) / 17d);
                return true;

            case "ControlsMenu_ConvertOffsetFromFloat" when arguments.Count >= 1:
                // Rounds by adding 0.5 and truncating, the inverse of the conversion above.
                // Example: 2.0 gives 34.5, which becomes 34.
                result = QvmValue.FromInt32((int)((17d * (float)arguments.GetReal(0)) + 0.5));
                return true;

            case "MenuManager_ForceUpdateWindow" when arguments.Count >= 1:
                UpdateWindow?.Invoke(arguments.GetInt32(0));
                return true;
        }

        if (Fallback is not null)
        {
            // The fallback's result is returned as handled, whatever it is.
            result = Fallback(name, arguments);
            return true;
        }

        _logger.Information(LogCategory, $"{name}/{arguments.Count} (unimplemented, returns 0)");
        result = QvmValue.Zero;
        return true;
    }

    /// <summary>Every native this context handles – for docs and the interpreter command's
    /// coverage report.</summary>
    public static IReadOnlyList<string> NativeNames { get; } =
    [
        "MenuManager_RequestScreen",
        "MenuManager_LeaveMenus",
        "MenuManager_SetLanguage",
        "MenuManager_PushScreen",
        "MenuManager_PopScreen",
        "MenuManager_ForceUpdateWindow",
        "MenuManager_ActivatePopupScreen",
        "MenuManager_DeactivatePopuScreen",
        "MenuManager_SetEnabled",
        "ControlsMenu_ConvertFloatFromOffset",
        "ControlsMenu_ConvertOffsetFromFloat",
    ];
}
