/*
 * Keeps, for one observer, the targets it currently notices in two lists, friends and enemies,
 * capped together at Capacity entries. Run is called with the observer's view. It culls gone
 * targets on every call, but does its real work only on one flow tick in four, picked by the slot
 * this instance took from the world when it was built. On those ticks each registered detectable
 * is range-tested and given a list by team, kind and TeamMask. It is then either forgotten or
 * passed to Check, which refreshes cone membership and casts a sight ray to one of the target's
 * three points per pass.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>A fixed table, not a growable list.</summary>
public sealed class Igi2AiDetection
{
    /// <summary>
    /// Shared limit for Enemies and Friends combined; Item throws once their sum reaches it instead
    /// of growing.
    /// </summary>
    public const int Capacity = 192;

    /// <summary>
    /// Bits of Flags. NoVisibilityRange skips the concealment cut in Run; Continuous makes Check
    /// re-test cone and sight on every working Run instead of waiting for the countdowns.
    /// </summary>
    public const int NoVisibilityRange = 1;
    public const int Continuous = 2;

    /// <summary>
    /// Bits of TeamMask, read by ListFor. A target on the caller's team is kept only if the Friends
    /// bit for its alive state is set; a target on any other team only if the matching Enemies bit
    /// is set.
    /// </summary>
    public const int LiveFriends = 0x1;
    public const int DeadFriends = 0x2;
    public const int LiveEnemies = 0x4;
    public const int DeadEnemies = 0x8;

    public Igi2AiDetection(
        Igi2DetectionWorld world,
        int team,
        int teamMask,
        AiDetectableKind kinds,
        int coneInterval,
        int visualInterval)
    {
        World = world ?? throw new ArgumentNullException(nameof(world));
        Team = team;
        TeamMask = teamMask;
        Kinds = kinds;
        // Slots are handed out as 0, 1, 2, 3, 0 and so on, so detections built one after another
        // work on different flow ticks.
        DisplaceTick = world.TakeDisplaceTick();
        // Check counts these intervals in working Runs, which come one flow tick in four, so the
        // tick counts are divided by 4 with truncation. For example 10 becomes 2, and anything
        // under 4 becomes 0, which means a re-test on every working Run.
        ConeInterval = coneInterval / 4;
        VisualInterval = visualInterval / 4;
    }

    public Igi2DetectionWorld World { get; }

    public List<Igi2DetectionItem> Enemies { get; } = new();
    public List<Igi2DetectionItem> Friends { get; } = new();

    public int Flags { get; set; }
    public double SightClearance { get; set; }
    public int Team { get; }
    public int ConeInterval { get; }
    public int VisualInterval { get; }
    public int DisplaceTick { get; }
    public int TeamMask { get; }
    public AiDetectableKind Kinds { get; }

    /// <summary>Entries seen this tick are (re)measured from the cone outward.</summary>
    public void Run(Igi2DetectionView view, IAiDetectable? source, int sourceTeam)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Gone targets are dropped on every call, including the three in four that return early.
        RemoveGone();
        if (World.FlowTicks() % 4 != DisplaceTick)
        {
            return;
        }
        foreach (IAiDetectable target in World.Detectables)
        {
            if (ReferenceEquals(target, source))
            {
                continue;
            }
            // range is centre to centre. distance adds the target's radius for the reach test,
            // while the concealment test below uses range alone.
            double range = Igi2AiMath.DistanceInRegister(target.DetectablePosition, view.Position).Value;
            double distance = range + target.DetectableRadius;
            // Forgetting it would be skipped while it is still out of reach.
            if (!(distance <= view.ConeLength))
            {
                if (!view.IsSecondaryViewUsed || !(distance <= view.SecondaryConeLength))
                {
                    // A target beyond both cones is skipped unless it is already in Enemies; such
                    // an enemy falls through so it is re-checked or forgotten.
                    if (FindItem(Enemies, target) is null)
                    {
                        continue;
                    }
                }
            }
            AiDetectionInfo info = target.DetectionInfo();
            List<Igi2DetectionItem>? list = ListFor(info, sourceTeam);
            // With a VisibilityFactor f, a target whose range exceeds both f×ConeLength and
            // f×SecondaryConeLength is dropped. For f 0.5 and lengths 100 and 60, range 45 stays
            // (45 ≤ 50) but range 55 is dropped (55 > 50 and 55 > 30).
            if (list is not null && (Flags & NoVisibilityRange) == 0)
            {
                float? factor = target.VisibilityFactor;
                if (factor is float concealed
                    && range > ((X87Single)concealed * (X87Single)view.ConeLength).Value
                    && range > ((X87Single)concealed * (X87Single)view.SecondaryConeLength).Value)
                {
                    list = null;
                }
            }
            if (list is null)
            {
                Forget(target);
            }
            else
            {
                // Item adds the target to the chosen list if it is absent, so this can throw at
                // Capacity.
                Check(Item(list, target), info, view, source);
            }
        }
    }

    /// <summary>
    /// Enemies is searched first, so a target present in both lists is returned from Enemies.
    /// </summary>
    public Igi2DetectionItem? Find(IAiDetectable target) =>
        FindItem(Enemies, target) ?? FindItem(Friends, target);

    /// <summary>
    /// A target not yet tracked is added to Enemies whatever its team, subject to the Capacity
    /// check in Item.
    /// </summary>
    public Igi2DetectionItem Track(IAiDetectable target) => Find(target) ?? Item(Enemies, target);

    public void Clear()
    {
        Enemies.Clear();
        Friends.Clear();
    }

    private List<Igi2DetectionItem>? ListFor(AiDetectionInfo info, int sourceTeam)
    {
        // Inactive targets and kinds outside Kinds get no list, which makes Run forget them.
        if (!info.IsActive || (info.Kind & Kinds) == 0)
        {
            return null;
        }
        if (info.Team == sourceTeam)
        {
            if ((TeamMask & (info.IsAlive ? LiveFriends : DeadFriends)) == 0)
            {
                return null;
            }
            return Friends;
        }
        if ((TeamMask & (info.IsAlive ? LiveEnemies : DeadEnemies)) == 0)
        {
            return null;
        }
        return Enemies;
    }

    /// <summary>
    /// A new item gets LevelTick as its detection and became-visible tick and zero countdowns, so
    /// its first Check tests the cone at once.
    /// </summary>
    private Igi2DetectionItem Item(List<Igi2DetectionItem> list, IAiDetectable target)
    {
        Igi2DetectionItem? found = FindItem(list, target);
        if (found is not null)
        {
            return found;
        }
        if (Enemies.Count + Friends.Count >= Capacity)
        {
            throw new InvalidOperationException("Ran out of listitems in AIDetection");
        }
        var item = new Igi2DetectionItem(target, World.LevelTick());
        list.Add(item);
        return item;
    }

    private void Forget(IAiDetectable target)
    {
        // Visibility is cleared even for a kept item, so it stays listed but unseen; with no item,
        // both removals below do nothing.
        Igi2DetectionItem? item = Find(target);
        if (item is not null)
        {
            Array.Clear(item.ConeVisible);
            Array.Clear(item.FullVisible);
            if (item.IsKeepInListAfterLostSight)
            {
                return;
            }
        }
        RemoveTarget(Enemies, target);
        RemoveTarget(Friends, target);
    }

    private static Igi2DetectionItem? FindItem(List<Igi2DetectionItem> list, IAiDetectable target)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i].Target, target))
            {
                return list[i];
            }
        }
        return null;
    }

    private static void RemoveTarget(List<Igi2DetectionItem> list, IAiDetectable target)
    {
        // Walking backward keeps indices valid across RemoveAt and removes every duplicate entry.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(list[i].Target, target))
            {
                list.RemoveAt(i);
            }
        }
    }

    private void RemoveGone()
    {
        Enemies.RemoveAll(item => item.Target.IsGone);
        Friends.RemoveAll(item => item.Target.IsGone);
    }

    /// <summary>Against a wall the eyes are pushed off along the way.</summary>
    public Vector3d ClearOf(Vector3d eye, Vector3d at)
    {
        if (SightClearance <= 0)
        {
            return eye;
        }
        double dx = at.X - eye.X, dy = at.Y - eye.Y, dz = at.Z - eye.Z;
        double span = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // travel is the fraction of the span to move: min(clearance, half the span) over the span,
        // so the eye never passes the midpoint. Eye (0,0,0) and at (10,0,0) with clearance 2 give
        // 0.2 and eye (2,0,0); with at (3,0,0) they give 0.5 and eye (1.5,0,0). The 1e-9 floor
        // keeps a zero span from dividing by zero.
        double travel = Math.Min(SightClearance, span * 0.5) / Math.Max(span, 1e-9);
        return new Vector3d(eye.X + dx * travel, eye.Y + dy * travel, eye.Z + dz * travel);
    }

    private void Check(
        Igi2DetectionItem item,
        AiDetectionInfo info,
        Igi2DetectionView view,
        IAiDetectable? source)
    {
        // HasBeenFullVisible is never cleared here, so BecameVisibleTick below is stamped only at
        // the item's first sight.
        bool wasVisible = item.HasBeenFullVisible;
        bool always = (Flags & Continuous) != 0;
        // All three cone flags are refreshed together, and a point leaving the cone also loses its
        // full visibility. The countdown is reset only when it has reached zero, so Continuous
        // mode does not push back the scheduled test.
        if (item.TicksToConeUpdate == 0 || always)
        {
            for (int p = 0; p < 3; p++)
            {
                item.ConeVisible[p] = view.IsInside(info.Point(p));
                if (!item.ConeVisible[p])
                {
                    item.FullVisible[p] = false;
                }
            }
            if (item.TicksToConeUpdate == 0)
            {
                item.TicksToConeUpdate = ConeInterval + 1;
            }
        }
        if (item.IsConeVisible)
        {
            // Full sight is tested for one point per pass, rotating through CurrentPoint. This
            // countdown only runs while some point is in the cone.
            if (item.TicksToFullUpdate == 0 || always)
            {
                int p = item.CurrentPoint;
                Vector3d target = info.Point(p);
                // The ray starts from the eye pushed toward the point by ClearOf. Materials is
                // updated only when the point is seen.
                bool visible = World.CanSee(ClearOf(view.Position, target), target, source, item.Target, out int? material);
                if (visible)
                {
                    item.Materials[p] = material;
                }
                item.FullVisible[p] = visible;
                item.HasBeenFullVisible |= visible;
                if (visible)
                {
                    item.IsCreatedByGunShot = false;
                    if (!wasVisible)
                    {
                        item.BecameVisibleTick = World.LevelTick();
                    }
                    item.LastVisiblePosition = target;
                }
                item.CurrentPoint = (p + 1) % 3;
                if (item.TicksToFullUpdate == 0)
                {
                    item.TicksToFullUpdate = VisualInterval + 1;
                }
            }
            item.TicksToFullUpdate--;
        }
        item.TicksToConeUpdate--;
        // Eye-to-head distance is worked out in single precision on every Check, whether or not
        // anything was re-tested.
        Vector3d head = info.Head;
        X87Single dx = (X87Single)view.Position.X - (X87Single)head.X,
            dy = (X87Single)view.Position.Y - (X87Single)head.Y,
            dz = (X87Single)view.Position.Z - (X87Single)head.Z;
        item.Distance = X87Single.Sqrt(dz * dz + dy * dy + dx * dx).Value;
    }
}
