/*
 * Keeps up to ten contact slots across detector passes and turns them into screen-space marker
 * boxes. Upsert only reactivates slots, so BeginScan must run first for unreported contacts to go
 * inactive; ExpireInactive then clears inactive slots whose last report is over 3000 ms old.
 * OverlayBoxes reads the slots on the same tick clock. Slots are value records replaced whole, and
 * a zero target id marks an empty slot. Project is a separate static path that boxes world
 * positions directly through a camera and projection, without touching the slots.
 */
using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// Runtime target-id/sorting-distance slots for detected contacts, with stable allocation and
/// timed expiry of slots that stop being reported.
/// </summary>
public sealed class EnemyDetectorOverlay
{
    public const int SlotCount = 10;

    public const int SlotStrideBytes = 44;
    public const int NativeSlotTableOffset = 11332;
    public const int NativeDistanceFieldOffset = 11356;
    /// <summary>
    /// A default entry has TargetId 0, so a new or cleared array is all empty slots.
    /// </summary>
    private readonly TargetSlot[] _slots = new TargetSlot[SlotCount];

    /// <summary>Active slots in insertion/update order; callers may project and upload at their pass.</summary>
    public IReadOnlyList<TargetSlot> Slots => _slots;

    /// <summary>Begins a detector pass, retaining stable allocated slots until reports expire.</summary>
    public void BeginScan()
    {
        for (int index = 0; index < _slots.Length; index++)
        {
            if (_slots[index].Occupied)
            {
                // Occupied slots stay allocated but stop drawing until Upsert reports them again.
                _slots[index] = _slots[index] with { Active = false };
            }
        }
    }

    /// <summary>
    /// Updates an existing or empty slot at any distance; otherwise replaces the first slot whose
    /// stored distance is greater.
    /// </summary>
    public bool Upsert(int targetId, float sortingDistance,
        int configFlag, float screenX, float screenY, int eventParam, int extraParam1,
        int extraParam2, int tick, float boxWidth, float boxHeight)
    {
        // Zero is the empty-slot marker, so it can never be stored.
        if (targetId == 0) return false;
        int index = Array.FindIndex(_slots, slot => slot.TargetId == targetId);
        bool updatingExisting = index >= 0;
        if (index < 0)
        {
            index = Array.FindIndex(_slots, slot => slot.TargetId == 0);
        }
        if (index < 0)
        {
            // Eviction takes the first slot farther than the new contact, not the farthest one. If
            // every slot is at distance 5 or less, a contact at 5 is refused.
            index = Array.FindIndex(_slots, slot => slot.Distance > sortingDistance);
            if (index < 0) return false;
        }
        // Only a re-report of the same id keeps AllocatedTick, so its appearance pulse does not
        // restart, while an evicted slot gets the new tick. Negative box sizes clamp to zero, and
        // OverlayBoxes skips those slots.
        _slots[index] = new TargetSlot(targetId, sortingDistance, configFlag, screenX, screenY,
            eventParam, extraParam1, extraParam2, updatingExisting ? _slots[index].AllocatedTick : tick, tick, true,
            MathF.Max(0f, boxWidth), MathF.Max(0f, boxHeight));
        return true;
    }

