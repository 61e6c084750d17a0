using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Runs an AI QVM script against one soldier, handing it the natives the AI reference documents and returning
/// the actions the script asked the thing about to play. The script is deterministic and pure: it decides
/// which action to return from the engine's state and the random draws it makes, and every action it returns
/// is a request to the thing (play this animation, sound this effect, fire a weapon) that the original engine
/// validates before carrying out. The host holds no render reference, so the decisions run identically with
/// and without the rest of the game.
/// </summary>
public sealed class AiScriptHost
{
    private readonly NativeRegistry _natives;
    private readonly IFentaTecLogger _logger;
    private readonly IgiRandom _random;
    /// <summary>
    /// _reported lasts as long as the host, so each distinct script error message and each
    /// unmodelled native is logged once per host, not once per event.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    private readonly List<AiProducedAction> _produced = [];

    private Igi1HumanAi? _current;
    private AiEvent _currentEvent;
    private int _slot;

    // The handler script the running script hands the event to through AIFunction_DefaultHandler, and the
    // script currently executing. An archetype's DefaultHandler is its original handler: the engine reaches it
    // whenever a handler delegates the event with that call, which most of them do when the event is not theirs
    // to act on, and it may hand the event straight back, which is how a soldier attacks under alarm.
    private QvmProgram? _archetypeScript;
    private QvmProgram? _runningScript;

    public AiScriptHost(NativeRegistry natives, IFentaTecLogger? logger = null, IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(natives);
        _natives = natives;
        _logger = logger ?? NullLogger.Instance;

        // A default seed rather than an unseeded stream: the same event handled twice should tell the same
        // story.
        _random = random ?? new IgiRandom(1u);

        RegisterAll();
    }

    /// <summary>Everything the scripts asked a thing to do, in order. The thing applies the ones it models.</summary>
    public IReadOnlyList<AiProducedAction> Produced => _produced;

    /// <summary>The event the current script is handling.</summary>
    public AiEvent CurrentEvent => _currentEvent;

    /// <summary>
    /// Runs a script for one soldier handling one event. Only the handler that receives the event runs; an
    /// archetype delegates its event to its present script through <c>AIFunction_DefaultHandler</c>, which is
    /// handled by running the archetype's own script.
    /// </summary>
    /// <returns>True when the script asked for at least one action.</returns>
    public bool Run(QvmProgram script, Igi1HumanAi soldier, AiEvent handling, int slot, QvmProgram? archetype = null)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(soldier);

        // Binding happens before the script fields are set, so every native the script calls sees
        // this soldier, event and slot.
        Bind(soldier, handling, slot);

        _archetypeScript = archetype;
        _runningScript = script;

        try
        {
            // A fresh interpreter per run means no interpreter state carries between events.
            // Per-soldier state lives on the soldier through the script value natives.
            var interpreter = new QvmInterpreter(script, _natives);
            var error = interpreter.Run();
            if (error != QvmError.None)
            {
                var message = $"The archetype script returned {error} handling {handling}: {interpreter.ErrorMessage}";
                // The key is the whole message, including the event and the interpreter's text.
                // The same error on a different event, or with different text, is logged again.
                if (_reported.Add(message))
                {
                    _logger.Warning("Ai", message);
                }
            }
        }
        catch (EngineFatalException exception)
        {
            _logger.Warning("Ai", $"The archetype script faulted handling {handling}: {exception.Message}");
        }
        finally
        {
            // Cleared so that a native call made after this run cannot delegate to a script from
            // an earlier event.
            _archetypeScript = null;
            _runningScript = null;
        }

