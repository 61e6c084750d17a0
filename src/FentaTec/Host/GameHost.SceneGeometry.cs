/*
 * Draws the scene's geometry for a frame in order: sky, world objects, effect solids, terrain,
 * forest, title world models, then lying weapons, bombs and projectiles. Before drawing, it sets
 * the world's model detail level and its Vanilla-preset flags, along with fog and model ambient.
 * Fog switches between object and terrain settings around each stage and is restored afterwards.
 * It also sets _paintedLayers, which DrawForwardPass later reads to decide whether painted sky
 * layers draw again.
 */
using System.Numerics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.DevTools;
using FentaTec.Host.Services;
using FentaTec.Presentation;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private void DrawSceneGeometry(
        MapSceneView? mapScene,
        bool captured,
        Camera3D eye,
        Matrix4f projection,
        float verticalFieldOfView,
        float aspectRatio,
        bool cascadesRead,
        int cascadeCount,
        bool smoothPresentation,
        float tickBlend)
    {
        if (_world is { } worldForLod)
        {
            // Face-group blending and glow collection are on only under the Vanilla preset;
            // DrawForwardPass reads both.
            worldForLod.Lod = ActiveModelLod();
            worldForLod.FaceGroupBlending =
                Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current == Core.Configuration.Presets.GraphicsPreset.Vanilla;
            worldForLod.CollectGlows =
                Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current == Core.Configuration.Presets.GraphicsPreset.Vanilla;
        }

        // Retail fog applies only when its setting is on and the computer map is not clear;
        // otherwise fog is off.
        bool retailAir = FogCVars.RetailFog.Value && !ComputerMapClear;
        _device.SetFog(retailAir ? RetailAir(_globalLight.ObjectFog) : SceneFog.None);
        // Objects take the global light's ambient only under baked lighting, otherwise the default
        // ambient.
        _device.SetModelAmbient(_gi.EffectiveLighting == LightingModel.Baked ? _globalLight.ObjectAmbient : GlobalLightSettings.DefaultAmbient);
        float paintedLayers;
        bool renderSkyPass;
        // The sky draws when there is no map scene, or when there is one but the computer flight
        // is flying.
        if (mapScene is null || _computerFlight.IsFlying)
        {
            // The sun's elevation warms the sky's tint.
            _sky?.SetSunTint(TimeOfDayLighting.SkyWarmthTint(
                (_timeOfDay.EffectiveSun ?? _timeOfDay.Sun)?.Direction.Z ?? 1f));
            // The game's own sky always counts as fully painted (1); any other sky takes
            // PaintedSkyShare.
            paintedLayers = _sky is { IsGameOwnSky: true } ? 1f : PaintedSkyShare();
            _device.SetPaintedSkyWeight(paintedLayers, _sky is { IsGameOwnSky: true });
            renderSkyPass = captured && _sky is { HasSky: true } && paintedLayers > 0f;
            // Only a painted sky that is not the game's own draws its layers
            // again in the forward pass.
            _paintedLayers = renderSkyPass && _sky is { IsGameOwnSky: false } ? paintedLayers : 0f;
            if (_sky is { } layers)
            {
                layers.LayersApart = _paintedLayers > 0f;
            }
            if (renderSkyPass)
            {
                _device.SetPaintedSky(true);
            }
            // The retail preset draws the sky without the retail fog.
            bool stockFogOff = retailAir &&
                               Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current ==
                               Core.Configuration.Presets.GraphicsPreset.Vanilla;
            // Fog is off only while the sky draws and then goes back to the object fog.
            if (stockFogOff)
            {
                _device.SetFog(SceneFog.None);
            }
            _sky?.Draw(new SkyFrame(eye, projection, _loop.TimeSource.Milliseconds / 1000f));
            if (stockFogOff)
            {
                _device.SetFog(RetailAir(_globalLight.ObjectFog));
            }
            if (renderSkyPass)
            {
                _device.SetPaintedSky(false);
            }
        }
        if (captured)
        {
            _device.SetMaterialOverride(SurfaceMaterial.Default);
        }
        // The second option follows the world-occlusion setting.
        _world.Draw(_scene, eye, projection, new WorldDrawOptions(
            0f,
            GeometryCVars.WorldOcclusion.Value,
            false, false, true));
        EndStageIfSlow("the sky and the world's objects");
        // The effect solids sit in the scene's depth, so opaque objects in
        // front of them occlude them.
        _effects.DrawSolids(in eye, in projection, smoothPresentation ? tickBlend : 1f);
        if (captured)
        {
            _device.SetMaterialOverride(SurfaceMaterial.Default);
        }

        if (retailAir)
        {
            // Terrain fog is in force only while the terrain draws; object fog returns below.
            _device.SetFog(RetailAir(_globalLight.TerrainFog));
        }

        var visibility = _world.Visibility;
        // Without visibility data the outside counts as visible; any outside clip bounds both
        // terrain and forest and is cleared afterwards.
        bool outsideVisible = visibility?.IsOutsideVisible ?? true;
        var outsideClip = visibility?.OutsideClip;
        if (outsideClip.HasValue)
        {
            _device.SetDrawClip(outsideClip);
        }

        // A positive terrain view distance from the options wins over the terrain-detail setting.
        OutsideTerrain?.Draw(new TerrainFrame(
            eye,
            projection,
            verticalFieldOfView,
            aspectRatio,
            _options.TerrainViewDistance > 0 ? _options.TerrainViewDistance : GeometryCVars.TerrainDetail.Value,
            captured,
            GeometryCVars.TerrainOcclusion.Value,
            cascadesRead && cascadeCount > 0));
        EndStageIfSlow("the terrain");

        if (retailAir)
        {
            _device.SetFog(RetailAir(_globalLight.ObjectFog));
        }

        if (outsideVisible)
        {
            bool stockDraw = Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current ==
                              Core.Configuration.Presets.GraphicsPreset.Vanilla;
            if (stockDraw && retailAir && _forest is not null)
            {
                // The forest takes the object fog at a thinner share of the
                // terrain fog's density.
                var forestFog = RetailAir(_globalLight.ObjectFog);
                // The forest's fog density is 0.8 times the terrain fog's, e.g. 0.01 becomes
                // 0.008.
                forestFog = forestFog with { DensityPerMetre = RetailAir(_globalLight.TerrainFog).DensityPerMetre * 0.8f };
                _device.SetFog(forestFog);
            }
            // The forest gets frustum half-tangents: a 60° vertical field of view gives about
            // 0.577, times 16/9 gives about 1.026 horizontally.
            _forest?.Draw(new ForestFrame(
                eye,
                MathF.Tan(verticalFieldOfView * 0.5f) * aspectRatio,
                MathF.Tan(verticalFieldOfView * 0.5f),
                stockDraw,
                _world.Shading.Sun?.Direction ?? Vector3f.Zero));
            if (stockDraw && retailAir && _forest is not null)
            {
                _device.SetFog(RetailAir(_globalLight.ObjectFog));
            }
        }

        if (outsideClip.HasValue)
        {
            _device.SetDrawClip(null);
        }

        EndStageIfSlow("the forest");
        _world.IssueOcclusionQueries(eye);
        DrawTitleWorldModels(in eye, in projection);
        // Weapons and projectiles in flight draw with object motion on.
        _device.SetObjectMotion(true, 0);
        WorldView?.DrawLyingWeapons(ref eye, ref projection);
        DrawBombs(in eye, in projection);
        WorldView?.DrawProjectiles(
            ref eye, ref projection, smoothPresentation ? tickBlend : 1f);
        _device.SetObjectMotion(false, 0);
    }
}