    /// <summary>Inactive slots are cleared 3000 ms after their last report tick.</summary>
    public void ExpireInactive(int tick)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            TargetSlot slot = _slots[i];
            // The check is strictly greater: a slot last seen at 1000 survives tick 4000 and is
            // cleared at 4001.
            if (slot.Occupied && !slot.Active && tick - slot.LastSeenTick > NativeRetentionMilliseconds)
            {
                _slots[i] = default;
            }
        }
    }

    public void Clear() => Array.Clear(_slots);

    public IReadOnlyList<EnemyOverlayBox> OverlayBoxes(int tick)
    {
        List<EnemyOverlayBox> boxes = [];
        foreach (TargetSlot slot in _slots)
        {
            if (!slot.Drawable || slot.BoxWidth <= 0f || slot.BoxHeight <= 0f)
            {
                continue;
            }
            float w = slot.BoxWidth;
            float h = slot.BoxHeight;
            // Progress runs from 0 to 1 over the first 250 ms after allocation. At 125 ms it is
            // 0.5, giving a rotation of about 0.785 and a scale of (1 - 0.5) * 10 + 1 = 6; after
            // that it settles at scale 1.
            float progress = Math.Clamp(tick - slot.AllocatedTick, 0, NativeMarkerPulseMilliseconds) *
                NativeMarkerProgressPerMillisecond;
            // ExtraParam2 takes priority, so when both params are nonzero the marker is Hostile.
            BinocularMarkerColor color = (slot.ExtraParam2 != 0, slot.ExtraParam1 != 0) switch
            {
                (true, _) => BinocularMarkerColor.Hostile,
                (false, true) => BinocularMarkerColor.Disabled,
                _ => BinocularMarkerColor.Team
            };
            boxes.Add(new EnemyOverlayBox(slot.TargetId, slot.ScreenX - w / 2f, slot.ScreenY - h / 2f,
                slot.ScreenX + w / 2f, slot.ScreenY + h / 2f, slot.Distance, 1f,
                progress * NativeMarkerQuarterTurn, (1f - progress) * 10f + 1f, color));
        }
        return boxes;
    }

    private const int NativeRetentionMilliseconds = 3000;
    /// <summary>Length of the marker appearance pulse.</summary>
    private const int NativeMarkerPulseMilliseconds = 250;
    private const float NativeMarkerProgressPerMillisecond = 1f / NativeMarkerPulseMilliseconds;
    private const float NativeMarkerQuarterTurn = 1.5707f;

    /// <summary>
    /// Projects a fixed body-sized box around each contact to screen space and returns at most
    /// <see cref="SlotCount"/> blinking hostile markers.
    /// </summary>
    public static IReadOnlyList<EnemyOverlayBox> Project(IReadOnlyList<Vector3d> contacts,
        in Camera3D camera, in Matrix4f projection, int screenWidth, int screenHeight, int tick)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        // An empty or negative screen size yields no boxes.
        if (screenWidth <= 0 || screenHeight <= 0) return [];
        List<EnemyOverlayBox> boxes = new();
        foreach ((Vector3d position, int index) in contacts.Select((position, index) => (position, index)))
        {
            Matrix4f view = projection * camera.CreateModelView(position);
            float minX = float.PositiveInfinity, minY = minX, maxX = float.NegativeInfinity, maxY = maxX;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = 0; sz <= 1; sz++)
            {
                // Eight corners are projected, with x and y at ±0.36 and z at 0 and 1.8, relative
                // to the contact position.
                Vector3f c = view.TransformPoint(new Vector3f(sx * 0.36f, sy * 0.36f, sz * 1.8f));
                // Corners with non-finite coordinates or depth outside 0..1 are dropped, so a
                // contact behind the camera adds no corners.
                if (!float.IsFinite(c.X) || !float.IsFinite(c.Y) || c.Z < 0f || c.Z > 1f) continue;
                // Normalized x in -1..1 maps to pixels, and y is flipped so +1 is the top row; for
                // example, c.Y = 1 gives 0.
                minX = MathF.Min(minX, (c.X * .5f + .5f) * screenWidth);
                minY = MathF.Min(minY, (1f - (c.Y * .5f + .5f)) * screenHeight);
                maxX = MathF.Max(maxX, (c.X * .5f + .5f) * screenWidth);
                maxY = MathF.Max(maxY, (1f - (c.Y * .5f + .5f)) * screenHeight);
            }
            // MinX stays infinite when every corner was dropped, and degenerate boxes are skipped
            // too. Ids are index + 1 so none is zero, and alpha alternates between 1 and 0.72
            // every 8 ticks.
            if (float.IsFinite(minX) && maxX > minX && maxY > minY)
                boxes.Add(new EnemyOverlayBox(index + 1, minX, minY, maxX, maxY, 0, (tick / 8 & 1) == 0 ? 1 : .72f,
                    0f, 1f, BinocularMarkerColor.Hostile));
        }
        // The limit counts boxes after filtering and keeps the first ten in contact order.
        return boxes.Take(SlotCount).ToArray();
    }

    public readonly record struct TargetSlot(int TargetId, float Distance,
        int ConfigFlag, float ScreenX, float ScreenY, int EventParam, int ExtraParam1,
        int ExtraParam2, int AllocatedTick, int LastSeenTick, bool Active,
        float BoxWidth, float BoxHeight)
    {
        public bool Occupied => TargetId != 0;
        /// <summary>
        /// A slot with a nonzero EventParam keeps its place but is never drawn.
        /// </summary>
        public bool Drawable => Occupied && Active && EventParam == 0;
    }
}
