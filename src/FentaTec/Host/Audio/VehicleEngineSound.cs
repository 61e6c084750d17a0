/*
 * Turns one named sound definition into a set of members that each own at most one voice and are
 * driven every tick. Create resolves the name through the sound system's definitions and flattens
 * any groups into their leaf definitions. Tick measures the listener's distance once and passes it
 * to every member, which acts by its kind: a graph member follows gain and pitch curves, a trigger
 * member steps through armed, playing and spent states, and any other kind starts once and is then
 * kept in place. Stop silences every member's voice.
 */
using FentaTec.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;

namespace FentaTec.Host.Audio;

/// <summary>
/// A vehicle's engine voice, resolved from its createable's sound set and followed every tick.
/// One member per resolved definition, so a flat set and a container play the same.
/// </summary>
internal sealed class VehicleEngineSound
{
    /// <summary>
    /// The priority every engine voice plays at.
    /// </summary>
    internal const int Priority = 180;

    /// <summary>
    /// Trigger time advances by this fixed step on each Tick call, not by measured time, so a
    /// DurationSeconds of 0.5 ends after about 15 ticks.
    /// </summary>
    private const float TickSeconds = 1f / 30;

    private readonly List<Member> _members;

    private VehicleEngineSound(List<Member> members) => _members = members;

    public static VehicleEngineSound Create(SoundSystem sounds, string name)
    {
        List<Member> members = [];
        // An empty name, no definitions, or an unresolved name leaves the member list empty, and
        // Tick and Stop then do nothing.
        if (name.Length > 0
            && sounds.Definitions is { } definitions
            && definitions.TryResolve(name, out var definition)
            && definition is not null)
        {
            Collect(definition, members);
        }

        return new VehicleEngineSound(members);
    }

    /// <summary>
    /// Follows the motion, with the listener's distance deciding which members are in range.
    /// </summary>
    public void Tick(
        SoundSystem sounds,
        ReadOnlySpan<float> parameters,
        Vector3d positionUnits,
        Vector3d listenerUnits)
    {
        // The distance is in units and is shared by all members; each member compares it with its
        // own maximum distance.
        var distance = (listenerUnits - positionUnits).Length;
        foreach (var member in _members)
        {
            member.Tick(sounds, parameters, positionUnits, distance);
        }
    }

    public void Stop(SoundSystem sounds)
    {
        foreach (var member in _members)
        {
            member.Stop(sounds);
        }
    }

    private static void Collect(SoundDefinition definition, List<Member> into)
    {
        // Nested groups are flattened depth first. Only non-group definitions become members, so
        // an empty group adds none.
        if (definition.Kind == SoundDefinitionKind.Group)
        {
            foreach (var child in definition.Children)
            {
                Collect(child, into);
            }

            return;
        }

        into.Add(new Member(definition));
    }

    private sealed class Member(SoundDefinition definition)
    {
        private AudioVoiceHandle _voice;
        private TriggerState _trigger;
        private float _elapsed;
        private bool _started;

        public void Tick(SoundSystem sounds, ReadOnlySpan<float> parameters, Vector3d positionUnits, double distanceUnits)
        {
            // 4096 units a metre.
            var inRange = distanceUnits <= definition.MaximumDistanceMetres * 4096d;
            // With a MaximumDistanceMetres of 50, the member is in range up to 204800 units (50 ×
            // 4096).
            switch (definition.Kind)
            {
                case SoundDefinitionKind.Graph:
                    TickGraph(sounds, parameters, positionUnits, inRange);
                    break;
                case SoundDefinitionKind.TriggerOnce:
                    TickTrigger(sounds, parameters, positionUnits, inRange);
                    break;
                default:
                    // The voice starts on the first tick whether or not the member is in range.
                    // Because _started is never reset, a voice that ends or is stopped is not
                    // started again.
                    if (!_started)
                    {
                        _started = true;
                        _voice = Start(sounds, positionUnits, Math.Clamp(definition.Volume, 0, 1), 1, definition.Loop);
                    }
                    else if (_voice != AudioVoiceHandle.None && sounds.IsPlaying(_voice))
                    {
                        Move(sounds, positionUnits, Math.Clamp(definition.Volume, 0, 1), 1, definition.Loop);
                    }

                    break;
            }
        }

        public void Stop(SoundSystem sounds)
        {
            // Resetting the handle to None is what lets TickGraph start a fresh voice on its next
            // audible tick.
            sounds.Stop(_voice);
            _voice = AudioVoiceHandle.None;
        }

