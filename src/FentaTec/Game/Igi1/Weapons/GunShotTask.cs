using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// The bullet task — <c>CxGunShotTask</c>.
///
/// <para><b>Fifteen rounds</b>, <c>CxArrayList ammoArray(15)</c>. Fire beyond
/// that is dropped, so a long burst never grows an unbounded live set.</para>
///
/// <para>One round marches at a time, up to ten records collect while it
/// flies, then all of them are filed together.</para>
/// </summary>
public sealed class GunShotTask
{
    public const int Capacity = 15;
    public const int RecordCapacity = 10;

    /// <summary><c>CxGunShotTask::stepOff</c> — 1024 × 0.02f.</summary>
    public const float StepOffUnits = 1024f * 0.02f;

    public const int TracerCapacity = 5;

    /// <summary>Raised for every tracer segment filed, before the capacity check.</summary>
    public static Action<GunShotTask, GunShotTracer>? TracerFiled { get; set; }

    /// <summary>
    /// Raised for every cast with the segment, the distance left and the
    /// contact, or null on a miss.
    /// </summary>
    public static Action<GunShotRound, Vector3d, Vector3d, float, GunShotContact?>? PassCast { get; set; }

    public IReadOnlyList<GunShotRound> Rounds => _rounds;
    public IReadOnlyList<GunShotTracer> Tracers => _tracers;

    /// <summary>
    /// <c>totalShotNumber</c>, counted on this side of the relegation — a
    /// round dropped at capacity still counted as fired.
    /// </summary>
    public int Fired { get; private set; }

    /// <summary>
    /// <c>CxGunShotTask::ShootGunShot</c> — queues one round at the muzzle.
    /// False where the task is already full.
    /// </summary>
    /// <remarks>
    /// Origin and direction stay stored once, at the muzzle.
    /// </remarks>
    public bool Queue(WeaponType weapon, Vector3d origin, Vector3f direction, float probability, object? shooter)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // The count rises before the capacity check, so a dropped round is still counted as fired.
        Fired++;

        // At capacity the round is dropped.
        if (_rounds.Count >= Capacity)
            return false;

