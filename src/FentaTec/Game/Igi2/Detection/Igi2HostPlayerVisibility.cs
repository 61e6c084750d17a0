/*
 * Turns the host player's movement, posture and surrounding light into the visibility factor that
 * AI detection reads. Each Update measures horizontal feet speed since the previous Update and
 * samples light. It combines these through Measure and writes the result to
 * Player.VisibilityFactor. SendEvent can make the following updates ignore light.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Detection;

public sealed class Igi2HostPlayerVisibility : IHumanAiEventTarget
{
    public const double MovingSpeed = 0.3;
    public const double RunningSpeed = 3.0;

    private readonly Igi2VisibilityTuning tuning;
    private readonly IReadOnlyList<IBakedLight> light;
    private Vector3d? lastFeet;
    private int ignoreLightTicks;

    /// <summary>The host's player, whose visibility factor this keeps.</summary>
    /// <param name="player">The player measured.</param>
    /// <param name="tuning">The factor's weights and the light used where no baked light answers.</param>
    /// <param name="light">The baked light samples, asked in order at the player's feet.</param>
    public Igi2HostPlayerVisibility(HumanPlayerTask player, Igi2VisibilityTuning tuning, IReadOnlyList<IBakedLight> light)
    {
        Player = player ?? throw new ArgumentNullException(nameof(player));
        this.tuning = tuning ?? throw new ArgumentNullException(nameof(tuning));
        this.light = light ?? throw new ArgumentNullException(nameof(light));
    }

    public HumanPlayerTask Player { get; }

    public float Light { get; private set; }

    public void SendEvent(in HumanAiEvent aiEvent)
    {
        if (aiEvent.Type == HumanAiEventType.OpticalInteraction
            && ReferenceEquals(aiEvent.Source, Player)
            && aiEvent.Radius > 20480.0f)
        {
            // An optical interaction from this player with a radius over 20480 makes the next 15
            // Updates ignore light, since the count is read before it is decremented.
            ignoreLightTicks = 15;
        }
    }

    public float Update()
    {
        // Feet and not head: the shared body card exposes feet.
        Vector3d feet = Player.Body?.Feet ?? Player.Position;
        double speed = 0;
        if (lastFeet is { } last)
        {
            double dx = feet.X - last.X, dy = feet.Y - last.Y;
            // Only X and Y count, scaled by 30/4096. A step of 4096 units between updates gives
            // 30, so RunningSpeed 3.0 needs about 409.6 units and MovingSpeed 0.3 about 40.96. The
            // first Update has no previous feet and reads 0.
            speed = Math.Sqrt(dx * dx + dy * dy) * 30.0 / 4096.0;
        }
        lastFeet = feet;
        // The host samples light at the feet.
        Light = LightAt(feet) ?? tuning.Light;
        float factor = Measure(ignoreLightTicks != 0, Player.Body?.IsKeepingLow == true, speed, tuning, Light);
        if (ignoreLightTicks > 0)
        {
            ignoreLightTicks--;
        }
        Player.VisibilityFactor = factor;
        return factor;
    }

    /// <summary>The host's factor assembly.</summary>
    public static float Measure(
        bool lit,
        bool low,
        double speed,
        Igi2VisibilityTuning tuning,
        float? light = null)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        // Keeping low multiplies by 0.8, the same value as Igi2VisibilityFactor.Crouched.
        float movement = speed >= 3.0 ? 0.15f : speed >= 0.3 ? 0.1f : 0f;
        return Igi2VisibilityFactor.Measure(
            lightIgnored: lit,
            light: light ?? tuning.Light,
            gamma: tuning.Gamma,
            posture: low ? 0.800000011920929 : null,
            movement: movement,
            minimum: tuning.Minimum,
            maximum: tuning.Maximum);
    }

    public void Reset()
    {
        // Sets the factor back to 1 but leaves lastFeet and the light-ignore count as they are.
        Player.VisibilityFactor = 1f;
    }

    private float? LightAt(Vector3d feet)
    {
        // The first sample that answers wins; if none does, Update falls back to tuning.Light.
        foreach (IBakedLight sample in light)
        {
            if (sample.LightAt(feet) is { } value)
            {
                return value;
            }
        }
        return null;
    }
}
