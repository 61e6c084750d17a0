using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Search &amp; Destroy: the attackers carry a bomb and plant it at one of the map's bomb sites, the
/// defenders try to defuse it before the fuse runs out.
///
/// The bomb is dealt to an attacker as the round begins, can be dropped or thrown and picked up again by
/// any living attacker, and only counts as planted at a site the map names. Once it goes off a blast wave
/// spreads out from it, hurting the players it reaches and shattering the glass in its way.
/// </summary>
public sealed class SearchAndDestroyMode : RoundMode
{
    /// <summary>How many ticks each player has spent planting or defusing.</summary>
    private readonly Dictionary<int, int> _holding = [];
    private Vector3d? _carrierLast;
    private int _droppedBy = -1;

    /// <summary>The one the bomb was last handed to.</summary>
    private int _handedTo = -1;

    private BlastWaveField? _wave;
    private long _waveFrom = -1;
    private readonly List<int> _waveYetToReach = [];

    private readonly List<(int Entity, Vector3d At)> _glassYetToReach = [];

    /// <summary>
    /// How far out from the plant the wave is carried for glass, in multiples of the blast radius.
    /// </summary>
    public const double GlassReachShare = 2.5;

    /// <summary>The risk each living player ran from the planted bomb on the last tick.</summary>
    private readonly List<ModeRisk> _risks = [];

    public override string Id => "sd";

    protected override bool SidesDiffer => true;

    protected override bool HasArmoury => true;

    /// <summary>
    /// The fuse, the plant and defuse times, the distances inside which the bomb can be worked on, and the
    /// blast behind it.
    /// </summary>
    public BombSettings Bomb { get; }

    /// <summary>
    /// A round of search and destroy at <paramref name="tickRate"/> ticks a second, with the given
    /// round rules and bomb (the defaults where null).
    /// </summary>
    public SearchAndDestroyMode(int tickRate, RoundSettings? settings = null, BombSettings? bomb = null)
        : base(tickRate, settings)
    {
        Bomb = bomb ?? new BombSettings();
    }

    /// <summary>The attackers are team zero.</summary>
    public static int Attackers => 0;

    public static int Defenders => 1;

    /// <summary>Where the bomb is once it is planted; null until then.</summary>
    public Vector3d? PlantedAt { get; private set; }

    /// <summary>The yaw the bomb was planted or last carried at.</summary>
    public float BombYaw { get; private set; }

    /// <summary>The site it was planted at, read out in the status.</summary>
    public string? PlantedSite { get; private set; }

    /// <summary>When it goes off, in ticks.</summary>
    public long BlowsAt { get; private set; }

    /// <summary>Who is carrying it now; -1 when nobody is.</summary>
    public int Carrier { get; private set; } = -1;

    /// <summary>Where it is lying if it is not planted and nobody is holding it.</summary>
    public Vector3d? DroppedAt { get; private set; }

    /// <summary>True while a thrown bomb is still in flight; <c>DroppedAt</c> then follows it.</summary>
    public bool BombFlies { get; private set; }

    public bool Defused { get; private set; }

    public bool Exploded { get; private set; }

    /// <summary>A round that ends with the bomb going off keeps the round-over screen up at least for the
    /// detonation's time.</summary>
    protected override double RoundOverSeconds =>
        Exploded ? Math.Max(Settings.DetonatedRoundOverSeconds, Settings.RoundOverSeconds) : base.RoundOverSeconds;

    public override string Status(long tick)
    {
        if (Exploded) return "THE BOMB WENT OFF";
        if (Defused) return "BOMB DEFUSED";
        if (PlantedAt is null) return string.Empty;
        // The time left is rounded up to whole seconds, so the display reads 0:01 until the fuse
        // has fully run out.
        var left = (int)Math.Ceiling(Math.Max(0, BlowsAt - tick) / (double)TickRate);
        return string.Create(CultureInfo.InvariantCulture, $"BOMB PLANTED AT {PlantedSite}  ·  {left / 60}:{left % 60:00}");
    }

    /// <inheritdoc/>
    public override ModeReport Report(long tick) =>
        base.Report(tick) with
        {
            Attackers = Attackers,
            Planted = PlantedAt is not null && !Exploded && !Defused ? PlantedSite ?? string.Empty : string.Empty,
            FuseLeft = PlantedAt is null ? 0 : Math.Max(0, BlowsAt - tick) / (double)TickRate,
            BombAt = PlantedAt is null || Exploded || Defused ? null : PlantedAt,
            BombYaw = BombYaw,
            Carrier = Carrier,
            DroppedAt = DroppedAt,
            BombFlies = DroppedAt is not null && BombFlies,
            FuseSeconds = Bomb.FuseSeconds,
            Risks = _risks.ToArray(),
            Working = _holding.Select(h => new ModeWork(h.Key, ProgressOf(h.Key) ?? 0f, PlantedAt is not null)).ToArray()
        };