        return _produced.Count > 0;
    }

    private void Bind(Igi1HumanAi soldier, AiEvent handling, int slot)
    {
        _current = soldier;
        _currentEvent = handling;
        _slot = slot;
        // Produced is cleared on every bind, so it only holds the actions from the latest Run.
        // Run's return value says only whether this run added anything.
        _produced.Clear();
    }

    private void RegisterAll()
    {
        // The natives are registered from the table in AiScriptApi rather than one by one in code, so the
        // table remains the whole declaration.
        foreach (var native in AiScriptApi.Natives)
        {
            // A return kind outside the two known ones is registered as Integer.
            var returns = native.Return switch
            {
                AiNativeReturn.Int => QvmValueKind.Integer,
                AiNativeReturn.Real => QvmValueKind.Float,
                _ => QvmValueKind.Integer,
            };

            // Each lambda binds its own table entry, so every registered native dispatches with
            // its own name and flags.
            var captured = native;
            _natives.RegisterFunction(native.Name, call => Invoke(captured, call), native.ArgumentCount, returns);
        }

        // Every named constant an executable embeds is one the AI scripts test against: the QSL compiler
        // writes the numeric value into the byte code, so a script whose constant is not in the table at
        // its recorded value decides on a different state than the engine it was written for.
        foreach (var (name, value) in AiScriptApi.Constants)
        {
            _natives.RegisterConstant(name, value);
        }
    }

    private QvmValue Invoke(AiNative native, QvmCallContext call)
    {
        if (native.IsAction)
        {
            // The action table does not record argument types, so each argument is read both as an
            // integer and as a single. The consumer picks the reading it needs. For PlaySound,
            // slot 0 of arguments and singles stays 0. Every other slot of strings stays null.
            var arguments = new int[call.ArgumentCount];
            var singles = new float[call.ArgumentCount];
            var strings = new string[call.ArgumentCount];
            for (var index = 0; index < arguments.Length; index++)
            {
                // PlaySound names a sound effect rather than passing one, and the engine looks the name up
                // when it plays it, so the name is carried across rather than its position in the pool.
                if (native.Name == "AIAction_PlaySound" && index == 0)
                {
                    strings[index] = call.GetString(index);
                    continue;
                }

                arguments[index] = call.GetInt32(index);
                singles[index] = call.GetSingle(index);
            }

            _produced.Add(new AiProducedAction(native.Name, arguments, _slot, singles, strings));

            return QvmValue.Zero;
        }

        // A passive that changes the soldier's state is applied to it, and the state it shapes is kept; a
        // passive that asks about the soldier's situation is read through the soldier, and one the port does
        // not cover yet declines safely rather than inventing a value.
        var soldier = _current;
        // Each soldier case is guarded with "when soldier is not null". With no soldier bound, the
        // call falls out of the switch to the unmodelled path: it is logged once and returns the
        // idle value, like a native the port lacks.
        switch (native.Name)
        {
            case "AIFunction_GetCurrentEventType":
                // The event is handed over as its enum's integer value. Scripts compare it against
                // the registered constants, so the enum values must match them.
                return QvmValue.FromInt32((int)_currentEvent);

            case "AIFunction_DefaultHandler":
                // Delegation needs an archetype script that is not the one already running. The
                // nested run below clears _archetypeScript, so a DefaultHandler call made inside
                // the archetype's own script finds it null and returns zero instead of recursing.
                // A script can therefore delegate at most one level deep.
                if (_archetypeScript is not null
                    && !ReferenceEquals(_archetypeScript, _runningScript)
                    && soldier is not null)
                {
                    // Hand the event to the archetype's own script for the same handler, which is its original
                    // handler: it delegates with no script of its own to run, and an archetype with a handler
                    // of its own decides, and its decision is what the handler this delegated from returns.
                    var archetype = _archetypeScript;
                    // The running script is saved so that the DefaultHandler call returns to the
                    // delegating script's context, and a later delegation check compares against
                    // the right program.
                    var saved = _runningScript;
                    _archetypeScript = null;
                    _runningScript = archetype;
                    try
                    {
                        new QvmInterpreter(archetype, _natives).Run();
                    }
                    catch (EngineFatalException)
                    {
                        // The handler that delegated carries on with whatever it had.
                    }
                    finally
                    {
                        // Restored rather than left null, so a handler that calls DefaultHandler
                        // twice in one run delegates both times.
                        _archetypeScript = archetype;
                        _runningScript = saved;
                    }
                }
                return QvmValue.Zero;

            case "AIFunction_GetRandomValue":
                // The draw is scaled by the script's argument. If NextDouble falls in [0, 1), an
                // argument of 10 yields a value from 0 up to, but not including, 10. An argument
                // of 0 always yields 0.
                return QvmValue.FromSingle((float)(_random.NextDouble() * call.GetSingle(0)));

            case "AIFunction_SetViewLength" when soldier is not null:
                soldier.Vision.Primary = soldier.Vision.Primary.WithLengthInMetres(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetAlarmViewLength" when soldier is not null:
                soldier.Vision.Primary = soldier.Vision.Primary.WithAlarmLengthInMetres(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetViewAlpha" when soldier is not null:
                soldier.Vision.Primary = soldier.Vision.Primary.WithAlphaInDegrees(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetViewGamma" when soldier is not null:
                soldier.Vision.Primary = soldier.Vision.Primary.WithGammaInDegrees(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetSecondaryViewLength" when soldier is not null:
                soldier.Vision.Secondary = soldier.Vision.Secondary.WithLengthInMetres(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetSecondaryAlarmViewLength" when soldier is not null:
                soldier.Vision.Secondary = soldier.Vision.Secondary.WithAlarmLengthInMetres(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetSecondaryViewAlpha" when soldier is not null:
                soldier.Vision.Secondary = soldier.Vision.Secondary.WithAlphaInDegrees(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetSecondaryViewGamma" when soldier is not null:
                soldier.Vision.Secondary = soldier.Vision.Secondary.WithGammaInDegrees(call.GetSingle(0));
                return QvmValue.Zero;

            case "AIFunction_SetScriptIntegerValue" when soldier is not null:
                soldier.SetScriptInteger(call.GetInt32(0), call.GetInt32(1));
                return QvmValue.Zero;

            case "AIFunction_GetScriptIntegerValue" when soldier is not null:
                return QvmValue.FromInt32(soldier.GetScriptInteger(call.GetInt32(0)));

            case "AIFunction_SetScriptRealValue" when soldier is not null:
                soldier.SetScriptReal(call.GetInt32(0), call.GetSingle(1));
                return QvmValue.Zero;

            case "AIFunction_GetScriptRealValue" when soldier is not null:
                return QvmValue.FromSingle(soldier.GetScriptReal(call.GetInt32(0)));

            case "AIFunction_GetEventDistance" when soldier is not null:
                // The distance the event carried, not the gap to the player's soldier taken when the script ran.
                return QvmValue.FromSingle((float)soldier.LastEventDistance);

            case "AIFunction_IsEventBehind" when soldier is not null:
                return QvmValue.FromInt32(soldier.IsEventBehind() ? 1 : 0);

            case "AIFunction_GetAlarmControlStatus" when soldier is not null:
                return QvmValue.FromInt32(soldier.GetAlarmControlStatus() ? 1 : 0);

            case "AIFunction_GetAlarmTriggerDistance" when soldier is not null:
                return QvmValue.FromSingle((float)soldier.GetAlarmTriggerDistance());

            case "AIFunction_SetInvulnerability" when soldier is not null:
                soldier.IsInvulnerable = call.GetInt32(0) != 0;
                return QvmValue.Zero;

            case "AIFunction_SetInstantDeath" when soldier is not null:
                // The flag is inverted. An argument of 0 disables instant death, and any nonzero
                // value leaves it enabled.
                soldier.IsInstantDeathDisabled = call.GetInt32(0) == 0;
                return QvmValue.Zero;

            case "AIFunction_SetEventPriority" when soldier is not null:
                // The integer is cast straight to AiEvent without a range check. A value outside
                // the enum passes through unchanged.
                soldier.DeclareEventPriority((AiEvent)call.GetInt32(0));
                return QvmValue.Zero;

            case "AIFunction_SetAlarmTriggerID" when soldier is not null:
                soldier.AlarmTriggerId = call.GetInt32(0);
                return QvmValue.Zero;

            case "AIFunction_SetAlarmControlID" when soldier is not null:
                soldier.AlarmControlId = call.GetInt32(0);
                return QvmValue.Zero;

            case "AIFunction_SetGunnerID" when soldier is not null:
                soldier.GunnerId = call.GetInt32(0);
                return QvmValue.Zero;

            case "AIFunction_SetAlarmAccess" when soldier is not null:
                soldier.AlarmAccess = call.GetInt32(0);
                return QvmValue.Zero;

            case "AIFunction_SetDeathAnimation" when soldier is not null:
                soldier.DeathAnimationOverride = call.GetInt32(0);
                return QvmValue.Zero;

            case "AIFunction_GetAlarmTriggerID" when soldier is not null:
                return QvmValue.FromInt32(soldier.AlarmTriggerId);

            case "AIFunction_GetAlarmControlID" when soldier is not null:
                return QvmValue.FromInt32(soldier.AlarmControlId);

            case "AIFunction_GetGunnerID" when soldier is not null:
                return QvmValue.FromInt32(soldier.GunnerId);

            case "AIFunction_GetAlarmAccess" when soldier is not null:
                return QvmValue.FromInt32(soldier.AlarmAccess);

            case "AIFunction_GetGunnerStatus" when soldier is not null:
                return QvmValue.FromInt32(soldier.GetGunnerStatus() ? 1 : 0);

            case "AIFunction_SetAnimationInterval" when soldier is not null:
                soldier.SetAnimationInterval(call.GetSingle(0), call.GetSingle(1));
                return QvmValue.Zero;

            case "AIFunction_AddAnimationEntry" when soldier is not null:
                soldier.AddAnimationEntry(call.GetInt32(0), call.GetSingle(1));
                return QvmValue.Zero;

            case "AIFunction_GetAnimationToPlay":
                // The script's own draw from the entries it added; -1 when no soldier is bound.
                return QvmValue.FromInt32(soldier?.PickAnimationToPlay() ?? -1);

            case "AIFunction_RemoveAlarmActions" when soldier is not null:
                soldier.RemoveAlarmActions();
                return QvmValue.Zero;

            case "AIFunction_SendResponse" when soldier is not null:
                soldier.SendResponse();
                return QvmValue.Zero;
        }

        // The reference documents the native, and the port does not model what it does: a guarded
        // no-op keeps the script running.
        NoteUnmodelled(native.Name);

        // Idle values: a Single-returning native gives 0. An integer native whose name ends in
        // "ID" (ordinal, so "Id" does not match) gives -1, matching "no id". Any other integer
        // native gives 0.
        return native.Return == AiNativeReturn.Real
            ? QvmValue.FromSingle(0f)
            : QvmValue.FromInt32(native.Name.EndsWith("ID", StringComparison.Ordinal) ? -1 : 0);
    }

    private void NoteUnmodelled(string name)
    {
        // The "native:" prefix keeps these keys apart from the script error messages stored in the
        // same set.
        if (_reported.Add("native:" + name))
        {
            _logger.Warning("Ai", $"AI native {name} is called by a script but not modelled; returning its idle value.");
        }
    }
}
