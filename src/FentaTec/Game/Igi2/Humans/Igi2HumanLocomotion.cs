using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

public abstract partial class Igi2Human
{
    private const float Pi = 3.1415927f;

    /// <summary>
    /// Ten degrees per turn-room step.
    /// </summary>
    private const float TurnRoomStep = 0.17453294f;
    /// <summary>
    /// The turn-room trace's line count. It allows 36 front and rear pairs, enough for a full turn
    /// at ten degrees a step.
    /// </summary>
    private const int MaxTurnRoomLines = 72;

    /// <summary>
    /// The steepest a struck surface's normal may be and still count as a wall when
    /// checking whether a turn fits: a wall's normal lies closer to level than this.
    /// </summary>
    private const float TurnRoomSteepest = 0.5f;

    /// <summary>
    /// How hard a refused turn pushes the body away from the walls it struck.
    /// </summary>
    private const float TurnRoomPush = 81.92f;

    /// <summary>
    /// How far ahead of the body a turn is checked.
    /// </summary>
    private const float TurnRoomAhead = 2048f;

    /// <summary>How far behind it a turn is checked.</summary>
    private const float TurnRoomBehind = -819.2f;

    /// <summary>How far out to either side it is checked.</summary>
    private const float TurnRoomSide = 204.8f;

    /// <summary>
    /// How high above the feet a turn is checked.
    /// </summary>
    private const float TurnRoomHeight = 819.2f;

    protected const uint WallSignal = 4u;
    /// <summary>
    /// Group mask for the turn-room traces. It is passed to TraceLines as given.
    /// </summary>
    private const uint SweepGroups = 402653186u;

    /// <summary>
    /// The radius of the ring of lines swept around the body.
    /// </summary>
    private const float RingReach = 409.6f;

    /// <summary>
    /// Where the overhead sweep starts above the feet.
    /// </summary>
    private const double CeilingStart = 409.6000061035156;

    /// <summary>
    /// How far up the overhead sweep looks for a ceiling.
    /// </summary>
    private const double CeilingReach = 10240d;

    /// <summary>
    /// How near two walls' normals may be before they count as the same wall.
    /// </summary>
    private const float SameWall = 0.9f;

    /// <summary>
    /// The gap between two facing walls too narrow to carry a body through.
    /// </summary>
    private const float NarrowGap = 2048f;

    /// <summary>
    /// The most lines the sweep traces in one go.
    /// </summary>
    private const int MaxSweepLines = 28;

    private readonly WorldLineTrace _turnRoom = new(MaxTurnRoomLines)
    {
        Mesh = 1,
        Includes = owner => !IsSweptThrough(owner),
    };

    private readonly WorldLineTrace _sweep = new(28)
    {
        Mesh = 1,
        Includes = owner => !IsSweptThrough(owner),
    };

    /// <summary>
    /// Turns the body by the look channel, or rides it with what it is attached to,
    /// and rebuilds its orientation. A body lying flat only turns where there is room.
    /// </summary>
    public void UpdateBody()
    {
        var parent = AttachParent;
        if (parent is not null)
        {
            // A ridden body takes all three angles from the parent, and its ideal heading follows
            // so that the parent's turn sticks.
            var (alpha, beta, gamma) = FentaTec.Game.Igi2.World.Igi2Pose.Angles(RiddenOrientation(parent));
            Alpha = alpha;
            Beta = beta;
            Gamma = gamma;
            IdealGamma = gamma;
            BuildOrientation(false);
            return;
        }

        // A locked orientation reads no look input. A NaN look is ignored.
        float look = IsLockOrientation ? 0f : Channels[Igi2HumanChannel.LookX];
        bool turned = false;
        if (look != 0f && !float.IsNaN(look))
        {
            turned = true;
            Vector3d unused = default;
            // A turn on a platform first reads the platform's heading into Gamma and IdealGamma,
            // and the turn is added on top.
            UpdatePlatformMovement(ref unused, false, true);
        }

        // Pitch and roll are cleared. Only a lying or dead body is tilted, in BuildOrientation.
        Alpha = 0f;
        Beta = 0f;
        // The look channel is scaled by π and the field of view, and negated so that a positive
        // look turns one way.
        X87Single turn = -((X87Single)look * (X87Single)Pi) * (X87Single)View.FieldOfView;
        if (turn.Value != 0d && Pose == Igi2HumanPose.LyingFlat)
            turn = CheckTurnRoom(turn);
        X87Single heading = turn + (X87Single)IdealGamma;
        IdealGamma = heading.F;
        TurningSpeed = turn.F;
        Gamma = IdealGamma;
        BuildOrientation(turned);
    }

