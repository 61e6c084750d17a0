using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// A human player general profile.
/// </summary>
public sealed partial record Igi2HumanPlayerGeneral(
        float DeltaTranslationScale,
        float ForwardJumpSpeed,
        float UpwardJumpSpeed,
        float InAirControlSpeed,
        float PeekOffsetX,
        float PeekOffsetZ,
        int PeekTime,
        float MaxDamageScale,
        float ElectricFenceDamageScale,
        float ThrowingBaseVelocity,
        IReadOnlyList<float> DamageMultipliers,
        IReadOnlyList<float> DamageMultipliersMultiplayer
    )
{
        /// <summary>
        /// Never assigned in the shown code, so it keeps its default value unless a static
        /// initializer elsewhere sets it; PerTick multiplies by it.
        /// </summary>
        private static readonly float PerHourInTicks;
        public const float UnitsPerMetre = 4096f;
        public const float TicksPerSecond = 30f;
        private const float MetresPerKilometreInUnits = UnitsPerMetre * 1000f;

        /// <summary>
        /// A profile with every value zero, as a config item no script has filled gives, used
        /// where no script item has been bound.
        /// </summary>
        public static Igi2HumanPlayerGeneral Unset { get; } = From(new HumanPlayerConfigItemTask());

        /// <summary>
        /// Converts a typed script item to the binary general profile.
        /// </summary>
        public static Igi2HumanPlayerGeneral From(HumanPlayerConfigItemTask item)
        {
                ArgumentNullException.ThrowIfNull(item);
                // Each product goes through X87Single so the rounding matches the game's x87
                // arithmetic; plain float math can differ in the last bit.
                return new Igi2HumanPlayerGeneral(item.MovementSpeedScale,
                        PerTick(item.ForwardJumpSpeed), PerTick(item.UpwardJumpSpeed),
                        PerTick(item.InAirControlSpeed),
                        ((X87Single)item.PeekLengthSideways * (X87Single)UnitsPerMetre).F,
                        ((X87Single)item.PeekLengthUp * (X87Single)UnitsPerMetre).F,
                        X87Single.ToInt32((X87Single)item.PeekTime * (X87Single)TicksPerSecond),
                        item.MaxDamageScale,
                        item.ElectricFenceDamageScale, item.ThrowingBaseVelocity,
                        item.DamageMultipliers(), item.DamageMultipliersMultiplayer());
        }

        /// <summary>
        /// Converts kilometres/hour to units/tick.
        /// </summary>
        public static float PerTick(float kilometresPerHour) =>
                ((X87Single)kilometresPerHour * (X87Single)MetresPerKilometreInUnits *
                        (X87Single)PerHourInTicks).F;
}
