/*
 * Two jobs share this part of the host. The first is an offline lightmap check: it enumerates
 * targets, bakes direct and sky light, builds albedo triangles and a BVH, and then bakes bounces.
 * It then logs coverage and sample texels and writes normal and radiance bitmaps for the largest
 * pages. The second is per-frame submission of local lights: it picks the nearest fixtures,
 * converts them to eye-relative and eye-space form, and fills the device list, the storm backdrop
 * copy and the shadow-map assignment. It finishes with the flashlight, the viewport and the stage
 * timing. Small helpers provide the lamp ordering eye, people positions in metres, and a four-slot
 * occlusion field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Threading;
using GarnoVik.Game.World;
using GarnoVik.Host.Infrastructure;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Lighting;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Steps run strictly in sequence: each bake is passed through Stepping.Drain before the next
    /// step reads the targets or triangles.
    /// </summary>
    private void DumpLightmapVerification(WorldScene scene, WorldRayCast rayCast, Vector3f sunDirection, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var targets = LightmapBaker.EnumerateTargets(scene);
        // Texel coverage is totalled over every target only for the log line below.
        long coveredTexels = 0L, totalTexels = 0L;
        foreach (var target in targets)
        {
            totalTexels += target.Texels.Length;
            foreach (var texel in target.Texels)
                if (texel.IsCovered) coveredTexels++;
        }
        _logger.Information("Lightmap", $"Enumerated {targets.Count} target(s); {coveredTexels}/{totalTexels} texels covered.");

        // Without a sun, white light and a 0.3 grey ambient are used; the same ambient is reused
        // for the bounce pass.
        var sunColour = _timeOfDay.Sun?.Colour ?? new Vector3f(1f, 1f, 1f);
        var sunAmbient = _timeOfDay.Sun?.Ambient ?? new Vector3f(0.3f, 0.3f, 0.3f);

        // Direct + sky lighting with a 64-ray hemisphere.
        Stepping.Drain(LightmapBaker.BakeDirectAndSky(targets, rayCast, sunDirection, sunColour, sunAmbient, 64, _work));

        var triangles = LightmapBaker.BuildTriangles(scene, targets, _resources!);
        // A triangle counts as coloured when any albedo channel is more than 0.02 from 0.5 grey.
        // For example, (0.51,0.5,0.5) does not count and (0.6,0.5,0.5) does.
        int coloured = triangles.Count(t =>
            MathF.Abs(t.Albedo.X - 0.5f) > 0.02f || MathF.Abs(t.Albedo.Y - 0.5f) > 0.02f ||
            MathF.Abs(t.Albedo.Z - 0.5f) > 0.02f);
        var middle = triangles[triangles.Length / 2].Albedo;
        _logger.Information("Lightmap", FormattableString.Invariant(
            $"Albedo: {coloured}/{triangles.Length} triangles got a resolved colour; samples ({triangles[0].Albedo.X:F2},{triangles[0].Albedo.Y:F2},{triangles[0].Albedo.Z:F2}) ({middle.X:F2},{middle.Y:F2},{middle.Z:F2})."));

        var bvh = LightmapBvh.Build(triangles);
        _logger.Information("Lightmap", $"Built a BVH over {triangles.Length} triangle(s); gathering bounces.");
        Stepping.Drain(LightmapBaker.BakeBounces(targets, triangles, bvh, sunAmbient, 4, 64, _work));

        // The largest page is chosen by texel count; FirstOrDefault gives null when there are no
        // targets, which skips this report.
        var largest = targets.OrderByDescending(t => t.Texels.Length).FirstOrDefault();
        if (largest is not null)
        {
            int covered = 0;
            foreach (var texel in largest.Texels) if (texel.IsCovered) covered++;
            var origin = scene.Placements[largest.PlacementIndex].Position;
            _logger.Information("Lightmap", FormattableString.Invariant($"Largest page p{largest.PlacementIndex} {largest.Width}x{largest.Height}: {covered} covered, placement at ({origin.X:F1},{origin.Y:F1},{origin.Z:F1})."));
            int reported = 0;
            // Only the first four covered texels are logged, in array order, with position, normal
            // and radiance after bounces.
            for (int i = 0; i < largest.Texels.Length && reported < 4; i++)
            {
                if (!largest.Texels[i].IsCovered) continue;
                var texel = largest.Texels[i];
                var bounced = largest.Radiance[i];
                _logger.Information("Lightmap", FormattableString.Invariant($"  texel {i}: pos ({texel.WorldPosition.X:F1},{texel.WorldPosition.Y:F1},{texel.WorldPosition.Z:F1}) n ({texel.Normal.X:F2},{texel.Normal.Y:F2},{texel.Normal.Z:F2}) rad ({bounced.X:F2},{bounced.Y:F2},{bounced.Z:F2})"));
                reported++;
            }
        }

        int dumped = 0;
        // The six largest pages are written, each with a stem such as lm_p3_r1_64x32 built from
        // placement, record and size.
        foreach (var target in targets.OrderByDescending(t => t.Texels.Length).Take(6))
        {
            string stem = FormattableString.Invariant($"lm_p{target.PlacementIndex}_r{target.RecordIndex}_{target.Width}x{target.Height}");
            var normals = new Bgra32[target.Texels.Length];
            LightmapBaker.DumpTargetNormals(target, normals);
            BitmapWriter.Write(Path.Combine(outputDirectory, stem + "_normal.bmp"), target.Width, target.Height, normals);
            // Radiance is dumped at a 1× exposure.
            var radianceBmp = new Bgra32[target.Texels.Length];
            LightmapBaker.DumpTargetRadiance(target, radianceBmp, 1f);
            BitmapWriter.Write(Path.Combine(outputDirectory, stem + "_radiance.bmp"), target.Width, target.Height, radianceBmp);
            dumped++;
        }
        _logger.Information("Lightmap", $"Dumped {dumped} page(s) to {outputDirectory}.");
    }

    /// <summary>
    /// Falls back to the zero vector when there is no camera.
    /// </summary>
    private Vector3d LampOrderEye => _camera?.Position ?? default;

    /// <summary>
    /// Appends to the caller's list without clearing it: the player first, then every live occupant
    /// not marked dead, all converted with ToMetres.
    /// </summary>
    private void LampMapPeople(List<Vector3d> people)
    {
        var player = HostedPlayer;
        if (player is not null)
            people.Add(WorldScene.ToMetres(player.Body.Position));
        var soldiers = _soldiers;
        if (soldiers is not null)
        {
            foreach (var occupant in soldiers.LiveOccupants())
            {
                if (!occupant.IsDead)
                    people.Add(WorldScene.ToMetres(occupant.Position));
            }
        }
    }

    /// <summary>
    /// Returns null when the field is missing, its clipmaps are invalid, or the clamped level count
    /// is zero. Levels are capped at four and at the number of origins. All four slots are filled
    /// by repeating the last valid level, so two levels give slots 0,1,1,1. The two arrays are
    /// reused on every call.
    /// </summary>
    private LampOcclusionField? LampFieldFor(GlobalDistanceField field)
    {
        if (field is null || !field.Clipmaps.IsValid) return null;
        var s = field.Settings;
        int levels = Math.Clamp(s.Levels, 0, Math.Min(4, field.Origins.Count));
        if (levels <= 0) return null;
        for (int i = 0; i < 4; i++)
        {
            int li = Math.Min(i, levels - 1);
            _lampFieldVoxels[i] = s.VoxelSizeOf(li);
            _lampFieldRanges[i] = field.RangeOfLevel(li);
        }
        return new LampOcclusionField(field.Clipmaps, levels, s.Resolution,
            field.Origins[0], field.Origins[Math.Min(1, levels - 1)],
            field.Origins[Math.Min(2, levels - 1)], field.Origins[Math.Min(3, levels - 1)],
            _lampFieldVoxels, _lampFieldRanges);
    }

    /// <summary>Packs the world + flashlight lights into the frame's deferred listing.</summary>
    private void SubmitLocalLights(FrameLoopState state, bool captured, Camera3D eye,
        Matrix4f unjitteredProjection, bool flashlightShown, Camera3D flashlightBody,
        MapSceneView? mapScene, SceneTargetDescription sceneTarget)
    {
        float lampScale = LocalLightCVars.LocalLightScale.Value;
        float lampRange = LocalLightCVars.LocalLightRange.Value;
        _stormLampCount = 0;
        // When any condition fails, no local lights are set here and _stormLampCount stays 0.
        if (captured && lampScale > 0f && _gi.EffectiveLighting != LightingModel.None && _gi.LightFixtures.Count > 0)
        {
            // Positions and directions go to eye space through the transpose.
            var toLampSpace = eye.Orientation.Transposed();
            int lightCount = _lamps.SelectNearest(eye.Position, lampRange);
            for (int i = 0; i < lightCount; i++)
            {
                var fixture = _gi.LightFixtures[_lamps.NearestOrder[i]];
                // The subtraction is done in double before converting to float, so large world
                // coordinates keep precision near the eye.
                var world = new Vector3f(
                    (float)(fixture.Position.X - eye.Position.X),
                    (float)(fixture.Position.Y - eye.Position.Y),
                    (float)(fixture.Position.Z - eye.Position.Z));
                int fixtureIndex = _lamps.NearestOrder[i];
                // The level defaults to 1 without a switchboard. Intensity is capped at 1.5, so
                // intensity 3, scale 0.8 and level 0.5 give 1.5×0.8×0.5 = 0.6.
                float dayLevel = _gi.LampSwitchboard?.LevelOf(fixtureIndex) ?? 1f;
                float strength = MathF.Min(fixture.Intensity, 1.5f) * lampScale * dayLevel;
                var colour = fixture.Colour;
                // A tint is multiplied in per channel only when it differs from white.
                if (_gi.LampSwitchboard?.TintOf(fixtureIndex) is { } tint && tint != Vector3f.One)
                    colour = new Vector3f(colour.X * tint.X, colour.Y * tint.Y, colour.Z * tint.Z);
                var dir = fixture.IsDirectional ? toLampSpace.Transform(fixture.Direction) : default;
                // The storm backdrop's copy, in world orientation.
                _stormLamps[i] = new StormLamp(
                    world, fixture.Radius * lampRange, colour * strength,
                    fixture.IsDirectional ? fixture.Direction : default);
                // Extent is floored at 0.05; the rectangle axis, scaled by half length, and the
                // half width are set only for fixtures with a rectangle.
                _localLightScratch[i] = new DeferredLocalLight(toLampSpace.Transform(world),
                    fixture.Radius * lampRange, colour, strength, dir, MathF.Max(fixture.Extent, 0.05f),
                    fixture.HasRect ? toLampSpace.Transform(fixture.Axis) * fixture.HalfLength : default,
                    fixture.HasRect ? fixture.HalfWidth : 0f);
            }
            // Only the first lightCount scratch entries are passed, so stale entries beyond that
            // are ignored.
            _device.SetLocalLights(_localLightScratch.AsSpan(0, lightCount));
            // Shadow maps are assigned against the unjittered projection.
            _lampMaps.Assign(lightCount, in unjitteredProjection, _localLightScratch, _lamps.NearestOrder, _gi.LightFixtures);
            _lampMaps.AssignCoarse(lightCount, _lamps.NearestOrder);
            // Records how many storm lamp entries are valid this frame.
            _stormLampCount = lightCount;
            _device.SetLampOcclusionField(LampFieldFor(_gi.DistanceField));
        }
        // The flashlight is submitted on every call, outside the lamp branch. It is shown only
        // when captured, enabled and the player is alive. The walls reference is cached on first
        // use through ??=.
        _flashlight.Submit(captured && flashlightShown && !_mission.IsPlayerDead,
            _menuFlow.MenuMode && _menuFlow.PauseMenu, in flashlightBody, in eye,
            Viewpoint?.IsThirdPersonEngaged ?? false, _loop.TimeSource.Milliseconds,
            _flashlightWalls ??= ThirdPersonWalls);
        if (mapScene is not null)
        {
            // The viewport covers the scene target when captured and the window otherwise.
            var viewport = new Viewport(0, 0, captured ? sceneTarget.Width : _window.Width,
                captured ? sceneTarget.Height : _window.Height);
            _device.SetViewport(ref viewport);
        }
        // Without capture, the current stage timing is closed and user interface timing begins.
        if (!captured)
        {
            _device.EndStageTiming();
            _device.BeginStageTiming(RenderStage.UserInterface);
        }
    }
}
