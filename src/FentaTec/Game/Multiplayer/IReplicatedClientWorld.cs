/*
 * Describes what the multiplayer code needs from a client-side world: the local frame, the shown
 * entities and the local position, moving and updating the local player, and showing or hiding
 * others. Members with default bodies return null or false or do nothing, so an implementation
 * only has to supply the members without bodies.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

public interface IReplicatedClientWorld
{
    ReadOnlySpan<float> LocalFrame { get; }

    IReadOnlyCollection<int> Shown { get; }

    Vector3d LocalPosition { get; }

    /// <summary>
    /// Null is the answer from a world that does not override these members.
    /// </summary>
    bool? HoldsBomb => null;

    PlatformFrame? LocalPlatform => null;

    Vector3d? PlatformOrigin(int index) => null;

    void MoveLocal(Vector3d offset, bool serverGrounded);

    void ApplyOwn(in ReplicatedHuman self);

    void Show(in ReplicatedHuman human);

    void Hide(int id);

    void MarkLevelStart() { }

    void ArmOwn(IReadOnlyList<(string WeaponId, int Rounds)> kit, bool fresh) { }

    bool CarriesOwn(string weapon) => false;

    void GiveOwn(string weapon, int rounds, bool equip) { }

    void ResetToLevelStart() { }

    void Sides(string mode, Func<int, int?> teamOf, int? ownTeam) { }

    void Skin(int entity, string skin) { }

    void Name(int entity, string name) { }

    void ApplyLevel(byte[] state) { }

    void ApplyWorld(Snapshot snapshot, int? ownEntity, int ticksAhead, PredictionReconciler predictions) { }
}
