using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Textures;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Igi2.Hud;
using FentaTec.Presentation.Igi2.ViewModel;
using FentaTec.Presentation.Igi2.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2;

/// <summary>The IGI 2 presentation surface: world render, HUD and ViewModel producers.</summary>
public sealed partial class Igi2PresentationProvider : ITitlePresentationProvider
{
    /// <summary>The engine's fixed lightmap gain.</summary>
    public const float LightmapGain = 2f;

    /// <summary>Sun luminance at or below which the level counts as fully night.</summary>
    public const float NightLuminance = 0.05f;

    /// <summary>Sun luminance at or above which the level counts as fully day.</summary>
    public const float DayLuminance = 0.45f;

    /// <summary>Night factor above which the authored night is applied.</summary>
    public const float NightBoundNightfall = 0.5f;

    /// <summary>Authored hour used for the night lighting.</summary>
    public const float NightReferenceHour = 24f;

    /// <summary>Builds the renderers over the render abstraction.</summary>
    public Igi2PresentationProvider()
    {
        Presenters = new PresenterRegistry()
            .Add<HudPresentationRequest, ITitleHudPresenter>(CreateTitleHud)
            .Add<ViewModelPresentationRequest, ITitleViewModelPresenter>(CreateTitleViewModel)
            .Add<WorldPresentationRequest, IWorldPresenter>(CreateWorld)
            .Add<SkyPresentationRequest, ISkyPresenter>(CreateSky)
            .Add<GroundPresentationRequest, ITerrainPresenter>(CreateGround)
            .Add<ScenePresentationRequest, IForestPresenter>(CreateForest)
            .Add<ScenePresentationRequest, IWaterPresenter>(CreateWater)
            .Add<ScenePresentationRequest, IWeatherPresenter>(CreateWeather)
            .Add<MapComputerPresentationRequest, ITacticalComputerPresenter>(static (in MapComputerPresentationRequest request) =>
                new TacticalComputerRenderer(
                    request.Device,
                    request.Resources,
                    request.Logger,
                    request.ResolveText,
                    Igi2HudTheme.Theme,
                    new Igi2ComputerFont(request.Device, request.Resources.FileSystem, request.Logger)));
    }

    /// <inheritdoc/>
    public PresenterRegistry Presenters { get; }

    private static ITitleHudPresenter CreateTitleHud(in HudPresentationRequest request)
        => new Igi2HudRenderer(request.Device, request.Logger);

    private static ITitleViewModelPresenter CreateTitleViewModel(in ViewModelPresentationRequest request)
        => new Igi2ViewModelRenderer(
            request.Device,
            request.Resources,
            request.Logger,
            request.Work);

    private static IWorldPresenter CreateWorld(in WorldPresentationRequest request)
        => new WorldRenderer(
            request.Device,
            request.Resources,
            AssetFormatProfile.Igi2,
            request.Logger,
            BlendMode.AddColour);

    /// <summary>Builds the level's rain or snow from its rain-effect task: a pool of
    /// scattered layer offsets, the streak texture and the task's colour.</summary>
    private static IWeatherPresenter? CreateWeather(in ScenePresentationRequest request)
    {
        // Maps one raw draw to a float in [-2048, 2048): the low 16 bits become a fraction in [0,
        // 1), centred on zero by subtracting 0.5 and scaled by 4096. A raw 0 gives -2048, 32768
        // gives 0 and 65535 gives about 2047.9.
        static float Scatter(IgiRandom random) => (float)(((ushort)random.NextRaw() * (1.0 / 65536) - 0.5) * 4096);

        // Clamps to [0, 1] before scaling, so values out of range saturate at 0 or 255 instead of
        // wrapping in the byte cast. 0.5 gives 127, because the cast truncates.
        static byte Channel(float value) => (byte)(Math.Clamp(value, 0f, 1f) * 255);

        // Only the first rain-effect task in descendant order is used. Any later ones are ignored.
        var task = request.LevelRoot.Descendants().OfType<Igi2RainEffectTask>().FirstOrDefault();
        if (task is null)
        {
            return null;
        }

        // The precipitation textures live in the shared texture archive.
        ResourceRegistry textures = new(request.Resources.FileSystem, null);
        // When the shared archive is missing the registry stays empty, and the streak texture is
        // resolved against nothing.
        if (request.Resources.FileSystem.Exists("LOCAL:common/textures/textures.res"))
        {
            textures.Register("LOCAL:common/textures/textures.res",
                request.Resources.FileSystem.ReadAllBytes("LOCAL:common/textures/textures.res"),
                false);
        }

        TextureHandle streak = new Igi2TextureLoader(request.Device, textures, request.Logger)
            .Resolve(task.IsRain ? "LOCAL:common/textures/drop.tga" : "LOCAL:common/textures/snow.tex");

        // The same generator instance is handed on to RetailWeather, so its later draws continue
        // after the 384 consumed here.
        IgiRandom random = IgiRandom.Seeded();

        // A precomputed pool, presented as a prefix of the authored layer count.
        Vector3f[] offsets = new Vector3f[128];
        for (int layer = 0; layer < offsets.Length; layer++)
        {
            // Draws run in yaw, roll, pitch order. Reordering them would change which offset gets
            // which value for the same seed.
            float yaw = Scatter(random);
            float roll = Scatter(random);
            float pitch = Scatter(random);
            // Stored as pitch, yaw, roll, which differs from the draw order above.
            offsets[layer] = new Vector3f(pitch, yaw, roll);
        }

        RetailWeatherSettings settings = new(
            task.IsRain,
            task.TracelineStart,
            task.TracelineEnd,
            new Bgra32(
                Channel(task.Colour.Z),
                Channel(task.Colour.Y),
                Channel(task.Colour.X),
                Channel(task.Alpha)),
            () => task.IsActive);

        return new RetailWeather(
            request.Device,
            PrecipitationStyle.Igi2,
            settings,
            streak,
            random,
            offsets[..task.Layers]);
    }

