using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Weapons;

/// <summary>One mine's physics tick, as the scan finds them and the detonation goes off.</summary>
public readonly record struct ProximityMineStep(bool ArmedNow, bool Explode);

/// <summary>
/// The shared life of a planted proximity mine — the same bounce, the same fuse timers and the same
/// detonation throughout the game. Whatever decides what is a target (level geometry, a placed item
/// or a roster actor) decides <em>whether</em> something is near this mine; this type decides what
/// the clock does about it. Threat-agnostic — ticks at 30 Hz.
/// </summary>
public sealed class ProximityMineFuse<TFpu> where TFpu : struct, IX87<TFpu>
{
    /// <summary>Ticks from a map hit to the detonation.</summary>
    public const int MapDetonationTicks = 9;

    /// <summary>
    /// The rules decide whether arming also waits for a tick with nothing near, or only for the
    /// arming delay to run out.
    /// </summary>
    private readonly ProximityMineRules _rules;

    /// <summary>Whether anything was within reach during the last tick.</summary>
    private bool _near;

    private bool _armed;

    /// <summary>
    /// A new fuse starts unarmed and untriggered, with nothing near.
    /// </summary>
    public ProximityMineFuse(ProximityMineRules rules, int armTicks, int countdownTicks, float activateRadiusMetres, bool remote)
    {
        _rules = rules;
        ArmTicks = armTicks;
        CountdownTicks = countdownTicks;
        ActivateRadiusMetres = activateRadiusMetres;
        IsRemote = remote;
    }

    public int ArmTicks { get; private set; }

    public int CountdownTicks { get; private set; }

    /// <summary>The authored trip distance in metres.</summary>
    public float ActivateRadiusMetres { get; }

    /// <summary>Whether this is a remote-triggered charge, which has no trip distance.</summary>
    public bool IsRemote { get; }

    /// <summary>Whether the mine can trip at all yet.</summary>
    public bool IsArmed => _rules.ArmsWhenClear ? _armed : ArmTicks == 0;

    /// <summary>
    /// Only SetOffFromMap, Restore and Exchange set this here, so a fuse never triggers itself from
    /// the clock alone.
    /// </summary>
    public bool IsTriggered { get; private set; }

    /// <summary>Restores what <see cref="Exchange"/> described.</summary>
    public void Restore(int armTicks, int countdownTicks, bool armed, bool triggered)
    {
        // The near flag is left as it is, because the next Run clears it anyway.
        ArmTicks = armTicks;
        CountdownTicks = countdownTicks;
        _armed = armed;
        IsTriggered = triggered;
    }

    /// <summary>The fuse as <see cref="StateExchange"/> describes it.</summary>
    public void Exchange(StateExchange exchange)
    {
        // Check before anything is read, so that no field changes on a null exchange.
        ArgumentNullException.ThrowIfNull(exchange);

        // This field order is the saved layout, and saving and loading go through the same
        // sequence. Inserting or reordering a field shifts every field after it.
        ArmTicks = exchange.Int(ArmTicks);
        CountdownTicks = exchange.Int(CountdownTicks);
        _armed = exchange.Bool(_armed);
        _near = exchange.Bool(_near);
        IsTriggered = exchange.Bool(IsTriggered);
    }

    /// <summary>
    /// Sets the mine off after it meets the map — it goes off after <see cref="MapDetonationTicks"/>
    /// ticks, under a third of a second.
    /// </summary>
    public void SetOffFromMap()
    {
        // Any countdown already running is overwritten, so a second map hit starts the nine ticks
        // again.
        IsTriggered = true;
        CountdownTicks = MapDetonationTicks;
    }

    /// <summary>
    /// The scan's report of one body of <paramref name="radius"/> standing at
    /// <paramref name="origin"/>, for a mine at <paramref name="position"/> whose face points along
    /// <paramref name="axis"/> (the unit normal of the surface it was laid on). The reach is the
    /// trip distance across that axis - how high the body stands over the mine does not count - plus
    /// the body's radius where the rules add it. A body within reach marks the tick as near, which
    /// holds off arming under <see cref="ProximityMineRules.ArmsWhenClear"/>; an armed mine it
    /// reaches is set off, its countdown starting on the next <see cref="Run"/>.
    /// </summary>
    /// <returns>Whether this report set the mine off.</returns>
    public bool Sense(Vector3d position, Vector3f axis, Vector3d origin, float radius)
    {
        // A remote charge has no trip distance.
        if (IsRemote)
        {
            return false;
        }

        TFpu reach = (TFpu)ActivateRadiusMetres * (TFpu)4096f;
        if (_rules.ReachAddsHumanRadius)
        {
            reach += (TFpu)radius;
        }

        TFpu dx = (TFpu)(origin.X - position.X);
        TFpu dy = (TFpu)(origin.Y - position.Y);
        TFpu dz = (TFpu)(origin.Z - position.Z);
        TFpu along = dx * (TFpu)axis.X + dy * (TFpu)axis.Y + dz * (TFpu)axis.Z;
        TFpu across = dx * dx + dy * dy + dz * dz - along * along;
        if (across.Value > (reach * reach).Value)
        {
            return false;
        }

        _near = true;
        // A mine already going off is not set off again, so its countdown is not restarted.
        if (!IsArmed || IsTriggered)
        {
            return false;
        }

        IsTriggered = true;
        return true;
    }

    /// <summary>One tick: the fuse's own countdown, then the arming and trigger checks the scan tells it about.</summary>
    public ProximityMineStep Run()
    {
        // Step 1: the arming delay counts down first and stops there.
        bool armedNow = false;
        // No arming happens while the delay is nonzero. With ArmTicks 3, the earliest arming is on
        // the fourth Run.
        if (ArmTicks != 0)
        {
            ArmTicks--;
        }
        else if (_rules.ArmsWhenClear && !_near)
        {
            // Step 2: the first clear tick after the delay arms it.
            armedNow = !_armed;
            // ArmedNow is true only on the tick this flips, and later clear ticks report false.
            _armed = true;
        }

        bool explode = false;
        // The countdown runs whether or not the mine is armed. With CountdownTicks 9, Runs 1 to 9
        // count down and Run 10 explodes. Explode stays true on every later Run while triggered.
        if (IsTriggered)
        {
            if (CountdownTicks != 0)
            {
                CountdownTicks--;
            }
            else
            {
                explode = true;
            }
        }

        // Nearness lasts one tick, so whatever is near must be reported again before each Run.
        _near = false;
        return new ProximityMineStep(armedNow, explode);
    }
}
