using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Ai;

/// <summary>Reads the orders a guard's compiled <c>.QVM</c> hands the engine.</summary>
/// <remarks>
/// The program runs the way the game runs every other script, but on a namespace that only
/// records: whatever an event called came from the handler. Each event is run on its own from
/// the start of the program, and a run that fails for any event yields no orders at all.
/// </remarks>
public static class AiGuardScript
{
    /// <summary>
    /// Runs the program once per event (Create, Idle, AlarmOn) against the recorder; a failed run
    /// for any of them discards everything recorded so far and yields None.
    /// </summary>
    public static AiGuardOrders Read(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);

        Recorder recorder = new();
        NativeRegistry natives = recorder.Namespace(program);

        // Order matters only in that later runs overwrite a field an earlier run set; Patrol calls
        // are kept only under Idle and AlarmOn.
        foreach (AiEvent e in new[] { AiEvent.Create, AiEvent.Idle, AiEvent.AlarmOn })
        {
            recorder.Event = (int)e;

            // A fresh interpreter per event starts the program from the top, so each handler sees
            // the event the recorder now reports.
            if (new QvmInterpreter(program, natives).Run() != QvmError.None)
            {
                return AiGuardOrders.None;
            }
        }

        return recorder.Orders;
    }

    /// <summary>Compiles orders back into the script the game reads from the guard, per <c>Read</c>.</summary>
    public static byte[] Build(AiGuardOrders orders, bool squads)
    {
        ArgumentNullException.ThrowIfNull(orders);

        // Create handler statements, emitted in the same order Read records them; unset orders
        // produce no call.
        List<QscStatement> create = [Statement("AIFunction_DefaultHandler")];

        if (orders.ViewLength is float length)
        {
            create.Add(Statement("AIFunction_SetViewLength", new QscRealLiteral(length)));
        }

        if (orders.ViewGamma is float gamma)
        {
            create.Add(Statement("AIFunction_SetViewGamma", new QscRealLiteral(gamma)));
        }

        if (orders.AlarmControlId is int area)
        {
            create.Add(Statement("AIFunction_SetAlarmControlID", new QscIntLiteral(area)));
        }

        if (orders.AlarmTriggerId is int trigger)
        {
            create.Add(Statement("AIFunction_SetAlarmTriggerID", new QscIntLiteral(trigger)));
        }

        if (orders.GunnerId is int gunner)
        {
            create.Add(Statement("AIFunction_SetGunnerID", new QscIntLiteral(gunner)));
        }

        if (orders.AlarmAccess is AiAlarmAccess access)
        {
            // Any value other than AfterCombat is written as BEFORECOMBAT, so an unknown enum
            // value reads back as a different one.
            create.Add(Statement("AIFunction_SetAlarmAccess",
                new QscSymbol(access == AiAlarmAccess.AfterCombat ? "AIALARMACCESS_AFTERCOMBAT" : "AIALARMACCESS_BEFORECOMBAT")));
        }

        if (orders.IsInvulnerable is bool invulnerable)
        {
            create.Add(Statement("AIFunction_SetInvulnerability",
                new QscIntLiteral(invulnerable ? 1 : 0)));
        }

        // Tunings become calls named by the tuning itself with one real argument; Read does not
        // record them, so they do not round-trip.
        foreach ((string name, float value) in orders.Tunings)
        {
            create.Add(Statement(name, new QscRealLiteral(value)));
        }

        // Innermost else branch; each optional handler below wraps the current chain, so the final
        // shape is Create, else Idle, else AlarmOn, else default.
        List<QscStatement> handlers = new() { Statement("AIFunction_DefaultHandler") };

        if (orders.AlarmPatrolPathId is int alarm)
        {
            List<QscStatement> commands = new()
            {
                Statement("AIAction_Patrol",
                    new QscIntLiteral(alarm), new QscIntLiteral(orders.AlarmPatrolStart), Flags(squads)),
            };

            if (squads)
            {
                commands.Add(Statement("AIFunction_PassEventOnToSquad"));
            }

            // Wrapped before Idle, so Idle is tested first and AlarmOn sits inside its else
            // branch.
            handlers = [EventIs("AIEVENT_ALARMON", commands, handlers)];
        }

        if (orders.PatrolPathId is int path)
        {
            List<QscStatement> onIdle = new()
            {
                Statement("AIAction_Patrol",
                    new QscIntLiteral(path), new QscIntLiteral(orders.PatrolStart), Flags(squads)),
            };

            if (squads)
            {
                // With squads, the guard is also set idle and the event is passed on to its squad
                // after the patrol starts.
                onIdle.Add(Statement("AIAction_Idle", new QscIntLiteral(1)));
                onIdle.Add(Statement("AIFunction_PassEventOnToSquad"));
            }

            handlers = [EventIs("AIEVENT_IDLE", onIdle, handlers)];
        }

        List<QscStatement> script = [EventIs("AIEVENT_CREATE", create, handlers)];

        // Five is passed through to QscScript unchanged; its meaning lies in QscScript.
        return QscCompiler.Compile(new QscScript(script, 5));
    }

    private static QscIf EventIs(string kind, List<QscStatement> then, List<QscStatement> otherwise) => new(
        new QscBinary(QscBinaryOperator.Equal,
            new QscCall("AIFunction_GetCurrentEventType", new List<QscExpression>()),
            new QscSymbol(kind)),
        then,
        otherwise);

    private static QscExpressionStatement Statement(string native, params QscExpression[] arguments) =>
        new(new QscCall(native, arguments));

    /// <summary>
    /// Squad patrols pass the literal 1 where solo patrols pass AIACTIONFLAG_NONE.
    /// </summary>
    private static QscExpression Flags(bool squads) =>
        squads ? new QscIntLiteral(1) : new QscSymbol("AIACTIONFLAG_NONE");

    /// <summary>What a handler's calls reveal about how the guard is declared to behave.</summary>
    /// <remarks>
    /// Records rather than executes. The game's natives mutate the world the guard stands in — an
    /// offline prefab has none of it. Every <c>AI…</c> definition is registered as a function, so
    /// nothing a handler calls is refused.
    /// </remarks>
    private sealed class Recorder
    {
        /// <summary>The event the interpreter is currently running, for <c>AIFunction_GetCurrentEventType</c>.</summary>
        public int Event { get; set; }

        public NativeRegistry Namespace(QvmProgram program)
        {
            NativeRegistry registry = new();

            // Null names and repeats are skipped, so the first registration of a name wins.
            foreach (string? name in program.SymbolNames)
            {
                if (name is null || registry.Contains(name))
                {
                    continue;
                }

                // Known API constants take precedence over every other rule below, including TRUE
                // and FALSE.
                if (AiScriptApi.TryGetConstant(name, out int value))
                {
                    registry.RegisterConstant(name, value);
                }
                else if (name == "TRUE")
                {
                    registry.RegisterConstant(name, 1);
                }
                else if (name == "FALSE")
                {
                    registry.RegisterConstant(name, 0);
                }
                else if (name.Contains('.', StringComparison.Ordinal))
                {
                    // AIBOTDEFINITION.* / AIPATROL.* — the runtime binds these to data, and nothing
                    // here is data.
                    registry.RegisterVariable(name, new QvmIntegerVariable(() => 0, _ => { }, 4));
                }
                else if (name.StartsWith("AI", StringComparison.Ordinal)
                         && !name.StartsWith("AIEVENT_", StringComparison.Ordinal))
                {
                    // Unknown AI natives default to an integer return; only natives declared Real
                    // return a real, so arithmetic on the result keeps its kind.
                    AiNativeReturn returns = AiScriptApi.TryGetNative(name, out AiNative native)
                        ? native.Return
                        : default;

                    // Recorded calls always return zero apart from GetCurrentEventType, so
                    // branches that test a native's result take the zero path.
                    registry.RegisterFunction(name,
                        call => Record(name, call),
                        0,
                        returns == AiNativeReturn.Real ? QvmValueKind.Float : QvmValueKind.Integer);
                }
                else
                {
                    // A symbol the prefab bound to a number of its own: resolving it to nothing
                    // failed the whole run, which keeps nothing.
                    registry.RegisterConstant(name, 0);
                }
            }

            return registry;
        }

        private QvmValue Record(string name, QvmCallContext call)
        {
            switch (name)
            {
                case "AIFunction_GetCurrentEventType":
                    return QvmValue.FromInt32(Event);

                // 8 and 4 are compared against the event ids set by Read; a Patrol under any other
                // event, Create included, is ignored.
                case "AIAction_Patrol" when Event == 8:
                    Orders = Orders with { AlarmPatrolPathId = call.GetInt32(0), AlarmPatrolStart = call.GetInt32(1) };
                    break;

                case "AIAction_Patrol" when Event == 4:
                    Orders = Orders with { PatrolPathId = call.GetInt32(0), PatrolStart = call.GetInt32(1) };
                    break;

                case "AIFunction_SetAlarmControlID":
                    Orders = Orders with { AlarmControlId = call.GetInt32(0) };
                    break;

                case "AIFunction_SetAlarmTriggerID":
                    Orders = Orders with { AlarmTriggerId = call.GetInt32(0) };
                    break;

                case "AIFunction_SetAlarmAccess":
                    // The integer is cast unchecked, so values outside AiAlarmAccess are kept as
                    // they are.
                    Orders = Orders with { AlarmAccess = (AiAlarmAccess)call.GetInt32(0) };
                    break;

                case "AIFunction_SetGunnerID":
                    Orders = Orders with { GunnerId = call.GetInt32(0) };
                    break;

                case "AIFunction_SetViewLength":
                    Orders = Orders with { ViewLength = call.GetSingle(0) };
                    break;

                case "AIFunction_SetViewGamma":
                    Orders = Orders with { ViewGamma = call.GetSingle(0) };
                    break;

                case "AIFunction_SetInvulnerability":
                    Orders = Orders with { IsInvulnerable = call.GetInt32(0) != 0 };
                    break;
            }

            return QvmValue.Zero;
        }

        /// <summary>
        /// Starts at None and is replaced, never mutated, by each recorded call through a with
        /// expression.
        /// </summary>
        public AiGuardOrders Orders { get; private set; } = AiGuardOrders.None;
    }

}
