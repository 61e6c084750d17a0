using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Flow;

/// <summary>
///     The game-flow machine's script glue — the <c>Flow_RequestEvent</c> native scripts post
///     game events through, plus the game-flow event constants.
/// </summary>
public sealed class FlowScriptCommands
{
    public const string RequestEvent = "Flow_RequestEvent";

    private readonly FlowTask _flow;

    public FlowScriptCommands(FlowTask flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        _flow = flow;
    }

    public void Register(NativeRegistry symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        // Declared with one argument and no return value; the handler returns zero anyway to
        // satisfy the callback signature.
        symbols.RegisterFunction(RequestEvent, OnRequestEvent, 1, QvmValueKind.None);

        foreach ((string name, FlowEvent value) in Constants)
        {
            symbols.RegisterConstant(name, (int)value);
        }
    }

    private QvmValue OnRequestEvent(QvmCallContext call)
    {
        // A call with no arguments requests event 0; the integer is cast to FlowEvent unchecked,
        // so values outside the defined events reach the flow task as they are.
        _flow.Request((FlowEvent)(call.ArgumentCount > 0 ? call.GetInt32(0) : 0));
        return QvmValue.Zero;
    }

    /// <summary>
    ///     The game-flow event constants registered for scripts.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, FlowEvent>> Constants { get; } =
    [
        new("FLOW_EVENT_QUIT", FlowEvent.Quit),
        new("FLOW_EVENT_INTRO", FlowEvent.Intro),
        new("FLOW_EVENT_MAINMENU", FlowEvent.MainMenu),
        new("FLOW_EVENT_GAME", FlowEvent.Game),
        new("FLOW_EVENT_RESTART_GAME", FlowEvent.RestartGame),
    ];
}
