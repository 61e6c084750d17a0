/*
 * Gathers the running world's entities into filterable rows for a developer console, then turns a
 * row's id back into a position for teleporting, moving the camera, placing a screen marker or
 * drawing an outline. Describe walks each entity source in a fixed order and gives every row an id
 * of kind times one million plus its index in that source's list. Detail, the Try methods and
 * DrawOutline all split the id back apart with division and remainder. Soldier ids index a
 * snapshot that Describe refills, so they resolve against the most recent Describe call. World
 * units are fixed point and are divided by 4096 to give metres.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Host.DevTools;

/// <summary>
/// Everything the console needs to know about the running world, gathered into one
/// place.
/// </summary>
internal sealed class WorldInspector : IWorldInspector
{
    // Kind plus index, so a single key highlights regardless of what it is. Decoded in
    // one place rather than every caller growing its own switch.
    private const int KindStride = 1_000_000;
    /// <summary>
    /// Kind values must stay distinct and each source list must hold fewer than KindStride entries,
    /// or an index would spill into the next kind when decoded; door index 7 encodes as 3_000_007
    /// and decodes back to kind 3, index 7.
    /// </summary>
    private const int KindPlayer = 0;
    private const int KindSoldier = 1;
    private const int KindObject = 2;
    private const int KindDoor = 3;
    private const int KindElevator = 4;
    private const int KindInteraction = 5;
    private const int KindWeaponPickup = 6;
    private const int KindPickup = 7;
    private const int KindCamera = 8;
    private const int KindSpeaker = 9;
    private const int KindLadder = 10;
    private const int KindTerrain = 11;

    /// <summary>
    /// Colour and radius handed to both outline drawers so that objects and soldiers glow alike.
    /// </summary>
    private static readonly Bgra32 SelectionGlow = Bgra32.FromRgb(255, 196, 64);
    private const float SelectionGlowRadius = 7f;
    /// <summary>
    /// Source of every list, flag and camera this class reads; each use re-reads it, so rows
    /// describe the world as it is at the moment of the call.
    /// </summary>
    private IInspectedWorld rt;

    /// <summary>
    /// Refilled by each Describe call and read again by soldier detail, position lookup and
    /// teleport, so a soldier id means its slot in the last snapshot and not a live soldier.
    /// </summary>
    private readonly List<SoldierSnapshot> _inspectorSoldiers;

    public WorldInspector(IInspectedWorld game)
    {
        rt = game;
        _inspectorSoldiers = [];
    }

    public void Describe(string filter, List<InspectableEntity> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        // The caller's list is reused, so stale rows from a previous call are dropped before
        // anything is added.
        into.Clear();

        // A null filter becomes the empty string, which Matches treats as matching every row.
        var needle = filter ?? string.Empty;
        // Computed once so that every row's distance is measured from the same point.
        var eye = ViewpointPosition();

        // Rows come out grouped by kind in this order; nothing here sorts them by distance.
        AddPlayer(into, needle, eye);
        AddSoldiers(into, needle, eye);
        AddPlacements(into, needle, eye);
        AddDoors(into, needle, eye);
        AddElevators(into, needle, eye);
        AddInteractions(into, needle, eye);
        AddPickups(into, needle, eye);
        AddCameras(into, needle, eye);
        AddSpeakers(into, needle, eye);
        AddLadders(into, needle, eye);
        AddTerrain(into, needle, eye);
    }

    public void Detail(int id, List<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();

        // Integer division and remainder undo the encoding used in Describe; an unknown kind
        // matches no case and leaves the list empty.
        var kind = id / KindStride;
        var index = id % KindStride;

        switch (kind)
        {
            case KindPlayer: DetailPlayer(into); break;
            case KindSoldier: DetailSoldier(into, index); break;
            case KindObject: DetailPlacement(into, index); break;
            case KindDoor: DetailDoor(into, index); break;
            case KindElevator: DetailElevator(into, index); break;
            case KindInteraction: DetailInteraction(into, index); break;
            case KindWeaponPickup:
            // Both pickup kinds share one detail method, which uses the kind to pick the gun list
            // or the generic list.
            case KindPickup: DetailPickup(into, kind, index); break;
            case KindCamera: DetailCamera(into, index); break;
            case KindSpeaker: DetailSpeaker(into, index); break;
            case KindLadder: DetailLadder(into, index); break;
            case KindTerrain: DetailTerrain(into); break;
        }
    }

    /// <summary>
    /// Fails without side effects unless the player supports placement and the id resolves; the
    /// heading is kept, or zero when the player has none. A target at 2 m is placed at 8192 units.
    /// </summary>
    public bool TryTeleportPlayerTo(int id) =>
        rt.Player is ITitlePlayerPlacement placement
        && TryResolvePosition(id, out var position)
            // Coordinates are 3.12 fixed point, a command's are plain numbers.
            && placement.TryPlace(position * 4096d, rt.Player.Heading ?? 0f);

    public bool TryMoveCameraTo(int id)
    {
        if (rt.Camera is null || !TryResolvePosition(id, out var position))
        {
            return false;
        }

        // Puts the camera 6 m along negative Y and 3 m up on Z from the target and keeps its
        // current yaw and pitch, so the view direction does not jump.
        rt.Camera.MoveTo(position + new Vector3d(0d, -6d, 3d), rt.Camera.Yaw, rt.Camera.Pitch);
        return true;
    }

    /// <summary>
    /// Turns an id into window pixel coordinates plus the true distance, and reports whether the
    /// point lies in front of the camera; it fails only when the id does not resolve.
    /// </summary>
    public bool TryProject(int id, out ScreenMarker marker)
    {
        marker = default;
        if (!TryResolvePosition(id, out var position))
        {
            return false;
        }

        // The camera the world was just drawn with, so the outline and this marker agree.
        var eye = rt.InspectorEye.Position;
        // The distance is taken from this world-space offset, so it stays correct even when the
        // point is behind the camera.
        var offset = position - eye;
        var distance = Math.Sqrt((offset.X * offset.X) + (offset.Y * offset.Y) + (offset.Z * offset.Z));

        // The transpose of a rotation is its inverse, so this carries the world offset into camera
        // space, where Z is depth along the view.
        var local = rt.InspectorEye.Orientation.Transposed().Transform(offset);
        // Points closer than 0.05 in depth count as behind, which also keeps the division below
        // away from zero.
        var inFront = local.Z > 0.05;

        // A minimised or zero-sized window still gives a usable divisor of at least one pixel.
        var width = MathF.Max(1f, rt.WindowWidth);
        var height = MathF.Max(1f, rt.WindowHeight);

        // Behind the camera there is no right answer, only one that does not flip as it
        // crosses dead ahead. Scaling up past the edge keeps that, and a clamp does not,
        // so what comes back off-screen is pinned to the edge it leaves through: the
        // overlay draws clamped and a left over right would be simply wrong.
        var depth = inFront ? local.Z : 0.05;
        // Both tangents are clamped away from zero so the divisions below cannot blow up; the
        // vertical tangent is the horizontal one divided by the aspect ratio.
        var tangent = Math.Max(1e-4f, rt.InspectorTangent);
        var tangentY = tangent / Math.Max(1e-4f, rt.InspectorAspect);
        // Worked example: local (1, 0.5, 2), tangent 1 and aspect 1.6 give tangentY 0.625, ndcX
        // 0.5 and ndcY 0.4; in a 1280 by 800 window that lands at pixel (960, 240).
        var ndcX = local.X / depth / tangent;
        var ndcY = local.Y / depth / tangentY;
        if (!inFront)
        {
            // A behind point divides by the fixed 0.05 depth, so its X is at least 2 away from
            // centre and its sign is reversed; local X 1 behind the camera gives 20, which becomes
            // -20, far off the left edge. A point straight behind goes left by default.
            ndcX = ndcX == 0d ? -2d : -Math.Sign(ndcX) * Math.Max(2d, Math.Abs(ndcX));
            ndcY = -ndcY;
        }

        // NDC runs from -1 to 1 with Y up, while window pixels run from 0 with Y down, hence the
        // flip on the vertical axis.
        marker = new ScreenMarker(
            (float)(((ndcX * 0.5d) + 0.5d) * width),
            (float)((1d - ((ndcY * 0.5d) + 0.5d)) * height),
            distance,
            inFront);
        return true;
    }

    /// <summary>
    /// Draws a glow around the selected entity only when the console is drawing and has a
    /// selection; only objects and soldiers have an outline, and every other kind draws nothing.
    /// </summary>
    public void DrawOutline(HostConsole console, Camera3D camera)
    {
        if (!console.WantsDraw || console.View.SelectedEntityId is not { } id)
        {
            return;
        }

        // Same decoding as Detail; the index is the scene placement index for objects and the
        // snapshot slot for soldiers.
        var kind = id / KindStride;
        var index = id % KindStride;

        // Objects need both the world and the scene, and return early so that the soldier branch
        // is never reached for them.
        if (kind == KindObject && rt.World is not null && rt.Scene is not null)
        {
            rt.World.DrawOutline(rt.Scene, camera, index, SelectionGlow, SelectionGlowRadius, throughWalls: true);
            return;
        }

        if (kind == KindSoldier)
        {
            rt.Soldiers?.DrawOutline(index, ref camera, SelectionGlow, SelectionGlowRadius, throughWalls: true);
        }
    }

    // Player-relative by default, because "where is this" is the question that matters
    // next and a free camera is the exception; in player mode the eye is the player's
    // own, so the two cannot drift apart.
    private Vector3d ViewpointPosition() => rt.PlayerMode && rt.Player is not null
        ? PlayerMetres(rt.Player)
        : rt.Camera?.Position ?? Vector3d.Zero;

    // The player keeps no metre position of its own; its fixed-point one is the only
    // such store, and everything else that wants metres must not each repeat this /4096.
    private static Vector3d PlayerMetres(ITitlePlayer player) => player.Position / 4096d;

    /// <summary>
    /// The player has one fixed row with id zero, kept only when the filter matches the word
    /// "player".
    /// </summary>
    private void AddPlayer(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        if (rt.Player is null || !Matches(needle, "player", "player"))
        {
            return;
        }

        var at = PlayerMetres(rt.Player);
        into.Add(new InspectableEntity(
            KindPlayer,
            "player",
            "player",
            at,
            rt.PlayerDead ? "dead" : "alive",
            Vector3d.Distance(eye, at)));
    }

    /// <summary>
    /// Refreshes the soldier snapshot before filtering, so detail and teleport later read the same
    /// list that produced these rows.
    /// </summary>
    private void AddSoldiers(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        _inspectorSoldiers.Clear();
        rt.Soldiers?.Snapshot(_inspectorSoldiers);

        for (var i = 0; i < _inspectorSoldiers.Count; i++)
        {
            var soldier = _inspectorSoldiers[i];
            var kind = soldier.IsCutsceneActor ? "actor" : "soldier";
            if (!Matches(needle, soldier.Name, kind))
            {
                continue;
            }

            // Same value as KindSoldier times KindStride. Unnamed soldiers show "#" followed by
            // their slot, so every row has a label.
            into.Add(new InspectableEntity(
                KindStride + i,
                kind,
                soldier.Name.Length > 0 ? soldier.Name : "#" + i,
                soldier.Position,
                DescribeSoldier(soldier),
                Vector3d.Distance(eye, soldier.Position)));
        }
    }

    // The id is the index into the scene, so the same row can be highlighted, teleported
    // to or camera-fitted straight from a click.
    private void AddPlacements(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        if (rt.Scene is null)
        {
            return;
        }

        var placements = rt.Scene.Placements;
        for (var i = 0; i < placements.Count; i++)
        {
            var placement = placements[i];
            var model = placement.Instance.Name;
            var task = placement.TaskName;
            // A placement is kept when the filter hits its model name or "object", or its task
            // name or "model"; attached placements are labelled "attached" but are matched as
            // objects.
            if (!Matches(needle, model, "object") && !Matches(needle, task, "model"))
            {
                continue;
            }

            // Position is used directly, since scene placements already hold metres; the task name
            // fills the status column.
            into.Add(new InspectableEntity(
                KindObject * KindStride + i,
                placement.IsAttached ? "attached" : "object",
                model,
                placement.Position,
                task,
                Vector3d.Distance(eye, placement.Position)));
        }
    }

    private void AddDoors(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var doors = rt.Mission?.Doors;
        // The null check sits in the loop condition, so a missing mission or door list simply adds
        // no rows.
        for (var i = 0; doors is not null && i < doors.Count; i++)
        {
            var door = doors[i];
            var name = door.Task.Name;
            if (!Matches(needle, name, "door"))
            {
                continue;
            }

            into.Add(new InspectableEntity(
                KindDoor * KindStride + i,
                "door",
                name,
                door.DrawPosition,
                DescribeDoor(door),
                Vector3d.Distance(eye, door.DrawPosition)));
        }
    }

    private void AddElevators(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var elevators = rt.Mission?.Elevators;
        for (var i = 0; elevators is not null && i < elevators.Count; i++)
        {
            var elevator = elevators[i];
            var name = elevator.Task.Name;
            if (!Matches(needle, name, "elevator"))
            {
                continue;
            }

            // Status reads "moving" whenever a target floor is set, and otherwise shows the
            // current floor index.
            into.Add(new InspectableEntity(
                KindElevator * KindStride + i,
                "elevator",
                name,
                elevator.DrawPosition,
                elevator.State.TargetFloorIndex.HasValue ? "moving" : $"floor {elevator.State.CurrentFloorIndex}",
                Vector3d.Distance(eye, elevator.DrawPosition)));
        }
    }

    private void AddInteractions(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var interactions = rt.Mission?.Interactions;
        for (var i = 0; interactions is not null && i < interactions.Count; i++)
        {
            var interaction = interactions[i];
            var name = interaction.Task.Name;
            if (!Matches(needle, name, "interaction"))
            {
                continue;
            }

            // Interactions are filtered by the word "interaction" but shown with the kind label
            // "action"; their anchor is in world units and converted here.
            var at = Metres(interaction.Anchor);
            into.Add(new InspectableEntity(
                KindInteraction * KindStride + i,
                "action",
                name,
                at,
                interaction.Type.ToString().ToLowerInvariant(),
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddPickups(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        // Gun pickups are named and filtered by their weapon's ToString text, while generic
        // pickups use their task name; the two get different kinds, so their ids never collide.
        var guns = rt.Mission?.GunPickups;
        for (var i = 0; guns is not null && i < guns.Count; i++)
        {
            var weapon = guns[i].Weapon.ToString();
            if (!Matches(needle, weapon, "weapon"))
            {
                continue;
            }

            var at = Metres(guns[i].Position);
            into.Add(new InspectableEntity(
                KindWeaponPickup * KindStride + i,
                "weapon",
                weapon,
                at,
                guns[i].IsCollected ? "taken" : "available",
                Vector3d.Distance(eye, at)));
        }

        var generic = rt.Mission?.GenericPickups;
        for (var i = 0; generic is not null && i < generic.Count; i++)
        {
            var name = generic[i].Task.Name;
            if (!Matches(needle, name, "pickup"))
            {
                continue;
            }

            var at = Metres(generic[i].Position);
            into.Add(new InspectableEntity(
                KindPickup * KindStride + i,
                "pickup",
                name,
                at,
                generic[i].IsCollected ? "taken" : "available",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddCameras(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var cameras = rt.Mission?.SecurityCameras;
        for (var i = 0; cameras is not null && i < cameras.Count; i++)
        {
            var camera = cameras[i];
            var name = camera.Task.Name;
            if (!Matches(needle, name, "camera"))
            {
                continue;
            }

            var at = camera.HeadPositionUnits / 4096d;
            // Destroyed wins over detecting, so a camera that exploded while alerted still reads
            // "destroyed".
            into.Add(new InspectableEntity(
                KindCamera * KindStride + i,
                "camera",
                name,
                at,
                camera.IsExploded ? "destroyed" : camera.IsDetection ? "alerted" : "watching",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddSpeakers(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var speakers = rt.Mission?.AlarmSpeakers;
        for (var i = 0; speakers is not null && i < speakers.Count; i++)
        {
            var speaker = speakers[i];
            var name = speaker.Task.Name;
            if (!Matches(needle, name, "speaker"))
            {
                continue;
            }

            var at = speaker.PositionUnits / 4096d;
            into.Add(new InspectableEntity(
                KindSpeaker * KindStride + i,
                "speaker",
                name,
                at,
                speaker.IsDestroyed ? "destroyed" : "alarm",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddLadders(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        var ladders = rt.Scene?.Ladders;
        for (var i = 0; ladders is not null && i < ladders.Count; i++)
        {
            // The filter is tested against the word "ladder" and not against the row's name, so it
            // keeps either every ladder or none.
            if (!Matches(needle, "ladder", "ladder"))
            {
                continue;
            }

            var at = Metres(ladders[i].Origin);
            into.Add(new InspectableEntity(
                KindLadder * KindStride + i,
                "ladder",
                $"ladder {i}",
                at,
                "climbable",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddTerrain(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        if (rt.Terrain is null || !Matches(needle, "terrain", "terrain"))
        {
            return;
        }

        // Terrain has no single position, so it sits at the origin and its distance is measured
        // from there.
        into.Add(new InspectableEntity(
            KindTerrain * KindStride,
            "terrain",
            "terrain",
            Vector3d.Zero,
            rt.Terrain.Summary,
            Vector3d.Distance(eye, Vector3d.Zero)));
    }

    // ---- Detail blocks ----

    private void DetailPlayer(List<string> into)
    {
        if (rt.Player is null)
        {
            return;
        }

        into.Add(Position(PlayerMetres(rt.Player)));
        // Pitch comes from the Z of the view matrix's third row; the clamp keeps rounding just
        // past ±1 from making Asin return NaN.
        var pitch = MathF.Asin(Math.Clamp(rt.Player.ViewOrientation.Row3.Z, -1f, 1f));
        into.Add(Line($"yaw {rt.Player.Heading ?? 0f:0.00}   pitch {pitch:0.00}"));
        into.Add(Line($"eye {rt.Player.EyePosition.Z / 4096d:0.0} m   mode {(rt.PlayerMode ? "walking" : "free camera")}"));
        into.Add(Line($"dead {(rt.PlayerDead ? "yes" : "no")}   orbit {(rt.PlayerViewOrbits ? "yes" : "no")}"));
    }

    private void DetailSoldier(List<string> into, int index)
    {
        // The bounds check is against the last snapshot, so a soldier id from an older Describe
        // that is now out of range shows nothing.
        if (index < 0 || index >= _inspectorSoldiers.Count)
        {
            return;
        }

        var soldier = _inspectorSoldiers[index];
        into.Add(Position(soldier.Position));
        into.Add(Line($"animation {soldier.Animation}   health {FormatHealth(soldier.HealthFraction)}"));
        into.Add(Line($"dead {(soldier.IsDead ? "yes" : "no")}   cutscene actor {(soldier.IsCutsceneActor ? "yes" : "no")}"));
    }

    private void DetailPlacement(List<string> into, int index)
    {
        var placements = rt.Scene?.Placements;
        if (placements is null || index < 0 || index >= placements.Count)
        {
            return;
        }

        var placement = placements[index];
        into.Add(Position(placement.Position));
        into.Add(Line($"model {placement.Instance.Name}   pack {placement.Instance.Model}"));
        into.Add(Line($"task {placement.TaskName}   type {placement.Owner.Type}"));
        into.Add(Line($"lightmap {(placement.HasLightmap ? placement.LightmapEntryName() : "none")}"));
        into.Add(Line($"attached {(placement.IsAttached ? "yes" : "no")}   rotor {(placement.IsRotor ? "yes" : "no")}"));
    }

    private void DetailDoor(List<string> into, int index)
    {
        var doors = rt.Mission?.Doors;
        if (doors is null || index < 0 || index >= doors.Count)
        {
            return;
        }

        var door = doors[index];
        into.Add(Position(door.DrawPosition));
        into.Add(Line($"angle {door.State.AngleDegrees:0.0}°   slide {door.State.SlideFraction:0.00}"));
        into.Add(Line($"open {(door.State.IsFullyOpen ? "yes" : "no")}   closed {(door.State.IsFullyClosed ? "yes" : "no")}"));
        into.Add(Line($"sounding {(door.IsSounding ? "yes" : "no")}"));
    }

    private void DetailElevator(List<string> into, int index)
    {
        var elevators = rt.Mission?.Elevators;
        if (elevators is null || index < 0 || index >= elevators.Count)
        {
            return;
        }

        var elevator = elevators[index];
        into.Add(Position(elevator.DrawPosition));
        into.Add(Line($"floor {elevator.State.CurrentFloorIndex} of {elevator.State.FloorCount}   moving {(elevator.State.TargetFloorIndex.HasValue ? "yes" : "no")}"));
        into.Add(Line($"model {elevator.Model}   sounding {(elevator.IsSounding ? "yes" : "no")}"));
    }

    private void DetailInteraction(List<string> into, int index)
    {
        var interactions = rt.Mission?.Interactions;
        if (interactions is null || index < 0 || index >= interactions.Count)
        {
            return;
        }

        var interaction = interactions[index];
        into.Add(Position(Metres(interaction.Anchor)));
        into.Add(Line($"type {interaction.Type}   duration {interaction.DurationTicks} tick(s)"));
        into.Add(Line($"sprite {interaction.ActionSprite}   pickable {(interaction.IsPickable ? "yes" : "no")}"));
    }

    /// <summary>
    /// Handles both pickup kinds; the kind passed in selects which list the index refers to.
    /// </summary>
    private void DetailPickup(List<string> into, int kind, int index)
    {
        if (kind == KindWeaponPickup)
        {
            var guns = rt.Mission?.GunPickups;
            if (guns is null || index < 0 || index >= guns.Count)
            {
                return;
            }

            var gun = guns[index];
            into.Add(Position(Metres(gun.Position)));
            into.Add(Line($"weapon {gun.Weapon}   taken {(gun.IsCollected ? "yes" : "no")}"));
            return;
        }

        var generic = rt.Mission?.GenericPickups;
        if (generic is null || index < 0 || index >= generic.Count)
        {
            return;
        }

        var pickup = generic[index];
        into.Add(Position(Metres(pickup.Position)));
        into.Add(Line($"task {pickup.Task.Name}   taken {(pickup.IsCollected ? "yes" : "no")}"));
    }

    private void DetailCamera(List<string> into, int index)
    {
        var cameras = rt.Mission?.SecurityCameras;
        if (cameras is null || index < 0 || index >= cameras.Count)
        {
            return;
        }

        var camera = cameras[index];
        into.Add(Position(camera.HeadPositionUnits / 4096d));
        into.Add(Line($"active {(camera.IsActive ? "yes" : "no")}   moving {(camera.IsMoving ? "yes" : "no")}"));
        into.Add(Line($"detecting {(camera.IsDetection ? "yes" : "no")}   destroyed {(camera.IsExploded ? "yes" : "no")}"));
        into.Add(Line($"model {camera.HeadModelName}   task {camera.Task.Name}"));
    }

    private void DetailSpeaker(List<string> into, int index)
    {
        var speakers = rt.Mission?.AlarmSpeakers;
        if (speakers is null || index < 0 || index >= speakers.Count)
        {
            return;
        }

        var speaker = speakers[index];
        into.Add(Position(speaker.PositionUnits / 4096d));
        into.Add(Line($"siren {speaker.SirenSound}   destroyed {(speaker.IsDestroyed ? "yes" : "no")}"));
        into.Add(Line($"task {speaker.Task.Name}"));
    }

    private void DetailLadder(List<string> into, int index)
    {
        var ladders = rt.Scene?.Ladders;
        if (ladders is null || index < 0 || index >= ladders.Count)
        {
            return;
        }

        var ladder = ladders[index];
        into.Add(Position(Metres(ladder.Origin)));
        into.Add(Line($"bottom {Metres(ladder.BottomMount).Z:0.0} m   top {Metres(ladder.TopMount).Z:0.0} m"));
        into.Add(Line($"facing {ladder.Facing:0.00}   player yaw {ladder.PlayerYaw:0.00}"));
    }

    /// <summary>
    /// Terrain writes its own lines; with no terrain the list stays empty.
    /// </summary>
    private void DetailTerrain(List<string> into) => rt.Terrain?.Describe(into);

    // ---- Shared resolution and formatting ----

    private bool TryResolvePosition(int id, out Vector3d position)
    {
        // Shared by teleport, camera move and projection. Every branch converts to metres, and
        // terrain has no case, so its id never resolves.
        var kind = id / KindStride;
        var index = id % KindStride;

        switch (kind)
        {
            // The `when` guards send a missing player or an out-of-range soldier slot to the
            // failure path at the end.
            case KindPlayer when rt.Player is not null:
                position = PlayerMetres(rt.Player);
                return true;

            case KindSoldier when index >= 0 && index < _inspectorSoldiers.Count:
                position = _inspectorSoldiers[index].Position;
                return true;

            case KindObject:
                var placements = rt.Scene?.Placements;
                if (placements is not null && index >= 0 && index < placements.Count)
                {
                    position = placements[index].Position;
                    return true;
                }

                break;

            case KindDoor:
                var doors = rt.Mission?.Doors;
                if (doors is not null && index >= 0 && index < doors.Count)
                {
                    position = doors[index].DrawPosition;
                    return true;
                }

                break;

            case KindElevator:
                var elevators = rt.Mission?.Elevators;
                if (elevators is not null && index >= 0 && index < elevators.Count)
                {
                    position = elevators[index].DrawPosition;
                    return true;
                }

                break;

            case KindInteraction:
                var interactions = rt.Mission?.Interactions;
                if (interactions is not null && index >= 0 && index < interactions.Count)
                {
                    position = Metres(interactions[index].Anchor);
                    return true;
                }

                break;

            case KindWeaponPickup:
                var guns = rt.Mission?.GunPickups;
                if (guns is not null && index >= 0 && index < guns.Count)
                {
                    position = Metres(guns[index].Position);
                    return true;
                }

                break;

            case KindPickup:
                var generic = rt.Mission?.GenericPickups;
                if (generic is not null && index >= 0 && index < generic.Count)
                {
                    position = Metres(generic[index].Position);
                    return true;
                }

                break;

            case KindCamera:
                var cameras = rt.Mission?.SecurityCameras;
                if (cameras is not null && index >= 0 && index < cameras.Count)
                {
                    position = cameras[index].HeadPositionUnits / 4096d;
                    return true;
                }

                break;

            case KindSpeaker:
                var speakers = rt.Mission?.AlarmSpeakers;
                if (speakers is not null && index >= 0 && index < speakers.Count)
                {
                    position = speakers[index].PositionUnits / 4096d;
                    return true;
                }

                break;

            case KindLadder:
                var ladders = rt.Scene?.Ladders;
                if (ladders is not null && index >= 0 && index < ladders.Count)
                {
                    position = Metres(ladders[index].Origin);
                    return true;
                }

                break;
        }

        // Every unresolved case ends here with a zero position, which callers must ignore because
        // the result is false.
        position = Vector3d.Zero;
        return false;
    }

    /// <summary>
    /// Case-insensitive substring test on either the entity's name or its kind word; a filter of
    /// "DOO" keeps every door because "door" contains it.
    /// </summary>
    private static bool Matches(string needle, string name, string kind) =>
        needle.Length == 0
        || name.Contains(needle, StringComparison.OrdinalIgnoreCase)
        || kind.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts 3.12 fixed point to metres, so 8192 units become 2 m.
    /// </summary>
    private static Vector3d Metres(Vector3d units) => units / 4096d;

    private static string DescribeSoldier(in SoldierSnapshot soldier)
    {
        if (soldier.IsDead)
        {
            return "dead";
        }

        var health = soldier.HealthFraction;
        // Only a fraction from 0 up to but not including 1 counts as hurt, so 0.4 reads "hurt
        // 0.40"; a full or negative fraction reads "alive".
        return health >= 0f && health < 1f ? Line($"hurt {soldier.HealthFraction:0.00}") : "alive";
    }

    private static string DescribeDoor(PlacedDoor door)
    {
        if (door.State.IsFullyOpen)
        {
            return "open";
        }

        // A door that is neither fully open nor fully closed is shown as moving, with its current
        // angle.
        return door.State.IsFullyClosed ? "closed" : Line($"moving {door.State.AngleDegrees:0.0}°");
    }

    /// <summary>
    /// A negative fraction means no health value is available; any other fraction is printed with
    /// invariant culture so it always uses a dot as the decimal point.
    /// </summary>
    private static string FormatHealth(float fraction) =>
        fraction < 0f ? "n/a" : fraction.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static string Position(Vector3d at) =>
        Line($"position {at.X:0.0}, {at.Y:0.0}, {at.Z:0.0}");

    /// <summary>
    /// Formats interpolated text with invariant culture, so positions and numbers read the same
    /// whatever the machine's locale.
    /// </summary>
    private static string Line(FormattableString text) => FormattableString.Invariant(text);
}
