using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    public bool HasScript => _host != null && _script != null;

    /// <summary>Whether a floor query is wired.</summary>
    public bool HasGroundQuery => _ground is not null;

    /// <summary>Whether a node graph is wired.</summary>
    public bool HasGraph => _graph is not null;

    /// <summary>Whether the graph is authored in the parent frame.</summary>
    public bool GraphInParentFrame => _graph?.InParentFrame == true;

    /// <summary>Whether the last body step left the guard on a graph.</summary>
    public bool StoodOnGraph { get; private set; }

    /// <summary>How far the event the guard last reacted to was, in units.</summary>
    public double LastEventDistance { get; private set; }

    /// <summary>The accuracy the last burst of the shared fire was drawn with.</summary>
    public float BurstHitProbability { get; private set; } = 1;

    /// <summary>The arm the man's combat channels follow.</summary>
    public AiCombatArm Arm { get; private set; } = AiCombatArm.Guard;

    /// <summary>What the man is doing inside an installed patrol record this tick.</summary>
    public AiPatrolAction PatrolAction { get; private set; } = AiPatrolAction.LookForTarget;

    /// <summary>The accuracy the current burst is drawn with.</summary>
    public float HitProbability { get; private set; } = 1f;

    private int _flinchZone = -1;
    private readonly List<AiChannelWrite> _channelWrites = [];
    private readonly List<AiRawInputWrite> _rawInputWrites = [];

    /// <summary>
    /// Holds the body in the flinch clip for <paramref name="zone"/> (an impact location) for one tick.
    /// </summary>
    public void Flinch(int zone) => _flinchZone = zone;

    /// <summary>
    /// Binds the man into the gun's seat and holds its facing.
    /// </summary>
    public void RideMountedGun()
    {
        if (MountedGun is { } gun)
            SeatOn(gun);
    }

    /// <summary>
    /// Puts the man on the gun's mount point, facing its bearing.
    /// </summary>
    private void SeatOn(AiStationaryGun gun)
    {
        var mount = gun.MountPosition;
        Position = new Vector3d(mount.X, mount.Y, Position.Z);
        Facing = gun.MountFacing;
    }

    /// <summary>The input frame the channel writes and the raw input writes leave the body.</summary>
    private PlayerInputFrame WrittenFrame(bool dropUseObject = false)
    {
        // Channel writes go first, so raw writes to the same slot win; the trigger then forces
        // slot 6.
        var frame = default(PlayerInputFrame);
        foreach (var write in _channelWrites)
        {
            // A slot of -1 stages nothing.
            if (write.Slot != -1 && (!dropUseObject || write.Slot != UseObjectSlot))
                frame[write.Slot] = write.Value;
        }
        foreach (var write in _rawInputWrites)
            frame[write.Slot] = write.Value;
        if (Combat.PullTrigger)
            frame[6] = 1;
        return frame;
    }

    /// <summary>The fight record's phase; ended when no record is installed.</summary>
    public AiCombatPhase CombatPhase => _combat?.Phase ?? AiCombatPhase.Ended;

    /// <summary>Shots left in the burst being fired, zero between bursts.</summary>
    public int RoundsLeftInBurst => _combat?.RoundsLeftInBurst ?? 0;

    /// <summary>The channel deposits staged this tick, in deposit order.</summary>
    public IReadOnlyList<AiChannelWrite> ChannelWrites => _channelWrites;

    /// <summary>
    /// The slot depends on the AI type; a slot of -1 is skipped when the frame is built.
    /// </summary>
    internal void WriteChannel(AiCombatChannel channel, float value) =>
        _channelWrites.Add(new AiChannelWrite(
            channel, AiCombatChannels.SlotOf(_type, channel), value));

    /// <summary>The raw input deposits staged this tick, in deposit order.</summary>
    public IReadOnlyList<AiRawInputWrite> RawInputWrites => _rawInputWrites;

    private void WriteRawInputSlot(int slot, float value) =>
        _rawInputWrites.Add(new AiRawInputWrite(slot, value));

    /// <summary>
    /// The fight record the man is engaged on, null outside a fight.
    /// </summary>
    public AiCombatTarget? Target { get; private set; }

    public void SetTarget(AiCombatTarget? target)
    {
        // Reassigning the same target keeps its aiming bookkeeping untouched.
        if (ReferenceEquals(Target, target))
            return;
        Target?.Remove(this, false);
        Target = target;
        target?.Add(this);
    }

    /// <summary>The fight record used when the target has none of its own.</summary>
    public void SetDefaultTarget(AiCombatTarget? target) => _defaultTarget = target;

    /// <summary>Saves an integer global in the guard's slot.</summary>
    public void SetScriptInteger(int index, int value) => _scriptIntegers[index] = value;

    /// <summary>Reads an integer global written by this guard's script; unset slots read as 0.</summary>
    public int GetScriptInteger(int index) =>
        _scriptIntegers.GetValueOrDefault(index);

    /// <summary>Saves a real global in the guard's slot.</summary>
    public void SetScriptReal(int index, float value) => _scriptReals[index] = value;

    /// <summary>Reads a real global written by this guard's script; unset slots read as 0.</summary>
    public float GetScriptReal(int index) =>
        _scriptReals.GetValueOrDefault(index);

    /// <summary>Whether the guard's alarm control reads "on".</summary>
    public bool GetAlarmControlStatus() =>
        AlarmControlId != -1 && (_alarmStatus?.Invoke(AlarmControlId) ?? false);

    /// <summary>The distance between the man and the alarm trigger, -1 without one.</summary>
    public double GetAlarmTriggerDistance() =>
        AlarmTriggerId == -1 || _locateTask is null || !_locateTask(
            AlarmTriggerId, out var button)
            ? -1
            : Vector3d.Distance(Position, button);

    /// <summary>
    /// The reader asked for the alarm control's status. Left unset, the control never reads "on".
    /// </summary>
    public void SetAlarmStatusResolver(Func<int, bool>? resolver) => _alarmStatus = resolver;

    /// <summary>The reader asked whether the gunner has seated at the gun.</summary>
    public void SetGunnerStatusResolver(Func<int, bool?>? resolver) => _gunnerStatus = resolver;

    /// <summary>Resolves a stationary gun by its id.</summary>
    public void SetStationaryGunResolver(Func<int, AiStationaryGun?>? resolver) => _stationaryGun = resolver;

    /// <summary>
    /// Whether the gun the man is assigned to is occupied, or reported seated.
    /// </summary>
    public bool GetGunnerStatus()
    {
        if (GunnerId == -1)
            return false;
        // The gun is taken as occupied when either the gun or the resolver says so.
        return _stationaryGun?.Invoke(GunnerId)?.IsOccupied == true ||
               _gunnerStatus?.Invoke(GunnerId) == true;
    }
}
