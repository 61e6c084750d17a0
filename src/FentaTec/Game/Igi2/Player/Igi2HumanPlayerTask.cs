/*
 * Holds a player's spawn and appearance settings as ten named script parameters. Scripts fill them
 * either in order through BindScriptParameters or one by one by name through TryGetScriptValue and
 * TrySetScriptValue. Position, Gamma, Model and Team forward to base-class spawn fields, while the
 * other six live only here. The optional attached Human backs the nSpotted variable, the saved
 * parts and the state read and write. Each of these does nothing while Human is null.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The IGI 2-native HumanPlayer task, retaining its script parameters, common save fields, and level binding surface.
/// </summary>
public sealed class Igi2HumanPlayerTask : HumanPlayerTask, ISavedState
{
        /// <summary>
        /// The order here must match the read order in BindScriptParameters and the positional
        /// script arguments; reordering shifts every later field.
        /// </summary>
        private static readonly TaskParameter[] GeneratedScriptParameters =
        [
                new("Position", ScriptParamType.Real64x3),
                new("Gamma", ScriptParamType.Real32),
                new("Model", ScriptParamType.LevelExpression),
                new("Team", ScriptParamType.Int32),
                new("Weapon", ScriptParamType.LevelExpression),
                new("1st Person Model", ScriptParamType.LevelExpression),
                new("Visibility Gamma", ScriptParamType.Real32),
                new("Visibility Minimum", ScriptParamType.Real32),
                new("Visibility Maximum", ScriptParamType.Real32),
                new("Carry over weapons from previous mission", ScriptParamType.Bool8),
        ];

        /// <summary>
        /// The first four parameters pass through to the base spawn fields, so script and base
        /// class share a single value.
        /// </summary>
        [ScriptParam(ScriptParamType.Real64x3, "Position")]
        public Vector3d LevelPosition { get => SpawnPosition; set => SpawnPosition = value; }

        [ScriptParam(ScriptParamType.Real32, "Gamma")]
        public float LevelGamma { get => SpawnGamma; set => SpawnGamma = value; }

        /// <summary>
        /// The model is kept as its raw expression text; nothing in this class parses or evaluates
        /// it.
        /// </summary>
        [ScriptParam(ScriptParamType.LevelExpression, "Model")]
        public string LevelModel { get => PlayerModel; set => PlayerModel = value; }

        [ScriptParam(ScriptParamType.Int32, "Team")]
        public int LevelTeam { get => PlayerTeam; set => PlayerTeam = value; }

        /// <summary>
        /// Unlike the first four, this and the fields below are stored only in this task, and the
        /// string ones start empty until they are bound or set.
        /// </summary>
        [ScriptParam(ScriptParamType.LevelExpression, "Weapon")]
        public string WeaponScript { get; set; } = string.Empty;

        [ScriptParam(ScriptParamType.LevelExpression, "1st Person Model")]
        public string FirstPersonModel { get; set; } = string.Empty;

        /// <summary>
        /// The three visibility reals default to 0 until bound and are stored exactly as read or
        /// set.
        /// </summary>
        [ScriptParam(ScriptParamType.Real32, "Visibility Gamma")]
        public float VisibilityGamma { get; set; }

        [ScriptParam(ScriptParamType.Real32, "Visibility Minimum")]
        public float VisibilityMinimum { get; set; }

        [ScriptParam(ScriptParamType.Real32, "Visibility Maximum")]
        public float VisibilityMaximum { get; set; }

        [ScriptParam(ScriptParamType.Bool8, "Carry over weapons from previous mission")]
        public bool CarryOverWeapons { get; set; }

        /// <summary>
        /// Human can be attached or swapped at any time. nSpotted, SavedParts, WriteState and
        /// ReadState read it again on each call, so a later attachment takes effect for them at
        /// once.
        /// </summary>
        public Igi2HumanPlayer? Human { get; set; }

        protected override void OnExportVars(ScriptVarRegistry variables)
        {
                // The base variables are registered before nSpotted is added.
                base.OnExportVars(variables);
                // The script variable reads 0 while no human is attached, and writes are dropped
                // until one is.
                variables.BindInt(this, "nSpotted", () => Human?.TimesSpotted ?? 0,
                        value =>
                        {
                                // Reading Human once into a local makes the null test and the
                                // write use the same object, even if Human is reassigned between
                                // them.
                                var human = Human;
                                if (human is not null)
                                        human.TimesSpotted = value;
                        });
        }

        /// <summary>
        /// Without a human, nothing is saved. The parts include the weapon inventory of the human's
        /// current weapon.
        /// </summary>
        public IReadOnlyList<SavedPart> SavedParts =>
                Human is { } h ? h.SavedParts(h.Weapon.Inventory) : [];

        /// <summary>
        /// Reading and writing do nothing while Human is null, so state is only restored after a
        /// human is attached.
        /// </summary>
        public void WriteState(StateWriter writer) => Human?.WritePlayerState(writer);
        /// <summary>
        /// With no human attached, this task consumes nothing from the reader.
        /// </summary>
        public void ReadState(StateReader reader) => Human?.ReadPlayerState(reader);

        protected override IReadOnlyList<TaskParameter> ScriptParameters =>
                        GeneratedScriptParameters;

        /// <summary>
        /// A full bind overwrites all ten values, including the base spawn fields through the
        /// forwarding setters.
        /// </summary>
        protected override void BindScriptParameters(ScriptArgumentReader reader)
        {
                ArgumentNullException.ThrowIfNull(reader);
                // The position is read as three 64-bit reals, and the booleans as single bytes.
                LevelPosition = reader.ReadReal64x3();
                // Each read consumes the next value of the type given in
                // GeneratedScriptParameters, for example Real32 for Gamma and Int32 for Team.
                LevelGamma = reader.ReadReal32();
                LevelModel = reader.ReadString();
                LevelTeam = reader.ReadInt32();
                WeaponScript = reader.ReadString();
                FirstPersonModel = reader.ReadString();
                VisibilityGamma = reader.ReadReal32();
                VisibilityMinimum = reader.ReadReal32();
                VisibilityMaximum = reader.ReadReal32();
                // This is the final read, so any arguments after the boolean are left for the
                // caller's reader to handle.
                CarryOverWeapons = reader.ReadBool8();
        }

        public override bool TryGetScriptValue(string name, out object? value)
        {
                // String switch cases match by exact ordinal comparison, so "position" in lower
                // case does not match "Position" and goes to the base lookup.
                switch (name)
                {
                        // LevelPosition returns a struct, and boxing it into value makes a copy,
                        // so changing the returned object does not move the spawn position.
                        case "Position": value = LevelPosition; return true;
                        case "Gamma": value = LevelGamma; return true;
                        case "Model": value = LevelModel; return true;
                        case "Team": value = LevelTeam; return true;
                        case "Weapon": value = WeaponScript; return true;
                        case "1st Person Model": value = FirstPersonModel; return true;
                        case "Visibility Gamma": value = VisibilityGamma; return true;
                        case "Visibility Minimum": value = VisibilityMinimum; return true;
                        case "Visibility Maximum": value = VisibilityMaximum; return true;
                        case "Carry over weapons from previous mission":
                                value = CarryOverWeapons; return true;
                        // Names this task does not declare are looked up by the base task, which
                        // decides the result and value.
                        default: return base.TryGetScriptValue(name, out value);
                }
        }

        public override bool TrySetScriptValue(string name, object? value)
        {
                // Every case returns, so cases never fall through, and a failed type check leaves
                // the stored value as it was.
                switch (name)
                {
                        case "Position":
                                // Type checks are exact: a double or a boxed long is refused for a
                                // float or int field, and the setter returns false.
                                if (value is not Vector3d position) return false;
                                LevelPosition = position; return true;
                        case "Gamma":
                                // Gamma accepts only a boxed float. For example, a boxed 1.0
                                // double returns false and keeps the old gamma.
                                if (value is not float gamma) return false;
                                LevelGamma = gamma; return true;
                        case "Model":
                                if (value is not string model) return false;
                                LevelModel = model; return true;
                        case "Team":
                                // Team needs a boxed int exactly. A boxed short or long is refused
                                // even when its value fits.
                                if (value is not int team) return false;
                                LevelTeam = team; return true;
                        case "Weapon":
                                if (value is not string weapon) return false;
                                WeaponScript = weapon; return true;
                        case "1st Person Model":
                                if (value is not string firstPersonModel) return false;
                                FirstPersonModel = firstPersonModel; return true;
                        case "Visibility Gamma":
                                if (value is not float visibilityGamma) return false;
                                VisibilityGamma = visibilityGamma; return true;
                        case "Visibility Minimum":
                                if (value is not float visibilityMinimum) return false;
                                VisibilityMinimum = visibilityMinimum; return true;
                        case "Visibility Maximum":
                                if (value is not float visibilityMaximum) return false;
                                VisibilityMaximum = visibilityMaximum; return true;
                        case "Carry over weapons from previous mission":
                                // The flag accepts only a boxed bool, so a 0 or 1 integer is
                                // refused.
                                if (value is not bool carryOver) return false;
                                CarryOverWeapons = carryOver; return true;
                        // Names that are unknown here go to the base setter, which may handle
                        // parameters of its own.
                        default: return base.TrySetScriptValue(name, value);
                }
        }
}
