/*
 * Runs soldier AI bytecode against the host's registry and collects the actions it produces. The
 * constructor registers every native from AiScriptApi into the shared registry, and each
 * registration routes calls back into Invoke on this host. Run binds a soldier, event and slot
 * into fields, then executes the script in a fresh interpreter, so natives read and write that
 * soldier's state during the run. Action natives only append to a list that Run clears first.
 * Function natives answer from the bound soldier, and DefaultHandler can run the archetype script
 * nested inside the same run, sharing that list.
 */
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi1.Ai
{
    /// <summary>
    /// Runs the bytecode games attach to IGI-1 soldiers - an archetype's
    /// default handler and a mission's per-level handler - and turns
    /// whatever they decide into the soldier's behaviour.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An action (<c>AIAction_*</c>) names an engine-side effect - moving,
    /// swapping animations, shouting - so running one records it on
    /// <see cref="Produced"/> rather than touching the world; the AI
    /// controller realises it.
    /// </para>
    /// <para>
    /// The <c>AIFunction_*</c> natives are answered from the soldier the
    /// handler runs for: his vision cones, his script variables, his alarm
    /// and gunner ids, and his animation entries.
    /// </para>
    /// <para>
    /// A native nothing here models logs once and answers with its idle
    /// value, so one missing function does not stop the script.
    /// </para>
    /// </remarks>
    public sealed class AiScriptHost
    {
        /// <summary>
        /// The registry filled by the constructor. Every interpreter this host creates runs against
        /// it, so each script sees the same natives.
        /// </summary>
        private readonly NativeRegistry _natives;
        private readonly IGarnoVikLogger _logger;
        private readonly IgiRandom _random;
        /// <summary>
        /// One set of keys for deduplicating warnings. It holds whole interpreter-error messages
        /// and "native:"-prefixed names, so each distinct warning is logged once for the host's
        /// lifetime.
        /// </summary>
        private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
        /// <summary>
        /// Cleared by each Bind, so it holds only the most recent Run's actions. Actions from an
        /// archetype script chained in during that Run are appended here too.
        /// </summary>
        private readonly List<AiProducedAction> _produced = [];

        /// <summary>The soldier whose handler is running - <c>null</c> when no handler is.</summary>
        private Igi1HumanAi? _current;

        /// <summary>The event that invoked the running handler.</summary>
        private AiEvent _currentEvent;

        /// <summary>The objective slot the running handler serves.</summary>
        private int _slot;

        /// <summary>
        /// The archetype script the running handler chains to through
        /// <c>AIFunction_DefaultHandler</c>.
        /// </summary>
        private QvmProgram? _archetypeScript;

        /// <summary>The script the interpreter is running now - the level script or an archetype's.</summary>
        private QvmProgram? _runningScript;

        /// <summary>
        /// The registered callbacks close over this host, so a native invoked later reads whichever
        /// soldier the latest Run bound.
        /// </summary>
        public AiScriptHost(NativeRegistry natives, IGarnoVikLogger? logger = null, IgiRandom? random = null)
        {
            ArgumentNullException.ThrowIfNull(natives);
            _natives = natives;
            _logger = logger ?? NullLogger.Instance;
            // Without an injected generator, seed 1 makes random draws repeat identically on every
            // launch.
            _random = random ?? new IgiRandom(1);
            RegisterAll();
        }

        /// <summary>
        /// What the handlers that have run have asked the soldier to do, in
        /// the order they asked - for the AI controller to realise.
        /// </summary>
        public IReadOnlyList<AiProducedAction> Produced => _produced;

        /// <summary>The event the most recent handler ran for - <c>AIFunction_GetCurrentEventType</c>.</summary>
        public AiEvent CurrentEvent => _currentEvent;

        /// <summary>
        /// Runs <paramref name="script"/>'s handler. The handler is the
        /// archetype's default handler, or the mission's per-level handler
        /// chaining to <paramref name="archetype"/>.
        /// </summary>
        public bool Run(
            QvmProgram script,
            Igi1HumanAi soldier,
            AiEvent handling,
            int slot,
            QvmProgram? archetype = null)
        {
            ArgumentNullException.ThrowIfNull(script);
            ArgumentNullException.ThrowIfNull(soldier);
            // Binding must come before the interpreter starts, because natives read the soldier,
            // event and slot from these fields mid-run.
            Bind(soldier, handling, slot);
            _archetypeScript = archetype;
            _runningScript = script;
            try
            {
                // A new interpreter per Run means no interpreter state carries over between
                // handlers. Only soldier state persists.
                var interpreter = new QvmInterpreter(script, _natives);
                var result = interpreter.Run();
                // A non-None interpreter result is only logged. Run still reports from the
                // produced actions, so a script that fails after queuing actions counts as having
                // decided something.
                if (result != QvmError.None)
                {
                    var message =
                        $"The archetype script returned {result} handling {handling}: {interpreter.ErrorMessage}";
                    // The message embeds the event and the error text. A repeat of the same
                    // failure on the same event stays silent, but a different event logs again.
                    if (_reported.Add(message))
                    {
                        _logger.Warning("Ai", message);
                    }
                }
            }
            catch (EngineFatalException error)
            {
                // A fatal engine fault returns false even if actions were queued before it. Those
                // actions remain in Produced until the next Bind clears them.
                _logger.Warning("Ai", $"The archetype script faulted handling {handling}: {error.Message}");
                return false;
            }
            finally
            {
                // Clearing the chain here means a native called outside Run cannot chain to a
                // stale archetype.
                _archetypeScript = null;
                _runningScript = null;
            }

            // A handler that ran without deciding to do anything still ran;
            // report what it decided, not whether it executed.
            return _produced.Count > 0;
        }

        /// <summary>
        /// Resets the produced list along with the binding, so Produced never mixes actions from
        /// two soldiers or two events.
        /// </summary>
        private void Bind(Igi1HumanAi soldier, AiEvent handling, int slot)
        {
            _current = soldier;
            _currentEvent = handling;
            _slot = slot;
            _produced.Clear();
        }

        private void RegisterAll()
        {
            foreach (var native in AiScriptApi.Natives)
            {
                // Any return kind other than Real registers as Integer, so an unrecognised kind
                // still yields an integer to the script.
                var returns = native.Return switch
                {
                    AiNativeReturn.Integer => QvmValueKind.Integer,
                    AiNativeReturn.Real => QvmValueKind.Real,
                    _ => QvmValueKind.Integer
                };
                // The lambda routes every call under this name to Invoke with this descriptor,
                // which carries its name, return kind and action flag.
                var captured = native;
                _natives.RegisterFunction(native.Name, call => Invoke(captured, call), native.ArgumentCount, returns);
            }

            // Constants are registered after functions and need no host state, so their value does
            // not depend on any bound soldier.
            foreach (var (name, value) in AiScriptApi.Constants)
            {
                _natives.RegisterConstant(name, value);
            }
        }

        private QvmValue Invoke(AiNative native, QvmCallContext call)
        {
            // Every action native takes this path whatever its name. Its arguments are recorded,
            // and the script gets zero back without the world being touched.
            if (native.IsAction)
            {
                // Each argument is read both as an integer and as a single. The controller can
                // then take whichever reading the action needs, such as a speed as a real or an id
                // as an integer.
                var integers = new int[call.ArgumentCount];
                var reals = new float[call.ArgumentCount];
                var strings = new string[call.ArgumentCount];
                for (var i = 0; i < integers.Length; i++)
                {
                    // PlaySound's first argument is a sound file name, not an
                    // integer, so it is carried as a string rather than read
                    // through GetInt32.
                    if (native.Name == "AIAction_PlaySound" && i == 0)
                    {
                        // For PlaySound, slot 0 of the integer and real arrays stays 0. Only the
                        // strings array carries the first argument, and every other slot of the
                        // strings array stays null.
                        strings[i] = call.GetString(i);
                        continue;
                    }

                    integers[i] = call.GetInt32(i);
                    reals[i] = call.GetSingle(i);
                }

                // The objective slot is stamped on each action, so the controller knows which
                // objective asked for it.
                _produced.Add(new AiProducedAction(native.Name, integers, _slot, reals, strings));
                return QvmValue.Zero;
            }

            // Read once into a local. Every soldier-dependent case below checks it, and a null
            // soldier breaks out to the idle-value path.
            var soldier = _current;
            switch (native.Name)
            {
                // ----- The event currently being handled.
                case "AIFunction_GetCurrentEventType":
                    return QvmValue.FromInt32((int)_currentEvent);

                // Chaining needs an archetype, one that is not the script already running, and a
                // bound soldier. Otherwise the call just returns zero.
                case "AIFunction_DefaultHandler":
                    // Chain to the archetype script. The chain is cleared while
                    // it runs, so its own default-handler call cannot recurse.
                    if (_archetypeScript is not null
                        && !ReferenceEquals(_archetypeScript, _runningScript)
                        && soldier is not null)
                    {
                        // The current pair is saved, then the archetype becomes the running script
                        // with no chain set. A DefaultHandler call inside the archetype therefore
                        // fails the first check and returns zero.
                        var archetype = _archetypeScript;
                        var chained = _runningScript;
                        _archetypeScript = null;
                        _runningScript = archetype;
                        try
                        {
                            // The nested run is not re-bound, so it sees the same soldier, event
                            // and slot, and its actions append to the level handler's list. Its
                            // result code is ignored.
                            new QvmInterpreter(archetype, _natives).Run();
                        }
                        catch (EngineFatalException)
                        {
                            // A faulted archetype handler leaves the idle answer.
                        }
                        finally
                        {
                            // Restoring the pair lets the level script call DefaultHandler again
                            // later in the same run.
                            _archetypeScript = archetype;
                            _runningScript = chained;
                        }
                    }

                    // The level script always receives zero, whether or not the archetype ran or
                    // faulted.
                    return QvmValue.Zero;

                // The script's maximum scales the generator's draw. For example, a max of 10 with
                // a draw of 0.25 returns 2.5.
                case "AIFunction_GetRandomValue":
                    // A draw in [0, max).
                    return QvmValue.FromSingle((float)(_random.NextDouble() * call.GetSingle(0)));

                // ----- The primary and secondary view cones.
                case "AIFunction_SetViewLength":
                    // Each view setter rebuilds the primary cone from its current value with one
                    // field changed, then stores it back. The secondary cone is untouched.
                    if (soldier is not null)
                    {
                        soldier.Vision.Primary = soldier.Vision.Primary.WithLengthInMetres(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    // With no soldier bound, this and every break below fall to the idle-value
                    // path, which also logs the native as unmodelled.
                    break;
                case "AIFunction_SetAlarmViewLength":
                    if (soldier is not null)
                    {
                        soldier.Vision.Primary = soldier.Vision.Primary.WithAlarmLengthInMetres(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetViewAlpha":
                    if (soldier is not null)
                    {
                        soldier.Vision.Primary = soldier.Vision.Primary.WithAlphaInDegrees(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetViewGamma":
                    if (soldier is not null)
                    {
                        soldier.Vision.Primary = soldier.Vision.Primary.WithGammaInDegrees(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetSecondaryViewLength":
                    if (soldier is not null)
                    {
                        // The secondary setters mirror the primary ones but rebuild only the
                        // secondary cone.
                        soldier.Vision.Secondary = soldier.Vision.Secondary.WithLengthInMetres(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetSecondaryAlarmViewLength":
                    if (soldier is not null)
                    {
                        soldier.Vision.Secondary = soldier.Vision.Secondary.WithAlarmLengthInMetres(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetSecondaryViewAlpha":
                    if (soldier is not null)
                    {
                        soldier.Vision.Secondary = soldier.Vision.Secondary.WithAlphaInDegrees(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetSecondaryViewGamma":
                    if (soldier is not null)
                    {
                        soldier.Vision.Secondary = soldier.Vision.Secondary.WithGammaInDegrees(call.GetSingle(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetScriptIntegerValue":
                    if (soldier is not null)
                    {
                        // Argument 0 selects the soldier's script variable and argument 1 is the
                        // value stored there. The real-valued pair below uses the same layout.
                        soldier.SetScriptInteger(call.GetInt32(0), call.GetInt32(1));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_GetScriptIntegerValue":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.GetScriptInteger(call.GetInt32(0)));
                    }

                    break;
                case "AIFunction_SetScriptRealValue":
                    if (soldier is not null)
                    {
                        soldier.SetScriptReal(call.GetInt32(0), call.GetSingle(1));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_GetScriptRealValue":
                    if (soldier is not null)
                    {
                        return QvmValue.FromSingle(soldier.GetScriptReal(call.GetInt32(0)));
                    }

                    break;
                case "AIFunction_GetEventDistance":
                    if (soldier is not null)
                    {
                        // The soldier's distance is narrowed to single precision for the script.
                        return QvmValue.FromSingle((float)soldier.LastEventDistance);
                    }

                    break;
                case "AIFunction_IsEventBehind":
                    if (soldier is not null)
                    {
                        // Boolean answers reach scripts as 1 or 0. The alarm-control and gunner
                        // status queries follow the same rule.
                        return QvmValue.FromInt32(soldier.IsEventBehind() ? 1 : 0);
                    }

                    break;

                case "AIFunction_GetAlarmControlStatus":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.GetAlarmControlStatus() ? 1 : 0);
                    }

                    break;
                case "AIFunction_GetAlarmTriggerDistance":
                    if (soldier is not null)
                    {
                        return QvmValue.FromSingle((float)soldier.GetAlarmTriggerDistance());
                    }

                    break;
                case "AIFunction_SetInvulnerability":
                    if (soldier is not null)
                    {
                        // Any nonzero argument makes the soldier invulnerable, and only 0 clears
                        // it.
                        soldier.IsInvulnerable = call.GetInt32(0) != 0;
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetInstantDeath":
                    if (soldier is not null)
                    {
                        // 1 permits instant death, 0 forbids it.
                        soldier.IsInstantDeathDisabled = call.GetInt32(0) == 0;
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetEventPriority":
                    if (soldier is not null)
                    {
                        // The integer is cast straight to an AiEvent, so the script's number must
                        // match the enum's values.
                        soldier.DeclareEventPriority((AiEvent)call.GetInt32(0));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetAlarmTriggerID":
                    if (soldier is not null)
                    {
                        // The alarm-trigger, alarm-control and gunner ids are stored as given and
                        // read back unchanged by the Get*ID cases below.
                        soldier.AlarmTriggerId = call.GetInt32(0);
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetAlarmControlID":
                    if (soldier is not null)
                    {
                        soldier.AlarmControlId = call.GetInt32(0);
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetGunnerID":
                    if (soldier is not null)
                    {
                        soldier.GunnerId = call.GetInt32(0);
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetAlarmAccess":
                    if (soldier is not null)
                    {
                        soldier.AlarmAccess = call.GetInt32(0);
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_SetDeathAnimation":
                    if (soldier is not null)
                    {
                        soldier.DeathAnimationOverride = call.GetInt32(0);
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_GetAlarmTriggerID":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.AlarmTriggerId);
                    }

                    break;
                case "AIFunction_GetAlarmControlID":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.AlarmControlId);
                    }

                    break;
                case "AIFunction_GetGunnerID":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.GunnerId);
                    }

                    break;
                case "AIFunction_GetAlarmAccess":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.AlarmAccess);
                    }

                    break;

                case "AIFunction_GetGunnerStatus":
                    if (soldier is not null)
                    {
                        return QvmValue.FromInt32(soldier.GetGunnerStatus() ? 1 : 0);
                    }

                    break;
                case "AIFunction_SetAnimationInterval":
                    if (soldier is not null)
                    {
                        soldier.SetAnimationInterval(call.GetSingle(0), call.GetSingle(1));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_AddAnimationEntry":
                    if (soldier is not null)
                    {
                        soldier.AddAnimationEntry(call.GetInt32(0), call.GetSingle(1));
                        return QvmValue.Zero;
                    }

                    break;
                case "AIFunction_GetAnimationToPlay":
                    // Without a soldier this answers -1 directly. It never reaches the idle path,
                    // so nothing is logged.
                    return QvmValue.FromInt32(soldier?.PickAnimationToPlay() ?? -1);
                case "AIFunction_RemoveAlarmActions":
                    if (soldier is not null)
                    {
                        soldier.RemoveAlarmActions();
                        return QvmValue.Zero;
                    }

                    break;
                // The guard sends a null soldier past the switch to the idle path, the same
                // outcome as the break in the other cases.
                case "AIFunction_SendResponse" when soldier is not null:
                    soldier.SendResponse();
                    return QvmValue.Zero;
            }

            // Reached both by names the switch does not handle and by handled ones called with no
            // soldier bound.
            NoteUnmodelled(native.Name);
            // Real natives idle at 0.0. Integer natives whose names end in "ID" idle at -1 and the
            // rest at 0. For example, an unbound AIFunction_GetGunnerID answers -1, while
            // AIFunction_GetGunnerStatus answers 0.
            return native.Return == AiNativeReturn.Real
                ? QvmValue.FromSingle(0)
                : QvmValue.FromInt32(native.Name.EndsWith("ID", StringComparison.Ordinal) ? -1 : 0);
        }

        /// <summary>
        /// The "native:" prefix keeps these keys apart from Run's interpreter messages in the
        /// shared set, so each unmodelled name warns once.
        /// </summary>
        private void NoteUnmodelled(string name)
        {
            if (_reported.Add("native:" + name))
            {
                _logger.Warning(
                    "Ai",
                    $"AI native {name} is called by a script but not modelled; returning its idle value.");
            }
        }
    }
}