    /// <summary>Reads IGI 2's forest (<see cref="Igi2Forest"/>). The model material
    /// slots resolve through the request's material lookup onto the shared texture
    /// loader.</summary>
    private IForestPresenter? CreateForest(in ScenePresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        ArgumentNullException.ThrowIfNull(request.Resources);
        ArgumentNullException.ThrowIfNull(request.Models);
        Igi2Forest forest = Igi2Forest.Build(request.LevelRoot, request.Resources, request.Logger);
        if (forest.IsEmpty)
        {
            return null;
        }

        Igi2TextureLoader textures = new(request.Device, request.Resources, request.Logger);
        // Captured into a local because the lambda below cannot capture the in-parameter.
        var material = request.MaterialTextures;
        // Services is optional. Without a config the forest falls back to high quality.
        Igi2GameConfig? config =
            request.Services is not null
            && request.Services.TryGet<Igi2GameConfig>(out Igi2GameConfig? found)
                ? found
                : null;
        return new Igi2ForestPresenter(
            request.Device,
            forest,
            request.Models,
            (model, slot) =>
            {
                // A null file name means the slot has no texture, and maps to TextureHandle.None.
                string? file = material(model, slot);
                return file is null
                    ? TextureHandle.None
                    : textures.Resolve(Igi2ModelTable.TextureResourceName(file));
            },
            request.Logger)
        {
            // Read live, so a quality toggle applies without a rebuild.
            HighQualityForests = () => config?.Gfx.HighQualityForests ?? true,
        };
    }

    /// <summary>Reads IGI 2's water bodies (<see cref="Igi2WaterSurface"/>) with their
    /// cubemaps, each body's environment-map slot from its water task, the terrain
    /// beneath and the level's sun and object ambient.</summary>
    private static IWaterPresenter? CreateWater(in ScenePresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        ArgumentNullException.ThrowIfNull(request.Resources);
        Igi2WaterSurface ocean = Igi2WaterSurface.Build(request.LevelRoot, request.Logger);
        if (ocean.IsEmpty)
        {
            return null;
        }

        Dictionary<int, WaterTask> tasks = [];
        // Tasks with a duplicate Id overwrite earlier ones, so the last one found in traversal
        // order wins.
        foreach (WaterTask task in Waters(request.LevelRoot))
        {
            tasks[task.Id] = task;
        }

        Igi2TerrainSurface terrain = Igi2TerrainSurface.Build(
            request.LevelRoot, request.Resources, request.Logger);
        Vector3f ambient = Igi2SceneAtmosphere.TryRead(request.LevelRoot, out Igi2SceneAtmosphere scene)
            ? scene.ObjectAmbient : Vector3f.Zero;
        // With no fixed-function sun, the water is lit by the object ambient alone, using zero
        // direction and colour.
        Igi2WaterLight light = Igi2FixedFunctionSun.TryRead(request.LevelRoot, out Igi2FixedFunctionSun rig)
            ? new Igi2WaterLight(rig.Direction, rig.Colour, ambient)
            : new Igi2WaterLight(Vector3f.Zero, Vector3f.Zero, ambient);
        IGraphicsDevice device = request.Device;
        ResourceRegistry resources = request.Resources;
        IFentaTecLogger? logger = request.Logger;
        return new Igi2WaterPresenter(
            device,
            ocean,
            sheet => LoadCubes(device, resources, tasks, sheet, logger),
            logger,
            taskId => tasks.TryGetValue(taskId, out WaterTask? task) ? task.EnvmapSlot : 0,
            terrain.WaterGroundAt,
            light);
    }

