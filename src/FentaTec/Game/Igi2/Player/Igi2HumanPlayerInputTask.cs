/*
 * Works out, on each level run, whether the map computer is on and whether it is unavailable, and
 * lets a caller clear the computer input channels of a frame while it is unavailable. Run turns
 * the two script strings into level expressions the first time and evaluates them again on every
 * call, storing the results in the two flags. Apply only reads those flags, so it reflects the
 * latest Run. The script-facing members read and write the same two strings by their parameter
 * names.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The level mechanism that shows or hides the mapcomputers.  Its
/// level-global expressions are compiled once.
/// </summary>
public sealed class Igi2HumanPlayerInputTask : Igi2Task
{
        public const string TypeName = "HumanPlayerInput";
        /// <summary>
        /// Each channel's enum value is used directly as an index into the frame that Apply clears.
        /// </summary>
        private static readonly Igi2HumanChannel[] ComputerChannels =
        [
                Igi2HumanChannel.ComputerMap, Igi2HumanChannel.ComputerLog,
                Igi2HumanChannel.ComputerObjectives, Igi2HumanChannel.ComputerIgiHq,
        ];

        /// <summary>
        /// The order here must match the order BindScriptParameters reads the strings, and the
        /// names must match the cases in TryGetScriptValue and TrySetScriptValue.
        /// </summary>
        private static readonly TaskParameter[] GeneratedScriptParameters =
        [
                new("Mapcomputer on expression", ScriptParamType.LevelExpression),
                new("Mapcomputer unavailable expression", ScriptParamType.LevelExpression),
        ];

        /// <summary>
        /// Null until the first Run; once set, they are kept, so a later change to the expression
        /// strings is not compiled again.
        /// </summary>
        LevelExpression? _on;
        LevelExpression? _unavailable;

        [ScriptParam(ScriptParamType.LevelExpression, "Mapcomputer on expression")]
        public string OnExpression { get; set; } = string.Empty;

        [ScriptParam(ScriptParamType.LevelExpression,
                "Mapcomputer unavailable expression")]
        public string UnavailableExpression { get; set; } = string.Empty;

        /// <summary>
        /// The evaluation result.  Absent or non-zero means enabled.
        /// </summary>
        public bool IsComputerEnabled { get; private set; } = true;

        /// <summary>
        /// True when the unavailable expression evaluates to non-zero.
        /// </summary>
        public bool IsComputerUnavailable { get; private set; }

        public override void Run(Igi2LevelRun level)
        {
                ArgumentNullException.ThrowIfNull(level);
                // The Natives of the level passed to the first Run are the ones built into the
                // cached expressions.
                _on ??= Igi2LevelExpressions.Create(OnExpression, Name, level.Natives);
                _unavailable ??= Igi2LevelExpressions.Create(
                        UnavailableExpression, Name, level.Natives);
                // The result goes to long and then keeps only its low 32 bits, so a value of
                // exactly 2^32 counts as zero. An empty expression always leaves the computer
                // available.
                IsComputerUnavailable = !_unavailable.IsEmpty &&
                        unchecked((int)(long)level.Evaluate(_unavailable)) != 0;
                // An empty on expression always counts as enabled.
                IsComputerEnabled = _on.IsEmpty || unchecked((int)(long)level.Evaluate(_on)) != 0;
        }

        /// <summary>
        /// Zeroes the computer channels of the frame when the computer is
        /// unavailable.
        /// </summary>
        public void Apply(Span<float> frame)
        {
                // Before any Run the flag is false, so the frame is left as it is.
                if (!IsComputerUnavailable)
                        return;
                // The frame must be long enough for every computer channel's index.
                foreach (var channel in ComputerChannels)
                        frame[(int)channel] = 0f;
        }

        protected override IReadOnlyList<TaskParameter> ScriptParameters =>
                        GeneratedScriptParameters;

        protected override void BindScriptParameters(ScriptArgumentReader reader)
        {
                ArgumentNullException.ThrowIfNull(reader);
                // Reads the on expression first, then the unavailable expression, as listed in
                // GeneratedScriptParameters.
                OnExpression = reader.ReadString();
                UnavailableExpression = reader.ReadString();
        }

        public override bool TryGetScriptValue(string name, out object? value)
        {
                // Names match exactly and are case-sensitive; any other name goes to the base
                // task.
                switch (name)
                {
                        case "Mapcomputer on expression": value = OnExpression; return true;
                        case "Mapcomputer unavailable expression":
                                value = UnavailableExpression; return true;
                        default: return base.TryGetScriptValue(name, out value);
                }
        }

        public override bool TrySetScriptValue(string name, object? value)
        {
                switch (name)
                {
                        case "Mapcomputer on expression":
                                // A null or non-string value returns false and leaves the current
                                // expression unchanged.
                                if (value is not string on) return false;
                                OnExpression = on; return true;
                        case "Mapcomputer unavailable expression":
                                if (value is not string unavailable) return false;
                                UnavailableExpression = unavailable; return true;
                        default: return base.TrySetScriptValue(name, value);
                }
        }
}
