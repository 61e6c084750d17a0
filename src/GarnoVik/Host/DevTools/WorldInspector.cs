/*
 * Lists, details, locates and highlights the entities of a running mission for a developer
 * inspector panel. Describe rebuilds the whole list in a fixed kind order. Each entry gets an
 * integer id that packs kind and index, a status text and a distance from the current viewpoint.
 * Detail, TryTeleportPlayerTo, TryMoveCameraTo, TryProject and DrawOutline later decode that id
 * and look the entity up again in the mission collections. Soldiers are the exception: they come
 * from a snapshot that only Describe refreshes, so soldier ids work only after a Describe call and
 * show the state as of that call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;

namespace GarnoVik.Host.DevTools;

/// <summary>The development inspector's view into a resumed mission.</summary>
internal sealed class WorldInspector : IWorldInspector
{
    /// <summary>
    /// Ids are kind * KindStride + index, and Detail, DrawOutline and TryResolvePosition split them
    /// back with / and %. For example, door 12 becomes 3 * 1000000 + 12 = 3000012, which decodes to
    /// kind 3, index 12. The split only round-trips while an index stays below 1000000, because a
    /// larger index would carry into the next kind.
    /// </summary>
    private const int KindStride = 1000000;
    /// <summary>
    /// Kind codes follow the order in which Describe adds entries, from the player at 0 to terrain
    /// at 11. The weapon and generic pickup codes share one Detail branch, which tells them apart
    /// by this value.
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

    private const float SelectionGlowRadius = 7f;

    /// <summary>
    /// Warm orange highlight passed to both outline calls in DrawOutline.
    /// </summary>
    private static readonly Bgra32 SelectionGlow = Bgra32.FromRgb(255, 196, 64);

    /// <summary>
    /// Reusable buffer that AddSoldiers clears and refills on every Describe. DetailSoldier and
    /// TryResolvePosition index into it, so a soldier id means the entry at that position in the
    /// last snapshot. With no soldier system the list stays empty and every soldier id fails to
    /// resolve.
    /// </summary>
    private readonly List<SoldierSnapshot> _inspectorSoldiers;
    private IInspectedWorld kg;

    /// <summary>Builds an inspector over the mission the host has resumed.</summary>
    /// <param name="game">The resumed mission.</param>
    public WorldInspector(IInspectedWorld game)
    {
        // Every lookup goes through this mission reference on each call; the soldier snapshot is
        // the only data kept between calls.
        kg = game;
        _inspectorSoldiers = [];
    }

    /// <inheritdoc />
    public void Describe(string filter, List<InspectableEntity> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        // The list is replaced rather than appended to, so one buffer can be reused across calls.
        into.Clear();

        // An empty needle makes Matches accept everything, so a null or empty filter lists every
        // entity.
        string needle = filter ?? string.Empty;
        // Distances are measured from the player while walking and from the free camera otherwise,
        // or from the origin if neither exists. TryProject uses the inspector eye instead, so its
        // range can differ from this distance.
        Vector3d eye = ViewpointPosition();

        // The call order sets the list order, player first and terrain last. AddSoldiers also
        // refreshes the snapshot that later soldier lookups depend on.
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

    /// <inheritdoc />
    public void Detail(int id, List<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        into.Clear();

        // An unknown kind matches no case below and leaves the list empty.
        int kind = id / KindStride;
        int index = id % KindStride;

        // Each indexed branch bounds-checks against its current collection, or the snapshot for
        // soldiers, so an out-of-range id yields no lines instead of throwing.
        switch (kind)
        {
            case KindPlayer:
                DetailPlayer(into);
                break;

            case KindSoldier:
                DetailSoldier(into, index);
                break;

            case KindObject:
                DetailPlacement(into, index);
                break;

            case KindDoor:
                DetailDoor(into, index);
                break;

            case KindElevator:
                DetailElevator(into, index);
                break;

            case KindInteraction:
                DetailInteraction(into, index);
                break;

            case KindWeaponPickup:
            // Both pickup kinds go to one method, which chooses the collection from the kind
            // passed along.
            case KindPickup:
                DetailPickup(into, kind, index);
                break;

            case KindCamera:
                DetailCamera(into, index);
                break;

            case KindSpeaker:
                DetailSpeaker(into, index);
                break;

            case KindLadder:
                DetailLadder(into, index);
                break;

            case KindTerrain:
                DetailTerrain(into);
                break;
        }
    }

    /// <inheritdoc />
    public bool TryTeleportPlayerTo(int id)
        => kg.Player is not null && TryResolvePosition(id, out Vector3d position)
           && kg.Player.Place(kg.Ground, position, kg.Player.Body.Yaw);

    /// <inheritdoc />
    public bool TryMoveCameraTo(int id)
    {
        // Fails without moving anything when there is no free camera or the id has no position. On
        // success only the position changes: 6 units back along -Y and 3 up from the entity, with
        // the current yaw and pitch kept.
        if (kg.Camera is null || !TryResolvePosition(id, out Vector3d position))
        {
            return false;
        }

        // Stand off and back a little, so the entity is the thing looked at.
        kg.Camera.MoveTo(position + new Vector3d(0.0, -6.0, 3.0), kg.Camera.Yaw, kg.Camera.Pitch);

        // True once a position resolved; the result of MoveTo is not checked.
        return true;
    }

    /// <inheritdoc />
    public bool TryProject(int id, out ScreenMarker marker)
    {
        // The marker stays default on failure, so callers must check the return value before using
        // it.
        marker = default;

        if (!TryResolvePosition(id, out Vector3d position))
        {
            return false;
        }

        // Projection is from the inspector eye, not from the viewpoint Describe uses for
        // distances.
        Vector3d view = kg.InspectorEye.Position;

        var toward = new Vector3d(
            position.X - view.X,
            position.Y - view.Y,
            position.Z - view.Z);

        // Straight-line distance from the eye, reported whichever side of the camera the entity is
        // on.
        double range = Math.Sqrt((toward.X * toward.X) + (toward.Y * toward.Y) + (toward.Z * toward.Z));

        // World to camera space: the transpose of the camera's camera-to-world basis.
        Matrix3f worldToCamera = kg.InspectorEye.Orientation.Transposed();
        // The transpose inverts the basis only while Orientation is a pure rotation. In the result
        // +Z points forward from the eye, which is what the inFront test relies on.
        Vector3d inCamera = worldToCamera.Transform(toward);

        // Points less than 0.05 along the view axis count as behind, which also keeps the divisor
        // below away from zero.
        bool inFront = inCamera.Z > 0.05;
        // Window sizes are clamped to at least 1, so a zero-sized window still yields finite
        // screen coordinates.
        float width = MathF.Max(1f, kg.WindowWidth);
        float height = MathF.Max(1f, kg.WindowHeight);

        // NDC x and y in [-1, 1]; y is up in NDC, so flip it for screen space.
        double depth = inFront ? inCamera.Z : 0.05;

        // Both divisors are floored at 0.0001. X is divided by the tangent and Y by the tangent
        // over the aspect. For example, with tangent 1 a point at camera (1, 0, 2) gives ndcX 0.5,
        // and in an 800-wide window screenX = (0.25 + 0.5) * 800 = 600.
        double halfTangent = Math.Max(0.0001f, kg.InspectorTangent);
        double horizontalTangent = halfTangent / Math.Max(0.0001f, kg.InspectorAspect);

        double ndcX = inCamera.X / depth / halfTangent;
        double ndcY = inCamera.Y / depth / horizontalTangent;

        if (!inFront)
        {
            // Behind the camera the projection is mirrored, so push the marker off screen and
            // flag it. Sending it sign-flipped towards the edge reads as "that way".
            ndcX = ndcX == 0.0 ? -2.0 : -Math.Sign(ndcX) * Math.Max(2.0, Math.Abs(ndcX));
            // For instance, ndcX 0.3 becomes -2 and ndcX -3.5 becomes 3.5, so the marker lands at
            // least half a window past the opposite edge. Y is only mirrored.
            ndcY = -ndcY;
        }

        // onScreen records only whether the point is in front, so an in-front point with an NDC
        // value beyond ±1 still reports true while lying outside the window. For Y, ndcY 1 maps to
        // screenY 0 at the top and -1 maps to the full height.
        marker = new ScreenMarker(
            screenX: (float)(((ndcX * 0.5) + 0.5) * width),
            screenY: (float)((1.0 - ((ndcY * 0.5) + 0.5)) * height),
            distance: range,
            onScreen: inFront);

        return true;
    }

    /// <inheritdoc />
    public void DrawOutline(HostConsole console, Camera3D camera)
    {
        // Nothing is drawn unless the console wants drawing and holds a selected id.
        if (!console.WantsDraw || console.View.SelectedEntityId is not { } id)
        {
            return;
        }

        // Same kind and index split as Detail.
        int kind = id / KindStride;
        int index = id % KindStride;

        // Only placements and soldiers are outlined.
        if (kind == KindObject && kg.World is not null && kg.Scene is not null)
        {
            // A placement index goes straight to the world's outline call with the glow colour and
            // a radius of 7. It also needs both a world and a loaded scene.
            kg.World.DrawOutline(kg.Scene, camera, index, SelectionGlow, 7.0f, true);
            return;
        }

        if (kind == KindSoldier)
        {
            // The soldier index from the id is passed to the soldier system as is; without a
            // soldier system nothing is drawn.
            kg.Soldiers?.DrawOutline(index, camera, SelectionGlow, 7.0f, true);
        }
    }

    /// <summary>The viewpoint's position, for distances.</summary>
    private Vector3d ViewpointPosition()
        => kg.PlayerMode && kg.Player is not null
            ? kg.Player.Position
            : kg.Camera?.Position ?? default;

    /// <summary>
    /// The player is a single entry with id 0, found by any filter contained in "player". Its
    /// status shows only dead or alive.
    /// </summary>
    private void AddPlayer(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        if (kg.Player is null || !Matches(needle, "player", "player"))
        {
            return;
        }

        Vector3d at = kg.Player.Position;

        into.Add(new InspectableEntity(
            (KindPlayer * KindStride) + 0,
            "player",
            "player",
            at,
            kg.PlayerDead ? "dead" : "alive",
            Vector3d.Distance(eye, at)));
    }

    /// <summary>
    /// Each soldier's id uses its index in the fresh snapshot. Skipped soldiers leave gaps in the
    /// ids, but every listed id still points at its own snapshot entry.
    /// </summary>
    private void AddSoldiers(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        _inspectorSoldiers.Clear();
        kg.Soldiers?.Snapshot(_inspectorSoldiers);

        for (int i = 0; i < _inspectorSoldiers.Count; i++)
        {
            SoldierSnapshot soldier = _inspectorSoldiers[i];
            // Cutscene actors are listed under kind "actor", so they answer to "actor" rather than
            // "soldier".
            string kind = soldier.IsCutsceneActor ? "actor" : "soldier";

            // A soldier can have no name, so the index is the fallback label.
            string name = soldier.Name.Length > 0 ? soldier.Name : $"#{i}";

            // The filter tests the stored name, not the "#i" label, so an unnamed soldier can be
            // found only through its kind text.
            if (!Matches(needle, soldier.Name, kind))
            {
                continue;
            }

            into.Add(new InspectableEntity(
                (KindSoldier * KindStride) + i,
                kind,
                name,
                soldier.Position,
                DescribeSoldier(soldier),
                Vector3d.Distance(eye, soldier.Position)));
        }
    }

    private void AddPlacements(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        // Without a loaded scene no placements are listed.
        if (kg.Scene is null)
        {
            return;
        }

        IReadOnlyList<WorldPlacement> placements = kg.Scene.Placements;

        for (int i = 0; i < placements.Count; i++)
        {
            WorldPlacement placement = placements[i];

            // Both the model name and the task name are searchable.
            string name = placement.Instance.Name;
            string task = placement.TaskName;

            // A placement is kept when the filter hits its model name or "object", or its task
            // name or "model". Filtering on "model" therefore lists every placement.
            if (!Matches(needle, name, "object") && !Matches(needle, task, "model"))
            {
                continue;
            }

            // Attached placements are labelled "attached", and their task name doubles as the
            // status column.
            into.Add(new InspectableEntity(
                (KindObject * KindStride) + i,
                placement.IsAttached ? "attached" : "object",
                name,
                placement.Position,
                task,
                Vector3d.Distance(eye, placement.Position)));
        }
    }

    private void AddDoors(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<PlacedDoor>? doors = kg.Mission.Doors?.Doors;

        // A missing door registry contributes nothing, because the loop condition tests the list
        // before every step. The elevator, interaction, pickup, camera and speaker loops below
        // guard the same way.
        for (int i = 0; doors is not null && i < doors.Count; i++)
        {
            PlacedDoor door = doors[i];
            string name = door.Task.Name;

            if (!Matches(needle, name, "door"))
            {
                continue;
            }

            into.Add(new InspectableEntity(
                (KindDoor * KindStride) + i,
                "door",
                name,
                door.DrawPosition,
                DescribeDoor(door),
                Vector3d.Distance(eye, door.DrawPosition)));
        }
    }

    private void AddElevators(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<PlacedElevator>? elevators = kg.Mission.Elevators?.Elevators;

        for (int i = 0; elevators is not null && i < elevators.Count; i++)
        {
            PlacedElevator elevator = elevators[i];
            string name = elevator.Task.Name;

            if (!Matches(needle, name, "elevator"))
            {
                continue;
            }

            // The status reads "moving" while the car travels, otherwise the current floor, e.g.
            // "floor 2".
            into.Add(new InspectableEntity(
                (KindElevator * KindStride) + i,
                "elevator",
                name,
                elevator.DrawPosition,
                elevator.State.IsMoving ? "moving" : $"floor {elevator.State.CurrentFloorIndex}",
                Vector3d.Distance(eye, elevator.DrawPosition)));
        }
    }

    private void AddInteractions(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<WorldInteraction>? interactions = kg.Mission.Interactions?.Items;

        for (int i = 0; interactions is not null && i < interactions.Count; i++)
        {
            WorldInteraction interaction = interactions[i];
            string name = interaction.Task.Name;

            // Interactions are filtered on "interaction" but labelled "action". Since "action" is
            // contained in "interaction", either word finds them.
            if (!Matches(needle, name, "interaction"))
            {
                continue;
            }

            // Interaction anchors, pickup positions and ladder origins are in world units and go
            // through Metres before the distance is taken.
            Vector3d at = Metres(interaction.Anchor);

            // The status is the interaction type's enum name in lower case.
            into.Add(new InspectableEntity(
                (KindInteraction * KindStride) + i,
                "action",
                name,
                at,
                interaction.Type.ToString().ToLowerInvariant(),
                Vector3d.Distance(eye, at)));
        }
    }

    /// <summary>
    /// Weapon pickups are listed before generic ones, each kind numbered from 0 on its own. The
    /// weapon's enum name serves as the searchable name.
    /// </summary>
    private void AddPickups(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<GunPickup>? guns = kg.Mission.GunPickups?.Items;

        for (int i = 0; guns is not null && i < guns.Count; i++)
        {
            GunPickup gun = guns[i];
            string name = gun.Weapon.ToString();

            if (!Matches(needle, name, "weapon"))
            {
                continue;
            }

            Vector3d at = Metres(gun.Position);

            into.Add(new InspectableEntity(
                (KindWeaponPickup * KindStride) + i,
                "weapon",
                name,
                at,
                gun.IsCollected ? "taken" : "available",
                Vector3d.Distance(eye, at)));
        }

        IReadOnlyList<GenericPickup>? pickups = kg.Mission.GenericPickups?.Items;

        for (int i = 0; pickups is not null && i < pickups.Count; i++)
        {
            GenericPickup pickup = pickups[i];
            string name = pickup.Task.Name;

            if (!Matches(needle, name, "pickup"))
            {
                continue;
            }

            Vector3d at = Metres(pickup.Position);

            into.Add(new InspectableEntity(
                (KindPickup * KindStride) + i,
                "pickup",
                name,
                at,
                pickup.IsCollected ? "taken" : "available",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddCameras(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<SecurityCamera>? cameras = kg.Mission.SecurityCameras?.Cameras;

        for (int i = 0; cameras is not null && i < cameras.Count; i++)
        {
            SecurityCamera camera = cameras[i];
            string name = camera.Task.Name;

            if (!Matches(needle, name, "camera"))
            {
                continue;
            }

            // Camera heads and speakers use the same 4096 division as Metres, written inline.
            Vector3d at = camera.HeadPositionUnits / 4096.0;

            // "destroyed" takes precedence over "alerted", so a destroyed camera never reads as
            // alerted.
            into.Add(new InspectableEntity(
                (KindCamera * KindStride) + i,
                "camera",
                name,
                at,
                camera.IsExploded ? "destroyed" : camera.IsDetection ? "alerted" : "watching",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddSpeakers(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        IReadOnlyList<AlarmSpeaker>? speakers = kg.Mission.AlarmSpeakers?.Speakers;

        for (int i = 0; speakers is not null && i < speakers.Count; i++)
        {
            AlarmSpeaker speaker = speakers[i];
            string name = speaker.Task.Name;

            if (!Matches(needle, name, "speaker"))
            {
                continue;
            }

            Vector3d at = speaker.PositionUnits / 4096.0;

            into.Add(new InspectableEntity(
                (KindSpeaker * KindStride) + i,
                "speaker",
                name,
                at,
                speaker.IsDestroyed ? "destroyed" : "alarm",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddLadders(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        // Ladders come from the scene, not from the mission registries.
        IReadOnlyList<LadderPlacement>? ladders = kg.Scene?.Ladders;

        for (int i = 0; ladders is not null && i < ladders.Count; i++)
        {
            LadderPlacement ladder = ladders[i];

            // A ladder has no name, so "ladder" is what every one of them answers to.
            if (!Matches(needle, "ladder", "ladder"))
            {
                continue;
            }

            Vector3d at = Metres(ladder.Origin);

            // The "ladder i" label is for display only, and every ladder reports the same
            // "climbable" status.
            into.Add(new InspectableEntity(
                (KindLadder * KindStride) + i,
                "ladder",
                $"ladder {i}",
                at,
                "climbable",
                Vector3d.Distance(eye, at)));
        }
    }

    private void AddTerrain(List<InspectableEntity> into, string needle, Vector3d eye)
    {
        // Terrain is listed once when present, under a fixed id and with its own summary as
        // status.
        if (kg.Terrain is null || !Matches(needle, "terrain", "terrain"))
        {
            return;
        }

        // Terrain has no single place; it is anchored at the origin.
        into.Add(new InspectableEntity(
            KindTerrain * KindStride,
            "terrain",
            "terrain",
            default,
            kg.Terrain.Summary,
            Vector3d.Distance(eye, default)));
    }

    /// <summary>
    /// Stays empty without a player. The eye line shows only the height of the player's camera, and
    /// the mode comes from PlayerMode, not from the player object.
    /// </summary>
    private void DetailPlayer(List<string> into)
    {
        if (kg.Player is null)
        {
            return;
        }

        into.Add(Position(kg.Player.Position));
        into.Add(Line($"yaw {kg.Player.Body.Yaw:0.00}   pitch {kg.Player.Body.Pitch:0.00}"));
        into.Add(Line($"eye {kg.Player.Camera.Position.Z:0.0} m   mode {(kg.PlayerMode ? "walking" : "free camera")}"));
        into.Add(Line($"dead {(kg.PlayerDead ? "yes" : "no")}   ladder {(kg.Player.IsOnLadder ? "yes" : "no")}"));
    }

    private void DetailSoldier(List<string> into, int index)
    {
        // Values come from the last snapshot, as of the last Describe, not from the live soldier.
        if (index < 0 || index >= _inspectorSoldiers.Count)
        {
            return;
        }

        SoldierSnapshot soldier = _inspectorSoldiers[index];

        into.Add(Position(soldier.Position));
        // Health goes through FormatHealth, so a negative fraction prints as "n/a".
        into.Add(Line($"animation {soldier.Animation}   health {FormatHealth(soldier.HealthFraction)}"));
        into.Add(Line($"dead {(soldier.IsDead ? "yes" : "no")}   cutscene actor {(soldier.IsCutsceneActor ? "yes" : "no")}"));
    }

    private void DetailPlacement(List<string> into, int index)
    {
        IReadOnlyList<WorldPlacement>? placements = kg.Scene?.Placements;

        if (placements is null || index < 0 || index >= placements.Count)
        {
            return;
        }

        WorldPlacement placement = placements[index];

        into.Add(Position(placement.Position));
        into.Add(Line($"model {placement.Instance.Name}   pack {placement.Instance.Model}"));
        into.Add(Line($"task {placement.TaskName}   type {placement.Owner.Type}"));
        // HasLightmap guards the LightmapEntryName call; without a lightmap the line reads "none".
        into.Add(Line($"lightmap {(placement.HasLightmap ? placement.LightmapEntryName() : "none")}"));
        into.Add(Line($"attached {(placement.IsAttached ? "yes" : "no")}   rotor {(placement.IsRotor ? "yes" : "no")}"));
    }

    private void DetailDoor(List<string> into, int index)
    {
        IReadOnlyList<PlacedDoor>? doors = kg.Mission.Doors?.Doors;

        if (doors is null || index < 0 || index >= doors.Count)
        {
            return;
        }

        PlacedDoor door = doors[index];

        into.Add(Position(door.DrawPosition));
        // Shows both the hinge angle and the slide fraction, since either can carry the door's
        // motion.
        into.Add(Line($"angle {door.State.AngleDegrees:0.0}°   slide {door.State.SlideFraction:0.00}"));
        into.Add(Line($"open {(door.State.IsFullyOpen ? "yes" : "no")}   closed {(door.State.IsFullyClosed ? "yes" : "no")}"));
        into.Add(Line($"sounding {(door.IsSounding ? "yes" : "no")}"));
    }

    private void DetailElevator(List<string> into, int index)
    {
        IReadOnlyList<PlacedElevator>? elevators = kg.Mission.Elevators?.Elevators;

        if (elevators is null || index < 0 || index >= elevators.Count)
        {
            return;
        }

        PlacedElevator elevator = elevators[index];

        into.Add(Position(elevator.DrawPosition));
        // Prints like "floor 2 of 5   moving no".
        into.Add(Line($"floor {elevator.State.CurrentFloorIndex} of {elevator.State.FloorCount}   moving {(elevator.State.IsMoving ? "yes" : "no")}"));
        into.Add(Line($"model {elevator.Model}   sounding {(elevator.IsSounding ? "yes" : "no")}"));
    }

    private void DetailInteraction(List<string> into, int index)
    {
        IReadOnlyList<WorldInteraction>? interactions = kg.Mission.Interactions?.Items;

        if (interactions is null || index < 0 || index >= interactions.Count)
        {
            return;
        }

        WorldInteraction interaction = interactions[index];

        into.Add(Position(Metres(interaction.Anchor)));
        into.Add(Line($"type {interaction.Type}   duration {interaction.DurationTicks} tick(s)"));
        into.Add(Line($"sprite {interaction.ActionSprite}   pickable {(interaction.IsPickable ? "yes" : "no")}"));
    }

    /// <summary>
    /// The kind chooses between the weapon and generic lists, so the same index means different
    /// entities in each.
    /// </summary>
    private void DetailPickup(List<string> into, int kind, int index)
    {
        if (kind == KindWeaponPickup)
        {
            IReadOnlyList<GunPickup>? guns = kg.Mission.GunPickups?.Items;

            if (guns is null || index < 0 || index >= guns.Count)
            {
                return;
            }

            GunPickup gun = guns[index];

            into.Add(Position(Metres(gun.Position)));
            into.Add(Line($"weapon {gun.Weapon}   taken {(gun.IsCollected ? "yes" : "no")}"));

            return;
        }

        IReadOnlyList<GenericPickup>? pickups = kg.Mission.GenericPickups?.Items;

        if (pickups is null || index < 0 || index >= pickups.Count)
        {
            return;
        }

        GenericPickup pickup = pickups[index];

        into.Add(Position(Metres(pickup.Position)));
        into.Add(Line($"task {pickup.Task.Name}   taken {(pickup.IsCollected ? "yes" : "no")}"));
    }

    private void DetailCamera(List<string> into, int index)
    {
        IReadOnlyList<SecurityCamera>? cameras = kg.Mission.SecurityCameras?.Cameras;

        if (cameras is null || index < 0 || index >= cameras.Count)
        {
            return;
        }

        SecurityCamera camera = cameras[index];

        // The head position is in world units and is divided as in Metres.
        into.Add(Position(camera.HeadPositionUnits / 4096.0));
        into.Add(Line($"active {(camera.IsActive ? "yes" : "no")}   moving {(camera.IsMoving ? "yes" : "no")}"));
        into.Add(Line($"detecting {(camera.IsDetection ? "yes" : "no")}   destroyed {(camera.IsExploded ? "yes" : "no")}"));
        into.Add(Line($"model {camera.HeadModelName}   task {camera.Task.Name}"));
    }

    private void DetailSpeaker(List<string> into, int index)
    {
        IReadOnlyList<AlarmSpeaker>? speakers = kg.Mission.AlarmSpeakers?.Speakers;

        if (speakers is null || index < 0 || index >= speakers.Count)
        {
            return;
        }

        AlarmSpeaker speaker = speakers[index];

        into.Add(Position(speaker.PositionUnits / 4096.0));
        into.Add(Line($"siren {speaker.SirenSound}   destroyed {(speaker.IsDestroyed ? "yes" : "no")}"));
        into.Add(Line($"task {speaker.Task.Name}"));
    }

    private void DetailLadder(List<string> into, int index)
    {
        IReadOnlyList<LadderPlacement>? ladders = kg.Scene?.Ladders;

        if (ladders is null || index < 0 || index >= ladders.Count)
        {
            return;
        }

        LadderPlacement ladder = ladders[index];

        into.Add(Position(Metres(ladder.Origin)));
        // Only the heights (Z) of the two mounts are shown, each converted to metres.
        into.Add(Line($"bottom {Metres(ladder.BottomMount).Z:0.0} m   top {Metres(ladder.TopMount).Z:0.0} m"));
        into.Add(Line($"facing {ladder.Facing:0.00}   player yaw {ladder.PlayerYaw:0.00}"));
    }

    private void DetailTerrain(List<string> into)
    {
        if (kg.Terrain is null)
        {
            return;
        }

        // The terrain writes its own lines into the already cleared list.
        kg.Terrain.Describe(into);
    }

    /// <summary>Resolves an entity's position from its id, or fails when it has none.</summary>
    private bool TryResolvePosition(int id, out Vector3d position)
    {
        // Every listed kind but terrain resolves here. Terrain returns false, so it cannot be
        // teleported to or projected.
        int kind = id / KindStride;
        int index = id % KindStride;

        // Each case checks that its source exists and that the index is in bounds. Every other
        // collection here is read live, so an id from an older Describe can resolve to a different
        // entity if that list changed in between.
        switch (kind)
        {
            case KindPlayer:
                if (kg.Player is not null)
                {
                    position = kg.Player.Position;
                    return true;
                }

                break;

            case KindSoldier:
                // Soldiers resolve from the snapshot, so teleporting or projecting to one targets
                // where it stood at the last Describe.
                if (index >= 0 && index < _inspectorSoldiers.Count)
                {
                    position = _inspectorSoldiers[index].Position;
                    return true;
                }

                break;

            case KindObject:
                WorldScene? scene = kg.Scene;

                if (scene is not null && index >= 0 && index < scene.Placements.Count)
                {
                    position = scene.Placements[index].Position;
                    return true;
                }

                break;

            case KindDoor:
                DoorRegistry? doors = kg.Mission.Doors;

                if (doors is not null && index >= 0 && index < doors.Doors.Count)
                {
                    position = doors.Doors[index].DrawPosition;
                    return true;
                }

                break;

            case KindElevator:
                ElevatorRegistry? elevators = kg.Mission.Elevators;

                if (elevators is not null && index >= 0 && index < elevators.Elevators.Count)
                {
                    position = elevators.Elevators[index].DrawPosition;
                    return true;
                }

                break;

            case KindInteraction:
                WorldInteractionRegistry? interactions = kg.Mission.Interactions;

                if (interactions is not null && index >= 0 && index < interactions.Items.Count)
                {
                    position = Metres(interactions.Items[index].Anchor);
                    return true;
                }

                break;

            case KindWeaponPickup:
                IReadOnlyList<GunPickup>? guns = kg.Mission.GunPickups?.Items;

                if (guns is not null && index >= 0 && index < guns.Count)
                {
                    position = Metres(guns[index].Position);
                    return true;
                }

                break;

            case KindPickup:
                IReadOnlyList<GenericPickup>? pickups = kg.Mission.GenericPickups?.Items;

                if (pickups is not null && index >= 0 && index < pickups.Count)
                {
                    position = Metres(pickups[index].Position);
                    return true;
                }

                break;

            case KindCamera:
                IReadOnlyList<SecurityCamera>? cameras = kg.Mission.SecurityCameras?.Cameras;

                if (cameras is not null && index >= 0 && index < cameras.Count)
                {
                    position = cameras[index].HeadPositionUnits / 4096.0;
                    return true;
                }

                break;

            case KindSpeaker:
                IReadOnlyList<AlarmSpeaker>? speakers = kg.Mission.AlarmSpeakers?.Speakers;

                if (speakers is not null && index >= 0 && index < speakers.Count)
                {
                    position = speakers[index].PositionUnits / 4096.0;
                    return true;
                }

                break;

            case KindLadder:
                WorldScene? worldScene = kg.Scene;

                if (worldScene is not null && index >= 0 && index < worldScene.Ladders.Count)
                {
                    position = Metres(worldScene.Ladders[index].Origin);
                    return true;
                }

                break;
        }

        // Unmatched kinds and out-of-range indices all end here with the origin and false.
        position = default;

        return false;
    }

    /// <summary>
    /// An empty needle accepts everything. Otherwise a case-insensitive substring of either the
    /// name or the kind text is enough, e.g. "DOO" matches any door through "door".
    /// </summary>
    private static bool Matches(string needle, string name, string kind)
        => needle.Length == 0
           || name.Contains(needle, StringComparison.OrdinalIgnoreCase)
           || kind.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Converts world units (4096 to the metre) to metres.</summary>
    private static Vector3d Metres(Vector3d units)
        => units / 4096.0;

    /// <summary>
    /// Death wins over health. A fraction in [0, 1) reads as hurt, e.g. 0.5 gives "hurt 0.50",
    /// while 1.0 and negative values both read as "alive".
    /// </summary>
    private static string DescribeSoldier(in SoldierSnapshot soldier)
    {
        if (soldier.IsDead)
        {
            return "dead";
        }

        float health = soldier.HealthFraction;

        return health is >= 0.0f and < 1.0f ? Line($"hurt {soldier.HealthFraction:0.00}") : "alive";
    }

    /// <summary>
    /// Fully open is tested first, then fully closed. Anything in between shows as moving with its
    /// current angle, e.g. "moving 45.0°".
    /// </summary>
    private static string DescribeDoor(PlacedDoor door)
        => door.State.IsFullyOpen
            ? "open"
            : door.State.IsFullyClosed
                ? "closed"
                : Line($"moving {door.State.AngleDegrees:0.0}°");

    /// <summary>
    /// Negative fractions print as "n/a"; others print with two decimals and a dot separator, e.g.
    /// 0.25 gives "0.25".
    /// </summary>
    private static string FormatHealth(float fraction)
        => fraction < 0.0f ? "n/a" : fraction.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each coordinate gets one decimal, e.g. "position 1.5, -2.0, 0.3", and the invariant culture
    /// keeps the dot in every locale.
    /// </summary>
    private static string Position(Vector3d at)
        => Line($"position {at.X:0.0}, {at.Y:0.0}, {at.Z:0.0}");

    /// <summary>Formats with the invariant culture, independent of the host's locale.</summary>
    private static string Line(FormattableString text)
        => FormattableString.Invariant(text);
}