    private void BuildOrientation(bool turnsOnPlatform)
    {
        float[] o = EngineEuler.Rotation(Alpha, Beta, Gamma);
        // A dead or lying body is tilted onto the averaged ground normal.
        if (IsDead || Pose == Igi2HumanPose.LyingFlat)
            TiltOntoGround(o);
        Orientation = new Matrix3f(o[0], o[1], o[2], o[3], o[4], o[5], o[6], o[7], o[8]);
        // After a turn on a platform, the new relative heading is stored so the platform carry
        // does not undo it.
        if (turnsOnPlatform)
            UpdatePlatformPosition(false, true);
    }

    /// <summary>
    /// Tilts a lying or dead body onto the averaged ground normal.
    /// </summary>
    private void TiltOntoGround(float[] o)
    {
        var normal = AveragedGroundNormal;
        float side = ((X87Single)normal.Z * (X87Single)o[6] + (X87Single)normal.Y * (X87Single)o[3] + (X87Single)o[0] * (X87Single)normal.X).F;
        X87Single ahead = (X87Single)normal.Z * (X87Single)o[7] + (X87Single)normal.Y * (X87Single)o[4] + (X87Single)o[1] * (X87Single)normal.X;
        X87Single up = (X87Single)normal.Z * (X87Single)o[8] + (X87Single)normal.Y * (X87Single)o[5] + (X87Single)normal.X * (X87Single)o[2];
        // A normal lying flat in the body's horizontal plane gives no tilt, and the frame stays as
        // it was.
        if (up.Value == 0d) return;

        X87Single inverse = (X87Single)1f / up;
        // Roll and pitch are the angles whose tangents are the normal's side and forward parts
        // over its up part.
        float roll = X87Single.Atan2((X87Single)side * inverse, (X87Single)1d).F;
        float[] tilt = EngineEuler.Rotation((-X87Single.Atan2(ahead * inverse, (X87Single)1d)).F, roll, 0f);
        var tilted = new float[9];
        for (int k = 0; k < 3; k++)
        {
            tilted[k] = ((X87Single)tilt[6 + k] * (X87Single)o[2] + (X87Single)tilt[3 + k] * (X87Single)o[1] + (X87Single)tilt[k] * (X87Single)o[0]).F;
            tilted[3 + k] = ((X87Single)tilt[3 + k] * (X87Single)o[4] + (X87Single)tilt[k] * (X87Single)o[3] + (X87Single)tilt[6 + k] * (X87Single)o[5]).F;
            tilted[6 + k] = ((X87Single)tilt[6 + k] * (X87Single)o[8] + (X87Single)tilt[k] * (X87Single)o[6] + (X87Single)tilt[3 + k] * (X87Single)o[7]).F;
        }
        tilted.CopyTo(o, 0);
    }

    /// <summary>
    /// Lets a turn through only where it does not carry the body into a wall. A
    /// refused turn, unless walls close in on both sides, pushes the body away from
    /// the walls it struck.
    /// </summary>
    private X87Single CheckTurnRoom(X87Single turn)
    {
        // The check points trail the turn: the front point on the side away from it and the rear
        // point on the side towards it.
        float side = turn.Value < 0d ? -1f : 1f;
        var front = new Vector3f(((X87Single)(-TurnRoomSide) * (X87Single)side).F, TurnRoomAhead, TurnRoomHeight);
        var rear = new Vector3f(((X87Single)side * (X87Single)TurnRoomSide).F, TurnRoomBehind, TurnRoomHeight);

        if (IsGammaRotationAllowed(Orientation, Position, front, rear, turn.F,
            out int hitBits, out var normal))
            return turn;

        bool frontAndBack = (hitBits & 1) != 0 && (hitBits & 2) != 0;
        bool leftAndRight = (hitBits & 4) != 0 && (hitBits & 8) != 0;
        if (!frontAndBack && !leftAndRight)
        {
            // The push grows with the size of the refused turn and acts along the walls' average
            // normal.
            X87Single size = X87Single.Abs(turn);
            DeltaTranslation = new Vector3f(
                (size * (X87Single)normal.X * (X87Single)TurnRoomPush + (X87Single)DeltaTranslation.X).F,
                (size * (X87Single)normal.Y * (X87Single)TurnRoomPush + (X87Single)DeltaTranslation.Y).F,
                (size * (X87Single)normal.Z * (X87Single)TurnRoomPush + (X87Single)DeltaTranslation.Z).F);
        }
        // A refused turn does not turn at all this tick.
        return (X87Single)0f;
    }

