using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;


/// <summary>The player's side of harm (rounds, blasts, strikes, falls, electric fences, revival), with the rules applied to whichever player is targeted.</summary>
public sealed class Igi1PlayerHarm
{
    private MissionWorld _mission;
    private readonly Igi1PlayerRules _rules;

    public Igi1PlayerHarm(MissionWorld mission, IIgi1PlayerSurroundings surroundings)
    {
        _mission = mission;
        _rules = new Igi1PlayerRules(surroundings);
        // The senses read the player through a lambda so that they follow whichever player the
        // mission holds when they are asked.
        Own = new MissionPlayer(_mission, new Igi1PlayerSenses(() => _mission.Player, _mission.PlayerLife, surroundings));
    }

    /// <summary>Fired whenever a player is told a round found its mark.</summary>
    public Action<IHarmedPlayer, ShotTally, bool> RoundTaken
    {
        get => _rules.RoundTaken;
        set => _rules.RoundTaken = value;
    }

    /// <summary>The local player's own harm perspective; <see cref="Players"/> lists every player, with this coming first.</summary>
    public IHarmedPlayer Own { get; }

    public IEnumerable<IHarmedPlayer> Players
    {
        get
        {
            IHarmedPlayer own = Own;
            var crew = _mission.NetworkPlayers;
            // A fresh array is built on each read with the local player at index 0, so the count
            // is always one more than the network players.
            var all = new IHarmedPlayer[1 + crew.Count];
            var n = 0;
            all[n++] = own;
            foreach (var p in crew) all[n++] = p;
            return all;
        }
    }

    public void TakeRound(IHarmedPlayer target, Igi1WeaponHit round) => _rules.TakeRound(target, round);
    public void BlastPlayer(IHarmedPlayer target, Vector3d position, float radiusUnits, float falloffUnits, float damageFactor, WeaponCategory killedBy)
        => _rules.Blast(target, position, radiusUnits, falloffUnits, damageFactor, killedBy, _mission.Soldiers?.PlayerHumanRadius ?? 2252.8f);
    public void StrikePlayer(Vector3d attacker, float damage) => StrikePlayer(Own, attacker, damage);
    public void StrikePlayer(IHarmedPlayer target, Vector3d attacker, float damage) => _rules.Strike(target, attacker, damage);

    /// <summary>Revives the local player, optionally at <paramref name="at" />, facing <paramref name="facing" />.</summary>
    public void RevivePlayer(Vector3d? at, float facing) => RevivePlayer(Own, at, facing);

    /// <summary>
    /// Static because reviving needs no mission state, only the target.
    /// </summary>
    public static void RevivePlayer(IHarmedPlayer target, Vector3d? at, float facing) => Igi1PlayerRules.Revive(target, at, facing);

    /// <summary>Starts the local player's death from a hit coming from <paramref name="from" />.</summary>
    public void BeginPlayerDeath(Vector3d from, int zone, int bone, WeaponCategory category) => BeginPlayerDeath(Own, from, zone, bone, category);

    public void BeginPlayerDeath(IHarmedPlayer target, Vector3d from, int zone, int bone, WeaponCategory category) => _rules.Die(target, from, zone, bone, category);

    /// <summary>Settles a landing for <paramref name="player" />.</summary>
    public void ResolvePlayerFallImpact(PlayerCamera player, HumanFallImpact impact) => _rules.Land(Of(player), impact);

    /// <summary>Finds the network player that owns <paramref name="rig" />, falling back to the local player when none does.</summary>
    private IHarmedPlayer Of(PlayerCamera rig)
    {
        // Matched by reference to the camera rig; a rig no network player owns is treated as the
        // local player, so falls and fence shocks never go unassigned.
        foreach (var person in _mission.NetworkPlayers) if (ReferenceEquals(person.Player, rig)) return person;
        return Own;
    }

    /// <summary>Settles what touching an electric fence does to <paramref name="player" />, using the mission's fence dose.</summary>
    public void ResolvePlayerElectricFence(PlayerCamera player, WorldInteraction fence)
        => _rules.Shock(Of(player), fence, _mission.PlayerLife.ElectricFenceDose);
}
