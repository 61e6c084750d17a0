/*
 * Takes in the guard's threats and noises. Each receive method first gives up for a dead guard or
 * for a stimulus out of range. Where it calls Sensed, a sensing behaviour's verdict takes the
 * place of an event; otherwise the method posts an event record to the queues. A posted threat
 * records LastEventDistance, and most of them call RefreshBelievedTarget so the target follows the
 * source. The return value is the behaviour's verdict or whether the post was accepted.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    /// <summary>Whether the current event lies behind the eye.</summary>
    public bool IsEventBehind() => _currentEventType is { } type && IsEventBehind(type);

    /// <summary>Whether any waiting event of the type lies behind the eye.</summary>
    public bool IsEventBehind(AiEvent type)
    {
        // The eye position and orientation carry any sensing behaviour's offset and turn, so the
        // side an event lies on is judged from the same eye that sees.
        var eye = EyePosition();
        // The orientation's third column serves as the forward axis for the dot product.
        var forward = EyeOrientation().Column2;
        foreach (var record in Events.RecordsOf(type))
        {
            var dx = record.Position.X - eye.X;
            var dy = record.Position.Y - eye.Y;
            var dz = record.Position.Z - eye.Z;
            // A forward dot product below zero puts the record behind; NaN also counts as behind.
            if (!(forward.Z * dz + forward.X * dx + forward.Y * dy >= 0))
                return true;
        }

        // With no waiting records of the type, nothing counts as behind.
        return false;
    }

    /// <summary>
    /// A silenced shot carries 4096 units and any other 122880; a guard whose enemy is not the
    /// player hears the shot as coming from his own side.
    /// </summary>
    public bool HearGunshot(Vector3d shotPosition, bool silenced) =>
        HearGunshot(shotPosition, silenced ? 4096 : 122880, !PlayerIsEnemy);

    public bool HearGunshot(Vector3d shotPosition, double range) =>
        HearGunshot(shotPosition, range, !PlayerIsEnemy);

    /// <summary>
    /// The shooter defaults to the player's source id, -1.
    /// </summary>
    public bool HearGunshot(Vector3d shotPosition, double range, bool fromSameSide) =>
        HearGunshot(shotPosition, range, fromSameSide, PlayerSource);

    /// <summary>
    /// Hears a gunshot within range. A shot from the guard's own side only reaches the
    /// behaviours' senses.
    /// </summary>
    public bool HearGunshot(Vector3d shotPosition, double range, bool fromSameSide, int shooter)
    {
        if (Activity == AiSoldierActivity.Dead)
            return false;
        // A negative range is clamped to 0, so only a shot at the exact position is heard.
        range = Math.Max(0, range);
        var distance = Vector3d.Distance(Position, shotPosition);
        // A shot exactly at the range is still heard, because the comparison is strict.
        if (distance > range)
            return false;
        // With no sensing behaviour, Sensed returns null, so a same-side shot is dropped and false
        // is returned; it never becomes an event.
        if (fromSameSide)
            return Sensed(GuardStimulusKind.Gunshot, ref shotPosition, shooter, range, AiEvent.Gunshot, true) ?? false;
        if (Sensed(GuardStimulusKind.Gunshot, ref shotPosition, shooter, range, AiEvent.Gunshot) is { } handled)
            return handled;
        // The record's radius is the hearing range, and the shooter fills both source and subject.
        // A refused post leaves the distance and the target untouched.
        if (!Events.Post(
                new AiEventRecord(AiEvent.Gunshot, -1, AiEventFilter.None, (float)range, shotPosition, shooter, shooter),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        RefreshBelievedTarget(shooter);
        return true;
    }

    /// <summary>
    /// Outside a fight a tracked source takes over as target; inside a fight the target id stays
    /// fixed. With no tracked target the refresh stops, otherwise the last seen feet move to the
    /// target's feet and its record is refreshed.
    /// </summary>
    private void RefreshBelievedTarget(int subject = PlayerSource)
    {
        // A shooter becomes the target only outside a fight.
        if (!_combatInstalled && _tracked.ContainsKey(subject))
            _targetId = subject;
        if (!HasTarget)
            return;
        _lastSeenFeet = TargetFeet;
        SetTarget(TargetRecord);
        Target?.Refresh(_lastSeenFeet);
    }

    /// <summary>
    /// An explosion skips the senses and does not move the target; it is posted with the player as
    /// source and 0 as subject.
    /// </summary>
    public bool ReceiveExplosion(Vector3d explosionPosition, double rangeInUnits = GroundImpactRadiusInUnits)
    {
        // A non-finite or negative range hears nothing.
        if (Activity == AiSoldierActivity.Dead || !double.IsFinite(rangeInUnits) || rangeInUnits < 0)
            return false;
        var distance = Vector3d.Distance(Position, explosionPosition);
        if (distance > rangeInUnits)
            return false;
        if (!Events.Post(
                new AiEventRecord(AiEvent.Explosion, -1, AiEventFilter.InRange, (float)rangeInUnits, explosionPosition, PlayerSource, 0),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        return true;
    }

    /// <summary>
    /// The shot counts as from the other side whenever the player is the guard's enemy.
    /// </summary>
    public bool ReceiveGunshotMiss(Vector3d segmentStart, Vector3d segmentEnd, Vector3d shooterPosition) =>
        ReceiveGunshotMiss(segmentStart, segmentEnd, shooterPosition, PlayerIsEnemy, PlayerSource);

    /// <summary>Reacts to a round that passed close to the eye.</summary>
    public bool ReceiveGunshotMiss(
        Vector3d segmentStart, Vector3d segmentEnd, Vector3d shooterPosition, bool fromOtherSide, int source)
    {
        if (Activity == AiSoldierActivity.Dead || !fromOtherSide)
            return false;
        var eye = EyePosition();
        // The miss is measured from the eye to the nearest point of the round's path. A path
        // passing 5000 units away is under the 8192 limit, so it posts at that nearest point.
        var closest = Vector3d.ClosestOnSegment(segmentStart, segmentEnd, eye);
        var distance = Vector3d.Distance(eye, closest);
        // A miss exactly at the limit is not felt, since it must lie strictly inside.
        if (distance >= GunshotMissRadiusInUnits)
            return false;
        // The shooter's position reaches the senses as the stimulus origin, but the posted record
        // holds only the nearest point.
        if (Sensed(GuardStimulusKind.RoundMissed, ref closest, source, GunshotMissRadiusInUnits,
                AiEvent.GunshotMiss, false, shooterPosition) is { } handled)
            return handled;
        if (!Events.Post(
                new AiEventRecord(AiEvent.GunshotMiss, -1, AiEventFilter.None, 0f, closest, source, source),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        RefreshBelievedTarget(source);
        return true;
    }

    public bool ReceiveRoundPassing(Vector3d point, bool fromOtherSide, int source, Vector3d shooterPosition)
    {
        if (Activity == AiSoldierActivity.Dead || !fromOtherSide)
            return false;
        // Unlike a miss, a passing round is measured from the body position, and one exactly at
        // 8192 units still counts.
        var distance = Vector3d.Distance(Position, point);
        if (distance > GunshotMissRadiusInUnits)
            return false;
        if (Sensed(GuardStimulusKind.RoundPassed, ref point, source, GunshotMissRadiusInUnits,
                AiEvent.GunshotMiss, false, shooterPosition) is { } handled)
            return handled;
        if (!Events.Post(
                new AiEventRecord(AiEvent.GunshotMiss, -1, AiEventFilter.None, 0f, point, source, source),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        RefreshBelievedTarget(source);
        return true;
    }

    /// <summary>
    /// Impacts and footsteps share the noise path under their own event types.
    /// </summary>
    public bool ReceiveGroundImpact(
        Vector3d impactPosition, Vector3d shooterPosition, double radiusInUnits = GroundImpactRadiusInUnits) =>
        ReceiveHumanNoise(AiEvent.GroundImpact, impactPosition, shooterPosition, radiusInUnits);

    public bool ReceiveWalk(Vector3d stepPosition, Vector3d walkerPosition, double radiusInUnits) =>
        ReceiveHumanNoise(AiEvent.Walk, stepPosition, walkerPosition, radiusInUnits);

    /// <summary>Hears a noise made by the player within the radius.</summary>
    public bool ReceiveHumanNoise(AiEvent type, Vector3d position, Vector3d source, double radiusInUnits)
    {
        // Noises are heard only while the player is the enemy. A negative radius hears nothing.
        if (Activity == AiSoldierActivity.Dead || !PlayerIsEnemy || radiusInUnits < 0)
            return false;
        var distance = Vector3d.Distance(Position, position);
        if (distance > radiusInUnits)
            return false;
        if (Sensed(GuardStimulusKind.Noise, ref position, PlayerSource, radiusInUnits, type) is { } handled)
            return handled;
        // The record is always attributed to the player as both source and subject.
        if (!Events.Post(
                new AiEventRecord(
                    type, -1, AiEventFilter.InRange | AiEventFilter.SubjectIsHuman | AiEventFilter.OtherSide,
                    (float)radiusInUnits, position, PlayerSource, PlayerSource),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        RefreshBelievedTarget(PlayerSource);
        return true;
    }

    public bool ReceiveGrenadeThrown(Vector3d grenadePosition)
    {
        // A thrown grenade needs only sight, with no range limit; the alerted flag is handed to
        // the visibility test.
        if (Activity == AiSoldierActivity.Dead
            || !Vision.IsVisible(EyePosition(), EyeOrientation(), grenadePosition, Alerted))
            return false;
        // A radius of -1 goes with the in-view filter alone.
        if (!Events.Post(
                new AiEventRecord(AiEvent.GrenadeThrown, -1, AiEventFilter.InView, -1f, grenadePosition, 0, 0),
                RuntimeId))
            return false;
        LastEventDistance = Vector3d.Distance(Position, grenadePosition);
        return true;
    }

    public bool ReceiveGrenadeLand(Vector3d grenadePosition, double radiusInUnits = GrenadeLandRadiusInUnits)
    {
        if (Activity == AiSoldierActivity.Dead || radiusInUnits < 0)
            return false;
        var distance = Vector3d.Distance(Position, grenadePosition);
        if (distance > radiusInUnits)
            return false;
        // The landing record names no source, yet the refresh below still aims at the player's id.
        if (!Events.Post(
                new AiEventRecord(AiEvent.GrenadeLand, -1, AiEventFilter.InRange, (float)radiusInUnits, grenadePosition, 0, 0),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        RefreshBelievedTarget(PlayerSource);
        return true;
    }

    public bool ReceiveFlashbang(Vector3d grenadePosition, double radiusInUnits = FlashbangEventRadiusInUnits)
    {
        if (Activity == AiSoldierActivity.Dead || radiusInUnits < 0)
            return false;
        var distance = Vector3d.Distance(Position, grenadePosition);
        // A flashbang must be both in range and visible, and it does not move the target.
        if (distance > radiusInUnits
            || !Vision.IsVisible(EyePosition(), EyeOrientation(), grenadePosition, Alerted))
            return false;
        if (!Events.Post(
                new AiEventRecord(
                    AiEvent.Flashbang, -1, AiEventFilter.InView | AiEventFilter.InRange,
                    (float)radiusInUnits, grenadePosition, 0, 0),
                RuntimeId))
            return false;
        LastEventDistance = distance;
        return true;
    }

    /// <summary>
    /// Damage has no range check; the attacker's position is the event position.
    /// </summary>
    public bool ReceiveDamage(Vector3d attackerPosition, int attacker = PlayerSource)
    {
        if (Activity == AiSoldierActivity.Dead)
            return false;
        if (Sensed(GuardStimulusKind.Damage, ref attackerPosition, attacker) is { } handled)
            return handled;
        if (!Events.Post(
                new AiEventRecord(AiEvent.TakingDamage, -1, AiEventFilter.None, 0f, attackerPosition, attacker, attacker),
                RuntimeId))
            return false;
        LastEventDistance = Vector3d.Distance(Position, attackerPosition);
        RefreshBelievedTarget(attacker);
        return true;
    }

    /// <summary>
    /// The default radius is 28672 units and the default target is the player.
    /// </summary>
    public bool ReceiveAlert(Vector3d alerterPosition, int source = 0, int target = PlayerSource) =>
        ReceiveAlert(alerterPosition, source, target, AlertPingRadiusInUnits);

    /// <summary>Receives another guard's alert within the radius.</summary>
    public bool ReceiveAlert(Vector3d alerterPosition, int source, int target, double radiusInUnits)
    {
        if (Activity == AiSoldierActivity.Dead)
            return false;
        var distance = Vector3d.Distance(Position, alerterPosition);
        if (distance > radiusInUnits)
            return false;
        if (Sensed(GuardStimulusKind.Alert, ref alerterPosition, source, radiusInUnits, AiEvent.Alert) is { } handled)
            return handled;
        // The alert is posted with 0 where the other posts pass RuntimeId. Its subject is the
        // named target, not the alerting guard.
        if (!Events.Post(
                new AiEventRecord(AiEvent.Alert, -1, AiEventFilter.None, (float)radiusInUnits, alerterPosition, source, target),
                0))
            return false;
        LastEventDistance = distance;
        // The refresh follows the alert's named target, so an alert about another human can switch
        // the target outside a fight.
        RefreshBelievedTarget(target);
        return true;
    }

    public void ReceiveAlertResponse()
    {
        Events.Post(AiEventRecord.Simple(AiEvent.AlertResponse), 0);
    }

    /// <summary>Sends a response to the current event's source.</summary>
    public void SendResponse()
    {
        // The source is non-zero only while Dispatch runs an event through the logic image, so a
        // call at any other time sends nothing.
        if (_currentEventSource != 0)
            _responseRouter?.Invoke(_currentEventSource);
    }
}