    /// <summary>
    /// A depth-first, pre-order walk that yields each water task before its own descendants. The
    /// level root itself is never yielded.
    /// </summary>
    private static IEnumerable<WaterTask> Waters(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            if (child is WaterTask water)
            {
                yield return water;
            }

            foreach (WaterTask nested in Waters(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The environment cubes of a sheet's water task, on the device in the order of the task's
    /// envmap slots, read from the mission's <c>envmaps/water_&lt;id&gt;.res</c>. A sheet whose
    /// task is unknown or names no maps has none; so does one whose archive is missing or whose
    /// maps will not load or upload, which is logged.
    /// </summary>
    private static IReadOnlyList<TextureHandle> LoadCubes(
        IGraphicsDevice device,
        ResourceRegistry resources,
        IReadOnlyDictionary<int, WaterTask> tasks,
        Igi2WaterSheet sheet,
        IFentaTecLogger? logger)
    {
        if (!tasks.TryGetValue(sheet.TaskId, out WaterTask? task) || task.EnvmapIndices.Count == 0)
        {
            return [];
        }

        string name = $"MISSION:{Igi2EnvironmentMap.ArchiveDirectory}/{Igi2EnvironmentMap.ArchiveName(task.Id)}";
        if (!resources.TryLoad(name, out ReadOnlyMemory<byte> data))
        {
            logger?.Warning(Igi2EnvironmentMap.LogCategory, $"Water {task.Id} has no environment maps: '{name}' is missing.");
            return [];
        }

        try
        {
            IReadOnlyList<Igi2EnvironmentMap> maps = Igi2EnvironmentMap.LoadAll(task, IresArchive.Read(data), logger);
            return maps.Select(map => map.Upload(device)).ToArray();
        }
        catch (Exception exception) when (exception is IlffFormatException or BitmapFormatException
            or InvalidOperationException or GraphicsDeviceException)
        {
            logger?.Warning(Igi2EnvironmentMap.LogCategory, $"Water {task.Id}'s environment maps did not load: {exception.Message}");
            return [];
        }
    }

    /// <summary>The authored daylight lightmap colour.</summary>
    public static readonly Vector3f DaylightColour = new(0.923077f, 0.788462f, 0.58f);

    /// <summary>The authored daylight ambient.</summary>
    public static readonly Vector3f DaylightAmbient = new(0.28308f, 0.288462f, 0.29f);

    private static ITerrainPresenter? CreateGround(in GroundPresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        ArgumentNullException.ThrowIfNull(request.Resources);
        Igi2TerrainSurface surface = Igi2TerrainSurface.Build(
            request.LevelRoot,
            request.Resources,
            request.Logger);
        if (surface.IsEmpty)
        {
            return null;
        }

        Igi2TextureLoader textures = new(request.Device, request.Resources, request.Logger);
        Igi2TerrainLodSettings? detail = Igi2TerrainLodSettings.Read(request.LevelRoot);
        // Without authored LOD settings, the overload without detail picks its own defaults.
        if (detail is null)
        {
            return new Igi2TerrainPresenter(
                request.Device,
                surface,
                textures.Resolve,
                request.Logger);
        }

        return new Igi2TerrainPresenter(
            request.Device,
            surface,
            detail.Value,
            textures.Resolve,
            request.Logger);
    }

    /// <summary>Resolves the level's flat sky into an <see cref="Igi2SkyPresenter"/>,
    /// or null when the level has no sky. The first directional light, when present,
    /// gives the direction towards the sun.</summary>
    private ISkyPresenter? CreateSky(in SkyPresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.LevelRoot);
        ArgumentNullException.ThrowIfNull(request.Resources);
        FlatSkyTask? sky = FindSky(request.LevelRoot);
        if (sky is null)
        {
            return null;
        }

        Igi2TextureLoader textures = new(
            request.Device,
            request.Resources,
            request.Logger);

        Igi2DirlightTask? sun = request.LevelRoot.Descendants()
            .OfType<Igi2DirlightTask>().FirstOrDefault();
        return new Igi2SkyPresenter(
            request.Device,
            sky,
            textures.Resolve,
            request.Logger)
        {
            TowardsSun = sun is null ? null : () => sun.Direction,
        };
    }

    /// <inheritdoc/>
    public SceneAtmosphere? ReadAtmosphere(GameTask levelRoot)
    {
        // The level's fog and ambient.
        return Igi2SceneAtmosphere.TryRead(levelRoot, out Igi2SceneAtmosphere scene)
            ? new SceneAtmosphere(scene.FogColour, scene.FogDensity, scene.Ambient)
            : null;
    }

    /// <inheritdoc/>
    public ModelLodPolicy? ReadModelLod(
        GameTask levelRoot,
        ResourceRegistry resources,
        IServiceCatalog? services = null)
    {
        // Without a catalog or an LOD table there is no policy, even if a config is present.
        if (services is null || !services.TryGet<ModelLodTable>(out ModelLodTable? table))
        {
            return null;
        }

        // The configured model detail, full when no configuration is present.
        float detail = services.TryGet<Igi2GameConfig>(out Igi2GameConfig? config)
            ? config.Gfx.ModelDetail : 1f;

        // The same baseline serves as both the near and the fog LOD settings.
        ModelLodSettings baseline = new(0f, 10f, 1f, 0f);
        return new ModelLodPolicy(
            baseline,
            table.Distances,
            screenResolution: 1f,
            fogLod: baseline,
            rules: ModelLodRules.Igi2(detail));
    }

    /// <inheritdoc/>
    public ObjectShading? ReadObjectShading(GameTask levelRoot)
    {
        // The lightmap gain and the level's fixed-function sun, when it has one.
        float gain = LightmapGain;
        // The sun is null when the level has no fixed-function rig, and the lightmap gain still
        // applies.
        FixedFunctionSun? sun = Igi2FixedFunctionSun.TryRead(levelRoot, out Igi2FixedFunctionSun rig)
            ? new FixedFunctionSun(rig.Ambient, rig.Colour, rig.Direction)
            : null;
        return new ObjectShading(gain, sun);
    }

    /// <inheritdoc/>
    public DeferredLighting? ReadDeferredLighting(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        Igi2SceneAtmosphere atmosphere = default;
        // The object ambient falls back to zero when the level has no atmosphere task.
        Vector3f objectAmbient = Igi2SceneAtmosphere.TryRead(levelRoot, out atmosphere)
            ? atmosphere.ObjectAmbient
            : Vector3f.Zero;

        // The night factor follows the sun's luminance
        // (r*0.2126+g*0.7152+b*0.0722), smoothed between night and day.
        float nightFactor = 0f;
        // With no directional light the night factor stays 0, so the level is always lit as day.
        if (DirectionalLightSettings.TryRead(levelRoot, out DirectionalLightSettings sun))
        {
            // Rec. 709 luma weights. A sun colour of (1, 1, 1) gives 1.0, well past DayLuminance.
            float luma = sun.Colour.X * 0.2126f + sun.Colour.Y * 0.7152f + sun.Colour.Z * 0.0722f;
            // Normalises luma across the night-to-day band [0.05, 0.45]. Below 0.05 the value
            // clamps to 0, and above 0.45 it clamps to 1.
            float t = Math.Clamp((luma - NightLuminance) / (DayLuminance - NightLuminance), 0f, 1f);
            // Smoothstep of t, inverted. Full luminance gives 0 and dark gives 1. For example,
            // luma 0.25 gives t = 0.5 and a night factor of 0.5, which is not above
            // NightBoundNightfall, so no authored night is applied.
            nightFactor = 1f - t * t * (3f - 2f * t);
        }

        // The authored night is only supplied once the factor is strictly past the bound, and it
        // pairs the daylight colour and ambient with the night reference hour.
        AuthoredNight? night = nightFactor > NightBoundNightfall
            ? new AuthoredNight(
                NightReferenceHour,
                DaylightColour,
                DaylightAmbient,
                true)
            : null;
        return new DeferredLighting(
            objectAmbient,
            nightFactor,
            night,
            true,
            null);
    }

    /// <summary>
    /// Returns the first flat sky in depth-first, pre-order, which means a child's subtree is
    /// searched before that child's later siblings. The root itself is not tested.
    /// </summary>
    private static FlatSkyTask? FindSky(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            if (child is FlatSkyTask sky)
            {
                return sky;
            }

            if (FindSky(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }
}
