using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Flow;

/// <summary>
/// The flow library's script surface: <c>Flow_RequestEvent</c>, the one way main.qvm drives the flow
/// (intro -> menu -> game -> restart), plus its event constants.
/// </summary>
public sealed class FlowScriptCommands
{
    /// <summary>The native the menu and main.qvm call to queue a flow event.</summary>
    public const string RequestEvent = "Flow_RequestEvent";

    /// <summary>The scripting constants for the flow events.</summary>
    public static IReadOnlyList<KeyValuePair<string, FlowEvent>> Constants { get; } =
    [
        new("FLOW_EVENT_QUIT", FlowEvent.Quit),
        new("FLOW_EVENT_INTRO", FlowEvent.Intro),
        new("FLOW_EVENT_MAINMENU", FlowEvent.MainMenu),
        new("FLOW_EVENT_GAME", FlowEvent.Game),
        new("FLOW_EVENT_RESTART_GAME", FlowEvent.RestartGame),
    ];

    private readonly FlowTask _flow;

    /// <summary>Initializes a new instance of the <see cref="FlowScriptCommands"/> class.</summary>
    public FlowScriptCommands(FlowTask flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        _flow = flow;
    }

    /// <summary>Registers the library's symbols with a script interpreter.</summary>
    public void Register(NativeRegistry symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        symbols.RegisterFunction(RequestEvent, OnRequestEvent, minArgumentCount: 1);

        foreach (var (name, value) in Constants)
            symbols.RegisterConstant(name, (int)value);
    }

    private QvmValue OnRequestEvent(QvmCallContext call)
    {
        // Missing arguments fall back to event 0, although registration already requires at least
        // one.
        _flow.Request((FlowEvent)(call.ArgumentCount > 0 ? call.GetInt32(0) : 0));
        // The call always returns zero, since a request only queues an event and has no result to
        // report.
        return QvmValue.Zero;
    }
}