    /// <summary>
    /// Traces the front and rear points of the body through the turn, step by step,
    /// and reports whether any wall is in the way, on which sides it struck, and the
    /// average of the struck walls' normals.
    /// </summary>
    private bool IsGammaRotationAllowed(
        Matrix3f o, Vector3d centre, Vector3f front, Vector3f rear, float gamma,
        out int hitBits, out Vector3f averageNormal)
    {
        hitBits = 0;
        averageNormal = default;
        bool fits = true;
        int blockers = 0;
        X87Single sign = (X87Single)1f;
        X87Single height = (X87Single)front.Z;
        // Every line starts at the body's centre column, raised by the check height along its up
        // axis.
        var start = new Vector3d(
            (((X87Single)o.M11 + (X87Single)o.M12) * (X87Single)0d + height * (X87Single)o.M13 + (X87Single)centre.X).Value,
            (((X87Single)o.M21 + (X87Single)o.M22) * (X87Single)0d + height * (X87Single)o.M23 + (X87Single)centre.Y).Value,
            (((X87Single)o.M31 + (X87Single)o.M32) * (X87Single)0d + height * (X87Single)o.M33 + (X87Single)centre.Z).Value);

        X87Single remaining = (X87Single)gamma;
        if (remaining.Value < 0d)
        {
            sign = (X87Single)(-1f);
            remaining = -remaining;
        }

        X87Single total = (X87Single)0f;
        int count = 0;
        // The turn is cut into steps of at most ten degrees. Each step traces one line to the
        // front point and one to the rear point.
        while (remaining.Value != 0d)
        {
            if (remaining.Value <= TurnRoomStep)
            {
                total += remaining;
                remaining = (X87Single)0f;
            }
            else
            {
                total += (X87Single)TurnRoomStep;
                remaining -= (X87Single)TurnRoomStep;
            }

            // Stops before the trace would overflow. Turns past 360 degrees are checked only up to
            // there.
            if (count >= MaxTurnRoomLines - 1) break;
            X87Single sin = X87Single.Sin(sign * total);
            X87Single cos = X87Single.Cos(sign * total);
            _turnRoom.Starts[count] = start;
            _turnRoom.Ends[count] = Carried(o, centre, front, sin, cos);
            _turnRoom.Starts[count + 1] = start;
            _turnRoom.Ends[count + 1] = Carried(o, centre, rear, sin, cos);
            count += 2;
        }
        _turnRoom.Count = count;
        _turnRoom.Evaluator = this;

        Surroundings.Collision.TraceLines(_turnRoom, SweepGroups);

        // A zero turn traces nothing and always fits.
        if (count <= 0) return true;

        X87Single sumX = (X87Single)0f;
        X87Single sumY = (X87Single)0f;
        X87Single sumZ = (X87Single)0f;
        for (int k = 0; k < count; k++)
        {
            var trace = _turnRoom.Intersections[k];
            if (!trace.IsHit) continue;

            if (Math.Abs(trace.Normal.Z) >= TurnRoomSteepest) continue; // floor, not a wall

            fits = false;
            float dx = ((X87Single)trace.Position.X - (X87Single)centre.X).F;
            float dy = ((X87Single)trace.Position.Y - (X87Single)centre.Y).F;
            float dz = ((X87Single)trace.Position.Z - (X87Single)centre.Z).F;
            X87Single across = (X87Single)dy * (X87Single)o.M21 + (X87Single)dz * (X87Single)o.M31 + (X87Single)dx * (X87Single)o.M11;
            X87Single ahead = (X87Single)dy * (X87Single)o.M22 + (X87Single)dx * (X87Single)o.M12 + (X87Single)dz * (X87Single)o.M32;
            // Bit 1 is ahead and bit 2 behind, from where the hit lies in the body's frame. Bits 4
            // and 8 are the right and left sides.
            hitBits |= ahead.Value < 0d ? 2 : 1;
            hitBits |= across.Value < 0d ? 8 : 4;
            blockers++;

            var n = trace.Normal;
            if (n.X != 0f || n.Y != 0f || n.Z != 0f)
            {
                X87Single inverse = (X87Single)1f / X87Single.Sqrt((X87Single)n.Z * (X87Single)n.Z
                    + (X87Single)n.Y * (X87Single)n.Y + (X87Single)n.X * (X87Single)n.X);
                n = new Vector3f(((X87Single)n.X * inverse).F, ((X87Single)n.Y * inverse).F, ((X87Single)n.Z * inverse).F);
                trace.Normal = n;
            }

            sumX += (X87Single)n.X;
            sumY += (X87Single)n.Y;
            sumZ = (X87Single)n.Z + sumZ;
        }

        averageNormal = new Vector3f(sumX.F, sumY.F, sumZ.F);
        // With no blockers the average stays zero.
        if (blockers != 0)
        {
            X87Single average = (X87Single)1d / (X87Single)(double)blockers;
            averageNormal = new Vector3f((average * sumX).F, (average * sumY).F, (average * sumZ).F);
        }
        return fits;
    }

