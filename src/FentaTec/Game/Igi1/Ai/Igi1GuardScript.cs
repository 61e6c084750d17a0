/*
 * Runs a guard script three times under an interpreter whose natives only record calls, once each
 * with the current event reported as Alert, Idle and then AlarmOn, and folds the arguments of the
 * calls it recognizes into one orders record. A single Recorder builds the native table from the
 * program's symbol names. It also holds both the event value the script asks for and the orders
 * gathered so far, so the same Recorder and registry serve all three runs. A run that ends with
 * any interpreter error throws away everything gathered and yields the None orders.
 */
using FentaTec.Game.Ai;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Reads reaction-routine behavior from the decompiled <c>ao.q</c> body.  The event IDs are engine
/// constants; every patrol, control, access and sight number comes from the running script.
/// </summary>
public static class Igi1GuardScript
{
    public static Igi1GuardOrders Read(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        Recorder recorder = new();
        NativeRegistry natives = recorder.Namespace(program);
        // The order matters: a setter called in more than one run keeps the value from the last
        // run that called it, so AlarmOn values win over Idle ones, and Idle values win over Alert
        // ones.
        foreach (AiEvent aiEvent in new[] { AiEvent.Alert, AiEvent.Idle, AiEvent.AlarmOn })
        {
            recorder.Event = (int)aiEvent;
            if (new QvmInterpreter(program, natives).Run() != QvmError.None)
            {
                return Igi1GuardOrders.None;
            }
        }
        return recorder.Orders;
    }

    private sealed class Recorder
    {
        public int Event { get; set; }
        public Igi1GuardOrders Orders { get; private set; } = Igi1GuardOrders.None;

        public NativeRegistry Namespace(QvmProgram program)
        {
            NativeRegistry natives = new();
            foreach (string name in program.SymbolNames)
            {
                // A name seen again is skipped, so the first registration for it stands.
                if (name is null || natives.Contains(name))
                {
                    continue;
                }
                // Known engine constants keep their engine value, and TRUE and FALSE read as 1 and
                // 0.
                if (AiScriptApi.TryGetConstant(name, out int value))
                {
                    natives.RegisterConstant(name, value);
                }
                else if (name == "TRUE")
                {
                    natives.RegisterConstant(name, 1);
                }
                else if (name == "FALSE")
                {
                    natives.RegisterConstant(name, 0);
                }
                else if (name.Contains('.', StringComparison.Ordinal))
                {
                    // Dotted names become integer variables that always read 0 and ignore writes.
                    natives.RegisterVariable(name, new QvmIntegerVariable(() => 0, _ => { }));
                }
                else if (name.StartsWith("AI", StringComparison.Ordinal) && !name.StartsWith("AIEVENT_", StringComparison.Ordinal))
                {
                    // AI-prefixed names other than AIEVENT_ constants become recording functions.
                    // They return Integer only when a known signature says Int, and Float
                    // otherwise, which includes names with no known signature.
                    AiNativeReturn returns = AiScriptApi.TryGetNative(name, out AiNative signature) ? signature.Return : AiNativeReturn.Void;
                    natives.RegisterFunction(name, call => Record(name, call),
                        returnType: returns == AiNativeReturn.Int ? QvmValueKind.Integer : QvmValueKind.Float);
                }
                else
                {
                    // Every other symbol reads as 0.
                    natives.RegisterConstant(name, 0);
                }
            }
            return natives;
        }

        /// <summary>
        /// Returns the event under test when the script asks for it, so the script takes the branch
        /// for that event. Patrol calls are kept only in the Idle and AlarmOn runs, so an Alert
        /// patrol is ignored. The other setters are kept in any run, with the last call winning,
        /// and every call except the event query returns zero.
        /// </summary>
        private QvmValue Record(string name, QvmCallContext call)
        {
            switch (name)
            {
                case "AIFunction_GetCurrentEventType":
                    return QvmValue.FromInt32(Event);
                case "AIAction_Patrol" when Event == (int)AiEvent.AlarmOn:
                    Orders = Orders with { AlarmPatrolPathId = call.GetInt32(0), AlarmPatrolStart = call.GetInt32(1) };
                    break;
                case "AIAction_Patrol" when Event == (int)AiEvent.Idle:
                    Orders = Orders with { PatrolPathId = call.GetInt32(0), PatrolStart = call.GetInt32(1) };
                    break;
                case "AIFunction_SetAlarmControlID":
                    Orders = Orders with { AlarmControlId = call.GetInt32(0) };
                    break;
                case "AIFunction_SetAlarmTriggerID":
                    Orders = Orders with { AlarmTriggerId = call.GetInt32(0) };
                    break;
                case "AIFunction_SetAlarmAccess":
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
                    // Any nonzero argument counts as true, so 2 gives invulnerable.
                    Orders = Orders with { IsInvulnerable = call.GetInt32(0) != 0 };
                    break;
            }
            return QvmValue.Zero;
        }
    }
}