    /// <summary>How far a player's plant or defuse has got, from zero to one.</summary>
    public float? ProgressOf(int slot) =>
        _holding.TryGetValue(slot, out var n) && n > 0
            ? (float)Math.Clamp(n / Ticks(PlantedAt is null ? Bomb.PlantSeconds : Bomb.DefuseSeconds), 0, 1)
            : null;

    protected override void OnRoundBegun(IModeHost host, long tick)
    {
        host.Match.DefendingTeam = Defenders;

        _holding.Clear();
        ShowWork(host);
        PlantedAt = null;
        PlantedSite = null;
        Defused = false;
        Exploded = false;
        _wave = null;
        _waveFrom = -1;
        _waveYetToReach.Clear();
        _glassYetToReach.Clear();
        _risks.Clear();
        DroppedAt = null;
        _droppedBy = -1;
        // A bomb still in flight from the last round is taken out of the world before a new one is
        // dealt.
        if (BombFlies)
        {
            host.World.TakeThrownBomb();
            BombFlies = false;
        }

        Carrier = NextCarrier(host);
        // The last recipient is kept when no attacker is alive, so dealing resumes from the same
        // point next time.
        _handedTo = Carrier >= 0 ? Carrier : _handedTo;
        _carrierLast = Carrier >= 0 ? host.World.PositionOf(Carrier) : null;
    }

    protected override void TickRound(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);