    /// <summary>
    /// The point carried around the body's own centre column by a turn's sine and
    /// cosine, then into the world.
    /// </summary>
    private static Vector3d Carried(
        Matrix3f o, Vector3d centre, Vector3f point, X87Single sin, X87Single cos)
    {
        // The zero-weighted terms add nothing. The point turns about the body's up axis and keeps
        // its height.
        X87Single flat = (X87Single)point.Z * (X87Single)0d;
        X87Single x = -sin * (X87Single)point.Y + cos * (X87Single)point.X + flat;
        X87Single y = cos * (X87Single)point.Y + sin * (X87Single)point.X + flat;
        X87Single z = ((X87Single)point.X + (X87Single)point.Y) * (X87Single)0d + (X87Single)point.Z;

        X87Single dx = z * (X87Single)o.M13 + y * (X87Single)o.M12 + x * (X87Single)o.M11;
        X87Single dy = x * (X87Single)o.M21 + z * (X87Single)o.M23 + y * (X87Single)o.M22;
        X87Single dz = x * (X87Single)o.M31 + z * (X87Single)o.M33 + y * (X87Single)o.M32;

        return new Vector3d(
            (dx + (X87Single)centre.X).Value,
            (dy + (X87Single)centre.Y).Value,
            (dz + (X87Single)centre.Z).Value);
    }

    /// <summary>
    /// Whether the body fits where it stands: the object collision run in place
    /// raises no wall signal. The locomotion flags are left as they were.
    /// </summary>
    public bool FitsWhereItStands()
    {
        // Object collision raises flags as a side effect. Saving and putting them back keeps this
        // test from changing locomotion.
        var before = Locomotion.Flags;
        var at = Position;
        ObjectCollision(Position, ref at, out _);
        bool walled = (Locomotion.Flags & WallSignal) != 0u;
        Locomotion.Flags = before;
        return !walled;
    }