        _rounds.Add(new GunShotRound
        {
            Weapon = weapon,
            Position = origin,
            Origin = origin,
            Direction = direction,

            // The weapon's range scaled by 4096 world units.
            Remaining = (float)(weapon.EffectiveRange * 4096.0),
            DamageFactor = weapon.DamageFactor,
            PenetrationPower = weapon.PenetrationPower,
            Probability = probability,
            Shooter = shooter,
        });
        return true;
    }

    /// <summary>
    /// The per-frame walk — marches every queued round, then ages the
    /// tracers.
    /// </summary>
    public void Tick(int now, IgiRandom random, IGunShotWorld world, GunShotSoundWindows sounds)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(sounds);

        // Rounds march in queue order and share one record list and one tracer countdown, so the
        // order of the rounds changes which tracers get filed.
        foreach (GunShotRound round in _rounds)
            March(round, now, random, world, sounds);

        // RemoveHelp — one sweep after the whole array landed.
        _rounds.Clear();
        AgeTracers();
    }

    /// <summary>
    /// <c>DrawGunShotArray</c>, idle segment only: drops expired tracers and
    /// ages the rest.
    /// </summary>
    public void AgeTracers()
    {
        // Removal comes before the decrement, so a tracer filed with a life of 30 lasts 31 calls
        // before it is dropped.
        _tracers.RemoveAll(tracer => tracer.Life == 0);
        foreach (GunShotTracer tracer in _tracers) tracer.Life -= 1;
    }

    private void March(GunShotRound round, int now, IgiRandom random, IGunShotWorld world, GunShotSoundWindows sounds)
    {
        _records.Clear();

        // Set where a cast came back with an exit crossing only; the next
        // entry then ends the round.
        bool exitOnly = false;

        float remaining = round.Remaining;
        Vector3f direction = round.Direction;
        Vector3d point = round.Position;

        // Only tracer ammunition files tracer segments.
        AmmoType? tracerAmmo = world.AmmunitionOf(round.Weapon) is { DrawsTracer: true } shot ? shot : null;

        // The tracer's running distance — one copy per round.
        float drawn = 0f;

        while (remaining > 0f)
        {
            bool penetrated = false;

            float dx = direction.X * remaining;
            float dy = direction.Y * remaining;
            float dz = direction.Z * remaining;

            Vector3d start = point;
            Vector3d end = new(dx + start.X, dy + start.Y, dz + start.Z);

            bool hit = world.Cast(round, start, end, out GunShotContact contact);

            // Observer hook: the contact, or null on a miss.
            PassCast?.Invoke(round, start, end, remaining, hit ? contact : null);

            if (!hit) // a miss ends the round
            {
                remaining = 0f;
                round.Penetrated = penetrated;

                FileTracer(tracerAmmo, round, start, end, penetrated, ref drawn);
                break;
            }

            Vector3f segment = new((float)(end.X - start.X), (float)(end.Y - start.Y), (float)(end.Z - start.Z));
            GameMaterial? entry = contact.Entry;

            if (entry is null)
            {
                // No entered material: file the exit effect, if any, and end
                // the round at the next entry.
                if (contact.Exit is { } resting)
                {
                    // At record capacity the exit record is dropped, but the round is still marked
                    // to end at the next entry.
                    if (_records.Count < RecordCapacity) _records.Add(new GunShotRecord(contact, resting.Exit, true, segment, false));
                    exitOnly = true;
                }
            }
            else
            {
                if (contact.HasObject)
                    world.Strike(round, in contact, segment);

                // The ears take the impact whatever the surface later does
                // with the round.
                if (sounds.ImpactOpen(now))
                {
                    int i = (int)random.NextBounded(6);
                    // When the material has fewer than six sounds, a pick past the end plays the
                    // empty name instead of throwing.
                    string sound = i < entry.BulletSounds.Count ? entry.BulletSounds[i] : "";
                    world.PlaySound(sound, contact.Position);

                    // A ricochet sound can follow the impact sound here even when the round does
                    // not glance. It has its own window, so this can close that window before the
                    // glance check further down.
                    if (sounds.TryRicochet(now, random) is { } ricochet)
                        world.PlaySound(ricochet, contact.Position);

                    sounds.CloseImpact(now, random);
                }

                if (exitOnly)
                {
                    // The round ends here with no glance.
                    remaining = 0f;
                    // The flag is cleared so that an entry on a later cast is not ended by it as
                    // well.
                    exitOnly = false;
                }
                else if (TryGlance(round, entry, in contact, remaining, ref direction, dx, dy, dz, random))
                {
                    // Also sound-gated — a gated ricochet still deflects.
                    if (sounds.TryRicochet(now, random) is { } ricochet)
                        world.PlaySound(ricochet, contact.Position);
                }
                else
                {
                    double k = round.PenetrationPower - (double)entry.BulletResistance;
                    // The difference k decides penetration. When k is exactly zero there is a 60
                    // percent chance of going through; otherwise the round goes through only when
                    // k is at least one. For example, power 3 against resistance 2.5 gives k =
                    // 0.5, so the round stops.
                    bool through = k == 0.0 ? random.NextDouble() < 0.6 : k >= 1.0;
                    if (through) penetrated = true;

                    // The round flies on only where it penetrated an object.
                    if (!through || !contact.HasObject)
                        remaining = 0f;
                }

                if (_records.Count < RecordCapacity && !string.IsNullOrEmpty(entry.Entry.EntryTexture))
                    _records.Add(new GunShotRecord(contact, entry.Entry, false, ReflectedSegment(contact.Normal, dx, dy, dz), false));
            }

            // --- the next segment --------------------------------------------
            remaining = (float)(remaining - contact.Distance);

            double stepY = direction.Y * StepOffUnits;
            double stepZ = direction.Z * StepOffUnits;
            // The next cast starts about 20.48 units past the contact along the current direction,
            // so it does not hit the same face again. The X step uses the literal 20.48f while Y
            // and Z use StepOffUnits; both equal 1024 × 0.02.
            point = new Vector3d(direction.X * 20.48f + contact.Position.X, stepY + contact.Position.Y, stepZ + contact.Position.Z);

            round.Penetrated = penetrated;
            FileTracer(tracerAmmo, round, start, contact.Position, penetrated, ref drawn);
        }

        round.Position = point;
        round.Direction = direction;
        round.Remaining = remaining;

        // File the collected effects.
        for (int i = 0; i < _records.Count; i++)
        {
            GunShotRecord record = _records[i];

            // Deflected: no record is an entry. Otherwise every record but the
            // last is; the last only where its normal does not point along
            // the segment (a dot product not above zero).
            bool isEntry;
            // Deflected is read after the march ends, so a glance anywhere in the flight marks
            // every record of the round as not an entry.
            if (round.Deflected) isEntry = false;
            else if (i < _records.Count - 1) isEntry = true;
            else
            {
                Vector3f normal = record.Contact.Normal;
                Vector3f vector = record.Vector;
                // A positive dot product means the stored segment points along the normal. The
                // last record is then an exit rather than an entry.
                isEntry = !(normal.X * vector.X + normal.Y * vector.Y + normal.Z * vector.Z > 0f);
            }

            world.Effect(round, record with { IsEntry = isEntry });
        }

        _records.Clear();
    }

    /// <summary>
    /// <c>DrawGunShotArray</c>, the tracer branch — files one tracer segment
    /// from <paramref name="start"/> to <paramref name="end"/> and advances
    /// the round's drawn distance.
    /// </summary>
    private void FileTracer(AmmoType? ammunition, GunShotRound round, Vector3d start, Vector3d end, bool penetrated, ref float drawnDistance)
    {
        if (ammunition is null)
            return; // no tracer on this ammunition

        // Skips while the countdown runs, unless the round deflected or
        // penetrated.
        if (_tracerCountdown > 0 && !round.Deflected && !penetrated)
        {
            _tracerCountdown--;
            return;
        }

        float dextraX = (float)(start.X - end.X);
        float dextraY = (float)(start.Y - end.Y);
        double dextraZ = start.Z - end.Z;
        double length = Math.Sqrt((double)dextraX * dextraX + (double)dextraY * dextraY + dextraZ * dextraZ);

        // The negated test also rejects NaN lengths along with zero. A rejected segment neither
        // resets the countdown nor advances the drawn distance.
        if (!(length > 0))
            return;

        _tracerCountdown = RecordCapacity;

        float total = (float)(length + drawnDistance);

        GunShotTracer tracer = new()
        {
            Start = start,
            End = end,
            StartDistance = drawnDistance,
            EndDistance = total,
            Range = round.Remaining,
            Ammunition = ammunition,
            Shooter = round.Shooter,
            Life = 30,
        };

        TracerFiled?.Invoke(this, tracer);

        // At tracer capacity the segment is not stored, but observers have already seen it and the
        // drawn distance still advances.
        if (_tracers.Count < TracerCapacity)
            _tracers.Add(tracer);

        drawnDistance = total;
    }

    // GetGunShotForRayRicochet
    private static bool TryGlance(
        GunShotRound round, GameMaterial entered, in GunShotContact contact, float remaining,
        ref Vector3f direction, float dx, float dy, float dz, IgiRandom random)
    {
        // The segment, inverted.
        var entrant = new Vector3f(-dx, -dy, -dz);
        float angle = AngleBetween(entrant, contact.Normal);

        // A ricochet angle of zero means the material never glances. Otherwise the chance rises
        // linearly as the impact grows shallower. For example, with a 30 degree limit and 80
        // degrees between the inverted segment and the normal, the chance is (30 − 10) / 30, about
        // 0.67. Near head-on it goes negative, so the round never glances.
        float chance = entered.RicochetAngleDegrees == 0f ? 0f
            : (float)((entered.RicochetAngleDegrees * (double)(MathF.PI / 180f) - ((double)(MathF.PI / 2f) - angle))
                      / (entered.RicochetAngleDegrees * (double)(MathF.PI / 180f)));

        // A round already deflected once does not ricochet again.
        if (round.Deflected || !(random.NextDouble() < chance))
            return false;

        // GetGunShotForRayRicochetHit.
        Vector3f unit = Normalized(contact.Normal);
        float cosine = (float)(Math.Cos(angle) * remaining);
        float x = cosine * unit.X;
        float y = cosine * unit.Y;
        float z = cosine * unit.Z;

        // The new direction is the inverted segment reflected using the normal component scaled by
        // remaining, so it depends only on the direction and not on the length.
        direction = Normalized(new Vector3f(x - entrant.X + x, y - entrant.Y + y, z - entrant.Z + z));
        round.Deflected = true;
        return true;
    }

    /// <summary>
    /// The last segment, inverted and mirrored about the face normal, in
    /// single precision.
    /// </summary>
    private static Vector3f ReflectedSegment(Vector3f faceNormal, float dx, float dy, float dz)
    {
        var unit = Normalized(faceNormal);
        float xx = -dx, yy = -dy, zz = -dz;
        float d = (float)(zz * unit.Z + yy * unit.Y + xx * unit.X);
        return new Vector3f(d * unit.X + d * unit.X - xx, d * unit.Y + d * unit.Y - yy, d * unit.Z + d * unit.Z - zz);
    }

    // The angle between two vectors — acos of the normalised dot product.
    private static float AngleBetween(Vector3f a, Vector3f b)
    {
        double la = Math.Sqrt((double)a.X * a.X + (double)a.Y * a.Y + (double)a.Z * a.Z);
        double lb = Math.Sqrt((double)b.X * b.X + (double)b.Y * b.Y + (double)b.Z * b.Z);
        // A zero-length vector gives an angle of zero instead of NaN. The clamp keeps rounding
        // error out of the Acos domain.
        if (la <= 0 || lb <= 0) return 0f;
        return (float)Math.Acos(Math.Clamp(((double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z) / (la * lb), -1.0, 1.0));
    }

    private static Vector3f Normalized(Vector3f v)
    {
        // The zero vector is returned unchanged to avoid dividing by zero.
        if (v.X == 0 && v.Y == 0 && v.Z == 0) return v;
        float scale = (float)(1.0 / Math.Sqrt((double)(v.X * v.X + v.Y * v.Y + v.Z * v.Z)));
        return new Vector3f(v.X * scale, v.Y * scale, v.Z * scale);
    }

    private readonly List<GunShotRound> _rounds = new(Capacity);
    private readonly List<GunShotRecord> _records = new(RecordCapacity);
    private readonly List<GunShotTracer> _tracers = new(TracerCapacity);

    /// <summary>
    /// <c>DrawGunShotArray</c>'s static <c>tracerPlayCountDown</c>, wrapped at
    /// ten. Initialised to ten.
    /// </summary>
    private int _tracerCountdown = RecordCapacity;
}