        TickBomb(host, tick);
        TickWave(host, tick);
        ShowWork(host);
        TallyRisks(host);
    }

    private void TallyRisks(IModeHost host)
    {
        _risks.Clear();
        if (PlantedAt is null || Exploded || Defused) return;
        foreach (var (id, player) in host.Match.Players)
            if (player.IsAlive)
                _risks.Add(new(id, RiskOf(host, id)));
    }

    /// <summary>
    /// While the round is frozen the bomb still follows its carrier; a carrier who is gone, dead or no
    /// longer an attacker gives it up.
    /// </summary>
    protected override void TickFrozen(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (Carrier >= 0
            && (!host.Match.Players.TryGetValue(Carrier, out var player) || !player.IsAlive || player.Team != Attackers))
        {
            Carrier = -1;
            _carrierLast = null;
        }

        Carry(host);
        host.World.ShowCarrier(Carrier);
    }

    protected override void TickRoundOver(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        TickWave(host, tick);
    }

    /// <summary>How much of the blast would reach one player, zero to one; zero if the bomb is not planted
    /// or the player has no position.</summary>
    public float RiskOf(IModeHost host, int slot)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (PlantedAt is not { } bomb || Exploded || Defused) return 0;
        var feet = host.World.PositionOf(slot);
        return feet is null ? 0f : BombDamage.Share(EffectiveMetres(bomb, feet.Value), Bomb.BlastMetres);
    }

    /// <summary>How far a player's head is from the bomb: along the wave's walked field once it is ready,
    /// in a straight line before that.</summary>
    private double EffectiveMetres(Vector3d bomb, Vector3d feet)
    {
        // World units are 4096 to the metre; the head is taken 1.2 metres above the feet and the
        // charge 0.4 metres above the plant point.
        var head = feet + new Vector3d(0, 0, 4915.2);
        if (_wave is { IsReady: true } wave) return wave.EffectiveMetres(head);

        var from = bomb + new Vector3d(0, 0, 1638.4);
        return (head - from).Length / WorldScene.UnitsPerMetre;
    }

    /// <summary>How far one pane of glass is from the bomb; a straight line that is blocked well short of
    /// the pane by something the blast cannot pass counts as further away.</summary>
    private double PaneMetres(IModeHost host, Vector3d bomb, Vector3d pane)
    {
        if (_wave is { IsReady: true } wave) return wave.EffectiveMetres(pane);

        var from = bomb + new Vector3d(0, 0, 1638.4);
        var metres = (pane - from).Length / WorldScene.UnitsPerMetre;
        if (host.World.Collision is not { } ray) return metres;
        if (!ray(from, pane, out var hit)) return metres;
        // A hit within 1433.6 units (0.35 metres) of the pane is taken to be the pane itself or
        // its frame, so it does not count as blocking.
        if ((hit.Position - pane).Length <= 1433.6 || GameMaterial.IsBlastTransparent(hit.Material))
            return metres;
        // A blocked straight line counts as a longer path: a pane 10 metres off behind a wall is
        // taken as (10 + 28) × 2.25 = 85.5 metres, usually past the glass reach.
        return (metres + 28) * 2.25;
    }

    private void TickWave(IModeHost host, long tick)
    {
        // The field is built a little each tick under a two-millisecond budget while the fuse
        // burns, so it is usually ready by the blast; once the bomb is gone only Blow finishes it.
        if (_wave is { IsReady: false } vis && PlantedAt is not null && !Exploded && !Defused) vis.Advance(WaveBudget);
        if (_waveFrom < 0 || (_waveYetToReach.Count == 0 && _glassYetToReach.Count == 0)
            || PlantedAt is not { } bomb)
            return;

        // The wave front is the metres travelled since the blast plus one cell, so on the blast
        // tick itself anything within a cell (1.5 metres without a field) is already reached; at
        // 343 metres a second and a 60-tick rate it gains about 5.7 metres a tick.
        var radius = (tick - _waveFrom) * WaveMetresPerSecond / TickRate + (_wave?.CellMetres ?? 1.5);

        // Glass further out than this is never shattered.
        var glassMetres = Bomb.BlastMetres * GlassReachShare;

        // Both lists are walked backwards so removing an entry does not skip the next one.
        for (var g = _glassYetToReach.Count - 1; g >= 0; g--)
        {
            var (entity, at) = _glassYetToReach[g];
            var metres = PaneMetres(host, bomb, at);
            // Panes past the glass reach are dropped at once; nearer ones wait until the front
            // passes them.
            if (metres > glassMetres) { _glassYetToReach.RemoveAt(g); continue; }
            if (metres > radius) continue;
            _glassYetToReach.RemoveAt(g);
            host.World.ShatterGlass(entity, bomb);
        }

        // Whoever the wave reaches takes their share of the blast.
        for (var i = _waveYetToReach.Count - 1; i >= 0; i--)
        {
            var slot = _waveYetToReach[i];
            // Players who died, left or lost their position since the blast are dropped and take
            // no share.
            if (!host.Match.Players.TryGetValue(slot, out var player) || !player.IsAlive
                || host.World.PositionOf(slot) is not { } feet)
            {
                _waveYetToReach.RemoveAt(i);
                continue;
            }

            var metres = EffectiveMetres(bomb, feet);
            if (metres > radius) continue;
            _waveYetToReach.RemoveAt(i);

            var share = BombDamage.Share(metres, Bomb.BlastMetres);
            if (share > 0) host.World.BlastPlayer(slot, share, bomb);
        }

        // Once the wave has carried far enough nobody left can be reached.
        if (radius > Bomb.BlastMetres * 3 * 2.25) _waveYetToReach.Clear();
        if (radius > glassMetres) _glassYetToReach.Clear();
    }

    private void ShowWork(IModeHost host)
    {
        // This is a tick count despite its name: the full number of ticks the current plant or
        // defuse takes.
        var seconds = (int)Ticks(PlantedAt is null ? Bomb.PlantSeconds : Bomb.DefuseSeconds);
        var kind = PlantedAt is null ? ModeWorkKind.Planting : ModeWorkKind.Defusing;
        // The carrier is shown only while the bomb is still to be planted.
        host.World.ShowCarrier(PlantedAt is null && !Exploded && !Defused ? Carrier : -1);
        foreach (var slot in host.Match.Players.Keys)
            if (_holding.TryGetValue(slot, out var n) && n > 0)
                host.World.ShowWork(slot, kind, n, seconds);
            else
                host.World.ShowWork(slot, null, 0, seconds);
    }

    private void TickBomb(IModeHost host, long tick)
    {
        if (Exploded || Defused) return;

        if (PlantedAt is { } bomb)
        {
            // Once the fuse has run out it blows; until then the defenders near it can defuse it.
            if (tick >= BlowsAt) { Blow(host, bomb, tick); return; }
            // The defuse range is in metres, scaled to world units.
            Work(host, Defenders, at => Vector3d.Distance(at, bomb) <= Bomb.DefuseMetres * WorldScene.UnitsPerMetre,
                Bomb.DefuseSeconds, (_, _) =>
                {
                    Defused = true;
                    _holding.Clear();
                });
            return;
        }

        // The bomb is carried, or lies where it was dropped until someone picks it up.
        Carry(host);

        // Planting only counts at a bomb site the map names. On a map with none the round simply times out.
        var sites = (host.Layout?.Points ?? Array.Empty<MpPoint>()).Where(p => p.Kind == MpPointKind.BombSite).ToArray();
        // Only the carrier may plant, and planting uses the world's own planting input rather than
        // the use key.
        Work(host, Attackers, at => SiteAt(sites, at) is not null, Bomb.PlantSeconds, (planter, at) =>
        {
            host.Match.Award(planter, host.Match.Rules.MoneyPlant);
            PlantedAt = at;
            // Without a collision ray there is no field, and distances fall back to straight
            // lines.
            _wave = host.World.Collision is { } hasSight ? new BlastWaveField(hasSight, at, Bomb.BlastMetres * GlassReachShare) : null;
            BombYaw = host.World.YawOf(planter) ?? BombYaw;
            PlantedSite = SiteAt(sites, at)?.Id ?? "?";
            // The fuse is counted in whole ticks, at least one, from the planting tick.
            BlowsAt = tick + (long)Ticks(Bomb.FuseSeconds);
            _holding.Clear();
            Carrier = -1;
            DroppedAt = null;
        }, slot => slot == Carrier, host.World.IsPlanting);
    }

    protected override int? RoundWinner(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (Exploded) { EndReason = RoundEnd.Detonated; return Attackers; }
        if (Defused) { EndReason = RoundEnd.Defused; return Defenders; }

        // With the bomb planted the round only ends early once every defender is down; otherwise it runs on
        // to the blast or the defuse.
        if (PlantedAt is not null && PlayersOn(host, Defenders) > 0 && AliveOn(host, Defenders) == 0)
        {
            EndReason = RoundEnd.Eliminated;
            return Attackers;
        }

        // Once planted, the clock cannot end the round; only the blast, the defuse or the
        // elimination above can.
        if (PlantedAt is not null) return null;

        return base.RoundWinner(host, tick);
    }

    protected override int TimeoutWinner(IModeHost host) => Defenders;

    private void Carry(IModeHost host)
    {
        // The carrier keeps it while alive on the attacking team; otherwise it falls where they last stood.
        if (Carrier >= 0)
        {
            if (host.Match.Players.TryGetValue(Carrier, out var player) && player.IsAlive && player.Team == Attackers)
            {
                _carrierLast = host.World.PositionOf(Carrier) ?? _carrierLast;
                BombYaw = host.World.YawOf(Carrier) ?? BombYaw;
                // A drop the carrier asks for throws it ahead of them.
                if (host.World.TakeBombDrop(Carrier) && _carrierLast is { } dropAt)
                {
                    _droppedBy = Carrier;
                    Let(host, Carrier, dropAt, far: true);
                }

                return;
            }
            else
            {
                // A carrier who died, left or changed team drops it underfoot; the drop is not
                // theirs, so nobody is kept from picking it up.
                _droppedBy = -1;
                if (_carrierLast is { } stood) Let(host, -1, stood, far: false);
                else Carrier = -1;
            }
        }

        if (DroppedAt is { } resting)
        {
            // While thrown, the resting point follows the bomb in flight so pickups are measured
            // from where it is now.
            if (BombFlies && host.World.ThrownBombAt is { } thrown)
                DroppedAt = resting = thrown;
            var pickUp = Bomb.PickUpMetres * WorldScene.UnitsPerMetre;
            // Players are checked in slot order so the lowest eligible slot picks it up when
            // several stand within reach.
            foreach (var (slot, player) in host.Match.Players.OrderBy(p => p.Key))
            {
                var at = player.Team == Attackers && player.IsAlive ? host.World.PositionOf(slot) : null;
                var assmod = at is not null && Vector3d.Distance(at.Value, resting) <= pickUp;
                // The player who dropped it cannot pick it up again until they have stepped out of
                // reach once; until then they stay marked as the dropper.
                if (slot == _droppedBy) { _droppedBy = assmod ? slot : -1; continue; }
                if (assmod && at is { } keptIt)
                {
                    _droppedBy = -1;
                    Carrier = slot;
                    DroppedAt = null;
                    if (BombFlies) { host.World.TakeThrownBomb(); BombFlies = false; }
                    _carrierLast = keptIt;
                    return;
                }
            }

            return;
        }

        // Only reached when nobody carries it and it lies nowhere, so it is dealt again to the
        // next living attacker.
        Carrier = NextCarrier(host);
        _handedTo = Carrier >= 0 ? Carrier : _handedTo;
        _carrierLast = Carrier >= 0 ? host.World.PositionOf(Carrier) : null;
    }

    /// <summary>
    /// Lets go of the bomb: the world is asked to throw it, and where it cannot the bomb comes to rest
    /// underfoot, or a little ahead for a drop the carrier asked for.
    /// </summary>
    private void Let(IModeHost host, int slot, Vector3d stood, bool far)
    {
        Carrier = -1;
        _carrierLast = null;

        BombFlies = host.World.ThrowBomb(slot, stood, BombYaw, far);
        if (BombFlies && host.World.ThrownBombAt is { } at)
        {
            DroppedAt = at;
            return;
        }

        // When the world cannot throw it, it rests at the carrier's feet, or DropAheadMetres ahead
        // along the yaw for an asked-for drop.
        BombFlies = false;
        var ahead = far ? Bomb.DropAheadMetres * WorldScene.UnitsPerMetre : 0;
        DroppedAt = new Vector3d(stood.X + Math.Sin(BombYaw) * ahead, stood.Y + Math.Cos(BombYaw) * ahead, stood.Z);
    }

    /// <summary>The living attacker with the next slot after the one it was last handed to, wrapping round
    /// to the lowest; -1 when no attacker is alive.</summary>
    private int NextCarrier(IModeHost host)
    {
        var order = host.Match.Players.Where(p => p.Value.Team == Attackers && p.Value.IsAlive).Select(p => p.Key).Order().ToArray();
        if (order.Length == 0) return -1;

        // Dealing rotates: with attackers 2, 5 and 7 and the last handed to 5, it goes to 7; after
        // 7 it wraps to 2.
        foreach (var slot in order)
            if (slot > _handedTo) return slot;
        return order[0];
    }

    /// <summary>
    /// Advances everyone on <paramref name="team"/> who is alive, allowed by <paramref name="may"/>, holding
    /// the action (<paramref name="holding"/>, by default the use key) and standing where
    /// <paramref name="at"/> accepts; anyone else loses their progress. The first to hold on for
    /// <paramref name="seconds"/> finishes the work through <paramref name="done"/>.
    /// </summary>
    private void Work(
        IModeHost host,
        int team,
        Func<Vector3d, bool> at,
        double seconds,
        Action<int, Vector3d> done,
        Func<int, bool>? may = null,
        Func<int, bool>? holding = null)
    {
        holding ??= host.World.IsUsing;
        foreach (var (slot, player) in host.Match.Players)
        {
            // Anyone who fails a check loses all their progress, so letting go or stepping out
            // even for one tick starts the count again.
            if (player.Team != team || !player.IsAlive || may is not null && !may(slot)
                || !holding(slot) || host.World.PositionOf(slot) is not { } spot || !at(spot))
            {
                _holding.Remove(slot);
                continue;
            }

            var n = _holding.GetValueOrDefault(slot) + 1;
            _holding[slot] = n;
            // Only the first player in the dictionary's order to reach the full count finishes;
            // later players are not advanced that tick.
            if (n < Ticks(seconds)) continue;
            done(slot, spot);
            return;
        }
    }

    private void Blow(IModeHost host, Vector3d bomb, long tick)
    {
        Exploded = true;
        // The wave's field is finished at once, whatever it costs.
        _wave?.Advance(TimeSpan.MaxValue);
        // Players are left out here because the wave hurts them as it reaches them, in TickWave.
        host.World.BlastSparingPlayers(bomb, Bomb.BlastMetres * WorldScene.UnitsPerMetre);
        _waveFrom = tick;

        _waveYetToReach.Clear();
        foreach (var (slot, player) in host.Match.Players)
            if (player.IsAlive) _waveYetToReach.Add(slot);

        _glassYetToReach.Clear();
        _glassYetToReach.AddRange(host.World.GlassNear(bomb,
            Bomb.BlastMetres * GlassReachShare * WorldScene.UnitsPerMetre));

        // The wave takes its first step on the tick the bomb goes off.
        TickWave(host, tick);
    }

    private static MpPoint? SiteAt(MpPoint[] sites, Vector3d at) =>
        sites.FirstOrDefault(s => Vector3d.Distance(new(s.Position[0], s.Position[1], s.Position[2]), at) <= s.Radius);

    /// <summary>How many ticks make up the given seconds, at least one.</summary>
    private double Ticks(double seconds) => Math.Max(1, Math.Ceiling(seconds * TickRate));

    /// <summary>
    /// Metres the blast wave advances per second.
    /// </summary>
    public const double WaveMetresPerSecond = 343;

    /// <summary>How much wall-clock time the wave's field may take to build on each tick.</summary>
    private static readonly TimeSpan WaveBudget = TimeSpan.FromMilliseconds(2);
}