    /// <summary>
    /// Whether the struck walls close the body in: one facing the first wall, or
    /// two facing each other across too narrow a gap.
    /// </summary>
    private bool IsCornered(ReadOnlySpan<int> walls, ReadOnlySpan<float> normals)
    {
        // The first wall is compared with each later one through their normals. The normals array
        // holds three floats per wall, in the same order as walls.
        var centre = _sweep.Intersections[walls[0]].Position;

        for (int i = 1; i < walls.Length; i++)
        {
            X87Single dot = (X87Single)normals[2] * (X87Single)normals[3 * i + 2]
                + (X87Single)normals[0] * (X87Single)normals[3 * i]
                + (X87Single)normals[1] * (X87Single)normals[3 * i + 1];

            if (dot.Value < SameWall)
            {
                // Walls neither alike nor facing each other (0 ≤ dot < 0.9) make a corner right
                // away.
                if (!(dot.Value < 0d)) return true;

                var far = _sweep.Intersections[walls[i]].Position;
                float overX = ((X87Single)centre.X - (X87Single)far.X).F;
                float overY = ((X87Single)centre.Y - (X87Single)far.Y).F;
                X87Single overZ = (X87Single)centre.Z - (X87Single)far.Z;
                X87Single gap = X87Single.Sqrt((X87Single)overX * (X87Single)overX
                    + (X87Single)overY * (X87Single)overY + overZ * overZ);

                // Facing walls close the body in only when their hit points are less than
                // NarrowGap apart.
                if (gap.Value < NarrowGap) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Narrows the stances the body may take under a ceiling this far overhead.
    /// </summary>
    private void LimitPostureUnderCeiling(X87Single below)
    {
        double height = below.Value;
        if (Pose == Igi2HumanPose.LyingFlat)
        {
            // For a body lying flat: under 6144 it may neither stand, crouch nor crawl; under
            // 7372.8 it may not stand or crawl; otherwise it may not crawl.
            AllowedStance = AllowedStance
                & (height < 6144d ? ~(Igi2AllowedStance.Stand | Igi2AllowedStance.Crouch | Igi2AllowedStance.Lie)
                : height < 7372.7998046875 ? ~(Igi2AllowedStance.Stand | Igi2AllowedStance.Lie)
                : ~Igi2AllowedStance.Lie);
            return;
        }

        // Otherwise standing needs 7372.8, and crawling is ruled out under 9420.8.
        if (height < 7372.7998046875)
            AllowedStance &= ~Igi2AllowedStance.Stand;
        if (height < 9420.7998046875)
            AllowedStance &= ~Igi2AllowedStance.Lie;
    }

    /// <summary>
    /// The body's frame levelled: its forward axis laid flat and its up axis
    /// straight up.
    /// </summary>
    private float[] SweepFrame()
    {
        var o = Orientation;
        float ax = o.M12;
        float ay = o.M22;
        X87Single length = X87Single.Sqrt((X87Single)ax * (X87Single)ax + (X87Single)ay * (X87Single)ay);
        // A body looking straight up or down has no flat forward axis, so its frame is used as it
        // is.
        if (!(length.Value > 0d))
            return new[] { o.M11, o.M12, o.M13, o.M21, o.M22, o.M23, o.M31, o.M32, o.M33 };

        X87Single inverse = (X87Single)1f / length;
        X87Single nx = (X87Single)ax * inverse;
        X87Single ny = inverse * (X87Single)ay;
        X87Single nz = inverse * (X87Single)0f;
        X87Single lift = nz * (X87Single)0f;

        // The side axis is the levelled forward axis turned a quarter turn about up.
        float fx = (ny - lift).F;
        float fy = (-(nx - lift)).F;
        X87Single fzExact = nx * (X87Single)0f - ny * (X87Single)0f;
        float fz = fzExact.F;
        X87Single flen = X87Single.Sqrt((X87Single)fx * (X87Single)fx + (X87Single)fy * (X87Single)fy + fzExact * fzExact);
        float sx = fx;
        float sy = fy;
        float sz = fz;
        if (flen.Value != 0d)
        {
            X87Single q = (X87Single)1f / flen;
            sx = ((X87Single)fx * q).F;
            sy = ((X87Single)fy * q).F;
            sz = (q * (X87Single)fz).F;
        }

        return new[]
        {
            sx, nx.F, 0f,
            sy, ny.F, 0f,
            sz, nz.F, 1f,
        };
    }

    private static bool IsSweptThrough(object? owner) => FentaTec.Game.Igi2.Collision.Igi2ObjectCollision.PassesThrough(owner);

    /// <summary>The ticks the character has lived.</summary>
    public int Ticks { get; set; }

    /// <summary>The side the character fights for.</summary>
    public int Team { get; set; }

    /// <summary>Whether the third-person camera is on.</summary>
    public bool IsThirdPerson { get; set; }

    /// <summary>
    /// The colour of a muzzle flash shining on the body, fading over
    /// <see cref="IgnoreLightEffectOnVisibilityTimer"/> ticks.
    /// </summary>
    public Vector3f FlashEffect { get; set; }

    /// <summary>How many more ticks the body stays lit by its own flash.</summary>
    public int IgnoreLightEffectOnVisibilityTimer { get; set; }

    /// <summary>The shots fired so far this mission.</summary>
    public int MissionShots { get; private set; }

    /// <summary>
    /// Whether this body is the player.
    /// </summary>
    public virtual bool IsPlayer => false;

    /// <summary>
    /// The parts saved with this human: its inventory, if it carries one, and its view.
    /// </summary>
    public IReadOnlyList<FentaTec.Game.Saves.SavedPart> SavedParts(
        FentaTec.Game.Igi2.Weapons.Igi2Inventory? inventory)
    {
        if (inventory != null)
        {
            return
            [
                new FentaTec.Game.Saves.SavedPart("WeaponHandler", inventory, -1),
                new FentaTec.Game.Saves.SavedPart("HumanView", new ViewState(View), -1),
            ];
        }

        return [new FentaTec.Game.Saves.SavedPart("HumanView", new ViewState(View), -1)];
    }

    /// <summary>
    /// How long the character has held a grenade.
    /// </summary>
    public virtual int GrenadeHeldTime => 0;

    /// <summary>
    /// Whether the player is looking through a weapon's optic.
    /// </summary>
    public bool IsZoomMode => View.IsZoomMode;

    public Igi2HumanView ZoomView => View;

    /// <summary>
    /// Counts the weapon objects the body clip itself carries.
    /// </summary>
    protected int BodyWeaponObjectCount()
    {
        if (Animation is not Igi2HumanAnimation animation) return 0;
        var clip = animation.AttachSource.Item1;
        if (clip is null) return 0;

        int count = 0;
        foreach (var obj in clip.AttachObjects)
            if (string.Equals(obj.Name, "weapon", StringComparison.OrdinalIgnoreCase))
                ++count;
        return count;
    }

    /// <summary>Lights the body with a muzzle flash.</summary>
    public void Flash(Vector3f flash) => FlashEffect = flash;

    /// <summary>How many ticks of its own muzzle flash the body stays lit by.</summary>
    public void IgnoreLightOnVisibility(int ticks) => IgnoreLightEffectOnVisibilityTimer = ticks;

    /// <summary>
    /// Counts the shots a weapon reports it fired.
    /// </summary>
    public void CountShots(int shots) => MissionShots += shots;

    /// <summary>
    /// Kills scored and hits landed this mission.
    /// </summary>
    public int MissionKills { get; private set; }

    public int MissionHits { get; private set; }

    /// <summary>
    /// A shot of this character's struck something: it counts as a hit unless it
    /// struck a human of its own team.
    /// </summary>
    public void HitByYou(object? target)
    {
        // Hits on non-humans count. Hits on a teammate do not.
        if (target is not Igi2Human human || human.Team != Team)
            MissionHits++;
    }

    /// <summary>
    /// A lethal shot of this character's: a kill only on a human of another team.
    /// </summary>
    public void KilledByYou(object? target)
    {
        if (target is Igi2Human human && human.Team != Team) MissionKills++;
    }

    /// <summary>
    /// Eight points around the body, three floats each, at RingReach. The vehicle ring is larger.
    /// </summary>
    private static readonly float[] Ring =
    {
        -409.6f, 409.6f, 0f, 0f, 409.6f, 0f, 409.6f, 409.6f, 0f, 409.6f, 0f, 0f,
        409.6f, -409.6f, 0f, 0f, -409.6f, 0f, -409.6f, -409.6f, 0f, -409.6f, 0f, 0f,
    };

    private static readonly float[] VehicleRing =
    {
        -819.2f, 2048f, 0f, 0f, 2048f, 0f, 819.2f, 2048f, 0f, 819.2f, 0f, 0f,
        819.2f, -2048f, 0f, 0f, -2048f, 0f, -819.2f, -2048f, 0f, -819.2f, 0f, 0f,
    };

    /// <summary>
    /// Three sets of three heights. The values are used as given.
    /// </summary>
    private static readonly float[][] RingHeights =
    {
        new[] { 1638.4f, 4096f, 6963.2f },
        new[] { 1638.4f, 3276.8f, 4915.2f },
        new[] { 1024f, 1433.6f, 1638.4f },
    };

    private static readonly HashSet<string> VehicleTypes = new(StringComparer.Ordinal)
    {
        "Vehicle", "Car", "Plane", "Train", "Heli", "Missile",
    };

    /// <summary>
    /// A move being swept against walls: the remaining step, slid along whatever it
    /// runs into, and the push out of walls it is already inside.
    /// </summary>
    private sealed class Sweep
    {
        public Sweep(float dx, float dy)
        {
            X = (X87Single)dx;
            Y = (X87Single)dy;
            Z = (X87Single)0f;
        }

        public X87Single X { get; private set; }

        public X87Single Y { get; private set; }

        public X87Single Z { get; private set; }

        public float PushX { get; private set; }

        public float PushY { get; private set; }

        public int Pushes { get; private set; }

        /// <summary>
        /// Push-outs count only when the hit lies back towards the start from the near point, that
        /// is, behind the move.
        /// </summary>
        public void PushOut(Vector3d hit, Vector3d near, Vector3d start, float nx, float ny, float nz)
        {
            float hx = ((X87Single)hit.X - (X87Single)near.X).F;
            float hy = ((X87Single)hit.Y - (X87Single)near.Y).F;
            float hz = ((X87Single)hit.Z - (X87Single)near.Z).F;
            X87Single sx = (X87Single)near.X - (X87Single)start.X;
            X87Single sy = (X87Single)near.Y - (X87Single)start.Y;
            X87Single sz = (X87Single)near.Z - (X87Single)start.Z;
            if (!(((X87Single)hz * sz + sy * (X87Single)hy + sx * (X87Single)hx).Value < 0d)) return;

            float depth = ((X87Single)hz * (X87Single)nz + (X87Single)hy * (X87Single)ny + (X87Single)hx * (X87Single)nx).F;
            X87Single px = (X87Single)depth * (X87Single)nx;
            X87Single py = (X87Single)depth * (X87Single)ny;
            // The sign is flipped for a non-positive depth, so each push points out of the wall
            // along its normal.
            if (!(depth > 0f))
            {
                px = -px;
                py = -py;
            }
            PushX = (px + (X87Single)PushX).F;
            PushY = (py + (X87Single)PushY).F;
            Pushes++;
        }

        /// <summary>
        /// A horizontal normal of zero length has no slide direction and reports no slide.
        /// </summary>
        public bool SlideAlongWall(float nx, float ny)
        {
            X87Single across = X87Single.Sqrt((X87Single)nx * (X87Single)nx + (X87Single)ny * (X87Single)ny);
            return across.Value != 0d && SlideOn(nx, ny, across);
        }

        /// <summary>
        /// Slides only against a wall whose horizontal normal part is longer than the threshold.
        /// </summary>
        public void SlideHorizontally(float nx, float ny, float threshold)
        {
            X87Single across = X87Single.Sqrt((X87Single)nx * (X87Single)nx + (X87Single)ny * (X87Single)ny);
            if (across.Value > threshold)
                SlideOn(nx, ny, across);
        }

        public void Slide(float nx, float ny, float nz)
        {
            // Only a move into the surface (negative dot) loses the into part. A move away from it
            // is kept.
            X87Single into = (X87Single)nz * Z + (X87Single)ny * Y + (X87Single)nx * X;
            if (into.Value < 0d)
            {
                X -= (X87Single)nx * into;
                Y = Y - (X87Single)((X87Single)ny * into).F;
                Z = Z - (X87Single)((X87Single)nz * into).F;
            }
        }

        public void AveragePush()
        {
            // Several pushes are averaged, not added, so many contacts do not throw the body far.
            if (Pushes == 0) return;

            X87Single share = (X87Single)1f / (X87Single)(double)Pushes;
            PushX = ((X87Single)PushX * share).F;
            PushY = (share * (X87Single)PushY).F;
        }

        private bool SlideOn(float nx, float ny, X87Single across)
        {
            X87Single inverse = (X87Single)1f / across;
            float ux = ((X87Single)nx * inverse).F;
            float uy = ((X87Single)ny * inverse).F;
            X87Single uz = inverse * (X87Single)0f;
            X87Single into = uz * Z + (X87Single)uy * Y + (X87Single)ux * X;
            // Reports true only when the move did run into the wall and was slid along it.
            if (!(into.Value < 0d)) return false;

            float depth = into.F;
            X -= (X87Single)ux * (X87Single)depth;
            Y = Y - (X87Single)((X87Single)uy * (X87Single)depth).F;
            Z = Z - (X87Single)(uz * (X87Single)depth).F;
            return true;
        }
    }
}
