/*
 * Turns queued lamp switchboard events into world sounds each frame. Play drains the board's
 * events and refills a token budget at 14 per second, capped at 8. It then plays switch clicks
 * with no budget check, and other voices only when the listener is within the voice's range and a
 * whole token remains. LampVoice picks name, volume, range and pitch spread per event kind.
 * LampPitch gives each lamp index a fixed pitch offset.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Game.World;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Plays lamp switchboard events as world sounds: switch clicks always, other voices only within
/// their range and while the rate-limited sound budget lasts.
/// </summary>
internal sealed class LampSoundPlayer
{
    private const float LampSoundBurst = 8f;
    private const float LampSoundsPerSecond = 14f;
    private readonly List<LampEvent> _lampEvents = [];
    private float _lampSoundBudget = LampSoundBurst;
    private int _lampStarterCount;

    public void Play(LampSwitchboard board, float elapsed, bool audible, SoundSystem? sounds, IReadOnlyList<LightFixture> fixtures)
    {
        _lampEvents.Clear();
        board.DrainEvents(_lampEvents);
        // The refill runs before the early return, so the budget recovers even while silent; a
        // 0.25 s frame adds 3.5 tokens, still capped at 8.
        _lampSoundBudget = Math.Min(LampSoundBurst, _lampSoundBudget + elapsed * LampSoundsPerSecond);
        if (!audible || sounds is null || _lampEvents.Count == 0)
            return;
        var listener = sounds.Listener.Position;
        foreach (var lampEvent in _lampEvents)
        {
            // The unsigned compare rejects negative indices and indices past the fixture list in
            // one test.
            if ((uint)lampEvent.Index >= (uint)fixtures.Count)
                continue;
            if (lampEvent.Sound == LampSound.Switch)
            {
                // Switch clicks pass a null position and spend no budget.
                sounds.PlayExternal(
                    "remaster.lamp.switch", null, gain: .55f, priority: 60,
                    pitch: LampPitch(lampEvent.Index, .06f),
                    minimumDistanceInMetres: 2f, maximumDistanceInMetres: 60f);
                continue;
            }
            var (name, volume, range, spread) = LampVoice(lampEvent, board.CharacterOf(lampEvent.Index));
            var position = fixtures[lampEvent.Index].Position;
            // Out-of-range voices are skipped before the decrement, so only voices that play use
            // up tokens.
            if ((position - listener).Length > range || _lampSoundBudget < 1f)
                continue; // budget spent only on audible voices
            _lampSoundBudget--;
            sounds.PlayExternal(name, position * 4096d, volume, 30, LampPitch(lampEvent.Index, spread),
                minimumDistanceInMetres: 1.5f, maximumDistanceInMetres: range);
        }
    }

    /// <summary>Sound name, volume, audible range and pitch spread for a lamp event.</summary>
    private (string Name, float Volume, float Range, float Spread) LampVoice(LampEvent lampEvent, LampCharacter character)
    {
        switch (lampEvent.Sound)
        {
            case LampSound.Starter:
                // The low bit of a running count alternates the two starter samples on successive
                // starter events, shared across all lamps.
                return ((_lampStarterCount++ & 1) == 0 ? "remaster.lamp.starter" : "remaster.lamp.starter.alt",
                    .55f, 24f, .07f);
            case LampSound.Ignitor:
                return ("remaster.lamp.ignitor", .5f, 30f, .05f);
            case LampSound.Arc:
                return character == LampCharacter.Discharge
                    ? ("remaster.lamp.hum.discharge", .26f, 34f, .012f)
                    : ("remaster.lamp.hum.tube", .18f, 20f, .012f);
            case LampSound.Filament:
                return ("remaster.lamp.filament", .25f, 10f, .08f);
            case LampSound.Extinguish:
                return ("remaster.lamp.off", .25f, 16f, .03f);
            default:
                return ("remaster.lamp.sputter", .3f, 22f, .06f);
        }
    }

    /// <summary>Stable per-lamp pitch in [1 - spread, 1 + spread] from a hash of the lamp index.</summary>
    private static float LampPitch(int index, float spread)
    {
        int hash = (index + 1) * -1640531535;
        hash = (hash ^ (hash >>> 15)) * -2048144789;
        // The unsigned shift by 8 keeps the top 24 bits, and scaling by 2^-24 maps them into [0,
        // 1).
        float unit = (uint)((hash ^ (hash >>> 13)) >>> 8) * (1f / 16777216f);
        // Maps unit to [-1, 1) and scales by spread; unit 0.75 with spread .06 gives pitch 1.03.
        return 1f + (unit * 2f - 1f) * spread;
    }
}
