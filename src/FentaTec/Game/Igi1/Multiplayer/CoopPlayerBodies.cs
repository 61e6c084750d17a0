/*
 * Offers each living co-op player who has a camera rig as a body that a fired round can be tested
 * against, and logs how each round fared against them. Bodies() yields one Body per such player,
 * but only when the session lets rounds meet players and the world has a player task and soldiers.
 * While a round is tested, each Body.TryMeet adds a note to the shared _pass list. RoundPassed
 * hands those notes, along with any reason no bodies were offered, to the shot log when ShotLog is
 * on, and then clears them. RoundCast clears both ahead of the next round.
 */
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Multiplayer;

/// <summary>
/// The co-op players' own bodies, as bodies a round can meet.
/// </summary>
internal sealed class CoopPlayerBodies : IShootableBodies
{
    /// <summary>
    /// Compared with squared horizontal distance in TryMeet. In the 4096 units that the log counts
    /// as a metre, this is a quarter metre.
    /// </summary>
    private const double OwnBodyReach = 1024.0;

    private readonly Igi1Gameplay _game;
    private readonly Igi1ReplicatedWorld _session;
    /// <summary>
    /// One note per player per round, written by each Body through its owner. It stays empty for
    /// dead or rig-less players, since Bodies() never offers them.
    /// </summary>
    private readonly List<(IHarmedPlayer Who, string Note)> _pass = [];

    public CoopPlayerBodies(Igi1Gameplay game, Igi1ReplicatedWorld session)
    {
        _game = game;
        _session = session;
    }

    /// <summary>
    /// Why no bodies were offered, if none were; put in the shot's own line.
    /// </summary>
    private string? _noBodies;

    public IEnumerable<IShootableBody> Bodies()
    {
        // Bodies() is an iterator, so this reason is set only when enumeration starts, not when
        // Bodies() is called.
        _noBodies = !_session.PlayersMeetRounds ? "players' rounds meet no players"
            : _game.World.PlayerTask is null ? "no player task"
            : _game.World.Soldiers is null ? "no soldiers" : null;
        if (_session.PlayersMeetRounds
            && _game.World.PlayerTask is { } task
            && _game.World.Soldiers is { } soldiers)
        {
            foreach (IHarmedPlayer player in _game.Harm.Players)
            {
                if (player.Rig is { } rig && !player.IsDead)
                {
                    yield return new Body(_game, _session, soldiers, task, player, rig, this);
                }
            }
        }
    }

    public void RoundCast(Vector3d origin, Vector3d target, GameTask shooter)
    {
        _pass.Clear();
        _noBodies = null;
    }

    public void RoundPassed(Vector3d origin, Vector3d target, GameTask struck)
    {
        if (NetCVars.ShotLog.Value)
        {
            _session.NoteShotPass(origin, target, struck, _pass, _noBodies);
        }

        _pass.Clear();
    }

    /// <summary>One partner's own capsule, as a body the shared scan can stop at.</summary>
    private sealed class Body : IShootableBody, IWeaponHitTarget
    {
        private readonly Igi1Gameplay _game;
        private readonly Igi1ReplicatedWorld _session;
        private readonly SoldierSimulation _soldiers;
        private readonly GameTask _task;
        private readonly IHarmedPlayer _who;
        private readonly PlayerCamera _rig;
        private readonly CoopPlayerBodies _owner;
        /// <summary>What the body cast said, kept until the hit comes back through it.</summary>
        private HumanHit _met;

        public Body(
            Igi1Gameplay game, Igi1ReplicatedWorld session, SoldierSimulation soldiers,
            GameTask task, IHarmedPlayer player, PlayerCamera rig, CoopPlayerBodies owner)
        {
            _game = game;
            _session = session;
            _soldiers = soldiers;
            _task = task;
            _who = player;
            _rig = rig;
            _owner = owner;
        }

        public GameTask Task => _task;

        /// <summary>
        /// Notes every outcome in the owner's pass list, then returns the first crossing found as
        /// the hit.
        /// </summary>
        public bool TryMeet(Vector3d origin, Vector3d target, out HumanHit hit)
        {
            hit = default;

            // A round that starts within the body's own reach is not tested against it.
            Vector3d body = _rig.Body.Position;
            double dx = origin.X - body.X;
            double dy = origin.Y - body.Y;
            // Only X and Y count, so height is ignored. For example, dx = 600 and dy = 800 give
            // 1,000,000, which is under 1,048,576, so the round skips this body.
            if (dx * dx + dy * dy < OwnBodyReach * OwnBodyReach)
            {
                _owner._pass.Add((_who, "own body"));
                return false;
            }

            IReadOnlyList<HumanBodyCrossing> crossings;
            // The local player's rig is cast with TryCastPlayerBody. Any other partner is cast by
            // player through TryCastPartnerBody.
            bool cast = ReferenceEquals(_rig, _game.World.Player)
                ? _soldiers.TryCastPlayerBody(origin, target, body, _rig.Body.Yaw, out crossings)
                : _soldiers.TryCastPartnerBody(_who, origin, target, body, _rig.Body.Yaw, out crossings);
            if (!cast || crossings.Count == 0)
            {
                _owner._pass.Add((_who, cast ? "missed" : "no body to cast"));
                return false;
            }

            HumanBodyCrossing meeting = crossings[0];
            _owner._pass.Add((_who, string.Create(CultureInfo.InvariantCulture, $"met zone {meeting.Hit.Zone} at {meeting.Hit.Distance / 4096.0:F1} m")));
            // Carries the crossing's material and whether it was leaving the body into the
            // returned hit.
            hit = meeting.Hit with { Material = meeting.Material, IsExit = !meeting.Entering };
            // Kept for WeaponHit, which rebuilds its context from it when the hit arrives without
            // an Igi1WeaponHit.
            _met = hit;
            return true;
        }

        public void WeaponHit(in WeaponHit hit)
        {
            Igi1WeaponHit context = hit.Context as Igi1WeaponHit
                ?? Igi1WeaponHit.FromShared(in hit, _met);
            bool hurt = _session.Hurts(context.Credit, _who);
            // The damage change is logged even when the shot does not hurt, in which case this
            // code adds none.
            float before = _who.Health.Damage;
            if (hurt)
            {
                _game.World.PlayerEvents?.TakeRound(_who, context);
            }

            _session.NoteRoundMet(context.Credit, hurt, _who.Health.Damage - before);
        }

        void IWeaponHitTarget.WeaponHit(in WeaponHit hit) => WeaponHit(in hit);
    }
}