        /// <summary>
        /// A driven voice: gain and pitch sampled from their curves, stopped while silent or out
        /// of range and started again once audible.
        /// </summary>
        private void TickGraph(SoundSystem sounds, ReadOnlySpan<float> parameters, Vector3d positionUnits, bool inRange)
        {
            // Gain defaults to 1 when no volume parameter is set. A negative driver forces gain to
            // 0, and that stops the voice below.
            float gain = 1, pitch;
            if (definition.VolumeParameterIndex >= 0)
            {
                var driver = Parameter(parameters, definition.VolumeParameterIndex);
                gain = driver < 0 ? 0 : SoundDefinition.Sample(definition.GainCurve, driver);
            }

            pitch = definition.PitchParameterIndex >= 0
                ? SoundDefinition.Sample(definition.PitchCurve, Parameter(parameters, definition.PitchParameterIndex))
                : 1;
            // The added parameter goes on top of the curve sample before clamping. A curve value
            // of 1.8 plus 0.4 gives 2.2, and Parameters then clamps it to 2.
            if (definition.PitchAddParameterIndex >= 0)
            {
                pitch += Parameter(parameters, definition.PitchAddParameterIndex);
            }

            gain *= Math.Clamp(definition.Volume, 0, 1);
            // Writing the test as !(gain > 0) also stops the voice when gain is NaN.
            if (!(gain > 0) || !inRange)
            {
                Stop(sounds);
                return;
            }

            // A voice that ended on its own is started again rather than moved.
            if (_voice == AudioVoiceHandle.None || !sounds.IsPlaying(_voice))
            {
                _voice = Start(sounds, positionUnits, gain, pitch, loop: true);
            }
            else
            {
                Move(sounds, positionUnits, gain, pitch, loop: true);
            }
        }

        /// <summary>
        /// A driver in the audible window is one sound: a looping body carries it until the driver
        /// releases, a keyed one (a horn) for its duration, a once one (a bell) to its sample's end.
        /// </summary>
        private void TickTrigger(SoundSystem sounds, ReadOnlySpan<float> parameters, Vector3d positionUnits, bool inRange)
        {
            var driver = definition.TriggerParameterIndex >= 0 ? Parameter(parameters, definition.TriggerParameterIndex) : 0;
            // Without Invert, the driver is truncated to an int, so 0.7 counts as closed. With
            // Invert, the trigger opens only on exactly 0.
            var open = definition.Invert ? driver == 0 : (int)driver != 0;
            // A driver held open plays once. After the sound finishes, the member stays Spent
            // until the driver closes and then re-arms.
            switch (_trigger)
            {
                case TriggerState.Armed when open && inRange:
                {
                    var gain = definition.VolumeParameterIndex >= 0 ? Parameter(parameters, definition.VolumeParameterIndex) : 1;
                    _voice = Start(sounds, positionUnits, gain * Math.Clamp(definition.Volume, 0, 1), 1, definition.Loop);
                    _elapsed = 0;
                    _trigger = TriggerState.Playing;
                    break;
                }

                case TriggerState.Playing:
                    _elapsed += TickSeconds;
                    // A duration of zero or more takes precedence, and a zero duration ends on the
                    // first Playing tick. Without a duration, a looping sound ends when the driver
                    // releases and a one-shot ends when its voice stops playing. Range is not
                    // checked while Playing.
                    var finished = definition.DurationSeconds >= 0
                        ? _elapsed >= definition.DurationSeconds
                        : definition.Loop ? !open : _voice == AudioVoiceHandle.None || !sounds.IsPlaying(_voice);
                    if (finished)
                    {
                        Stop(sounds);
                        _trigger = open ? TriggerState.Spent : TriggerState.Armed;
                    }
                    else if (_voice != AudioVoiceHandle.None)
                    {
                        Move(sounds, positionUnits, (definition.VolumeParameterIndex >= 0 ? Parameter(parameters, definition.VolumeParameterIndex) : 1) * Math.Clamp(definition.Volume, 0, 1), 1, definition.Loop);
                    }

                    break;

                case TriggerState.Spent:
                    if (!open)
                    {
                        _trigger = TriggerState.Armed;
                    }

                    break;
            }
        }

        /// <summary>
        /// The voice plays the definition's bank key directly, with the parameters built below.
        /// </summary>
        private AudioVoiceHandle Start(SoundSystem sounds, Vector3d positionUnits, float gain, float pitch, bool loop)
        {
            var parameters = Parameters(positionUnits, gain, pitch, loop);
            return sounds.Play(definition.BankKey, ref parameters);
        }

        private void Move(SoundSystem sounds, Vector3d positionUnits, float gain, float pitch, bool loop)
        {
            var parameters = Parameters(positionUnits, gain, pitch, loop);
            sounds.SetVoiceParameters(_voice, ref parameters);
        }

        private VoiceParameters Parameters(Vector3d positionUnits, float gain, float pitch, bool loop)
        {
            var parameters = VoiceParameters.Default;
            parameters = parameters with { Gain = gain };
            parameters = parameters with { Pitch = Math.Clamp(pitch, 0.5f, 2) };
            parameters = parameters with { Looping = loop };
            parameters = parameters with { Priority = Priority };
            // The definition's offset is added in units before the sum is converted to metres.
            return parameters.At(SoundSystem.ToMetres(positionUnits + definition.Offset),
                definition.MinimumDistanceMetres, definition.MaximumDistanceMetres);
        }

        /// <summary>
        /// The unsigned cast makes negative indices fail the bounds test, so any missing or
        /// out-of-range parameter reads as 0.
        /// </summary>
        private static float Parameter(ReadOnlySpan<float> parameters, int index)
            => (uint)index < parameters.Length ? parameters[index] : 0;

        private enum TriggerState { Armed, Playing, Spent }
    }
}
