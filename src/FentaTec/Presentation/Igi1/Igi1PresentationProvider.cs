/*
 * Maps each presentation request type to a factory that builds the matching renderer or view, and
 * reads three policies from a level: night lighting, object shading and model level of detail. The
 * registry is built once per instance as a chain of Add calls, each keyed by a request type and
 * the interface it produces. The mission factories return null when the request's gameplay is not
 * Igi1Gameplay, so gameplay of any other type gets none of those views. Each policy reader takes
 * the level's root task, throws on null, and returns null when the level lacks the settings it
 * needs.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Igi1.Menus;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.Presentation.Lighting;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// The presentation layer's contribution to Project I.G.I. 1: its presenters, and the night lighting,
/// object shading and model level-of-detail policies read from a level.
/// </summary>
public sealed class Igi1PresentationProvider : ITitlePresentationProvider
{
    /// <summary>
    /// Several request types are registered more than once, each time paired with a different
    /// result interface, so one request can yield several presenters.
    /// </summary>
    public PresenterRegistry Presenters { get; } = new PresenterRegistry()
        .Add<RetailMenusRequest, IRetailMenus>(static (in request) => new Igi1RetailMenus(in request))
        .Add<MissionEffectsRequest, IMissionImpactView>(static (in request) =>
        {
            // Returning null leaves the effects view unset for any other gameplay, and the pattern
            // variable gives the typed gameplay that the impact view needs.
            if (request.Gameplay is not Igi1Gameplay gameplay) return null;

            // The impact renderer and the explosion effects share the request's device and
            // resources, and only the impact renderer also gets the file system.
            return new Igi1ImpactView(
                new RetailImpactRenderer(request.Device, request.Resources, request.FileSystem),
                new RetailExplosionEffects(request.Device, request.Resources),
                gameplay);
        })
        .Add<MissionPresentationRequest, IMissionHudOverlay>(static (in request) =>
            request.Gameplay is not Igi1Gameplay gameplay ? null : new Igi1HudOverlay(request.Device, gameplay))
        .Add<MissionPresentationRequest, IMissionFirstPersonView>(static (in request) =>
            request.Gameplay is not Igi1Gameplay gameplay ? null : new Igi1FirstPersonView(request.Device, () => gameplay.World.Player, () => gameplay.World.Solids, request.Logger))
        .Add<MissionPresentationRequest, IMissionWorldView>(static (in request) =>
            request.Gameplay is not Igi1Gameplay gameplay ? null : new Igi1WorldView(gameplay))
        .Add<MissionPresentationRequest, IMissionViewpoint>(static (in request) =>
            request.Gameplay is not Igi1Gameplay gameplay ? null : new Igi1Viewpoint(gameplay, request.Logger))
        .Add<SoldierPresentationRequest, ISoldierBodies>(static (in request) => new SoldierRenderer(
            request.Device, request.Resources, request.Logger, request.Magic)
        {
            DetailMaps = request.DetailMaps,
            Sun = request.Sun,
            Lod = request.Lod
        })
        .Add<WorldPresentationRequest, IWorldPresenter>(CreateWorld)
        .Add<SkyPresentationRequest, ISkyPresenter>(CreateSky)
        .Add<ViewModelPresentationRequest, IViewModelPresenter>(CreateViewModel)
        .Add<ViewModelPresentationRequest, IHeldWeaponPresenter>(CreateHeldWeapon)
        .Add<ViewModelPresentationRequest, IGrenadePresenter>(CreateGrenades)
        .Add<ViewModelPresentationRequest, IMissilePresenter>(CreateMissiles)
        .Add<ViewModelPresentationRequest, IGunPickupPresenter>(CreateGunPickups)
        .Add<EffectsPresentationRequest, IBulletMarkPresenter>(CreateBulletMarks)
        .Add<EffectsPresentationRequest, ICameraStatusLightPresenter>(CreateCameraStatusLights)
        .Add<HudPresentationRequest, IHudPresenter>(CreateHud)
        .Add<HudPresentationRequest, IRemasteredHudPresenter>(CreateRemasteredHud)
        .Add<MapComputerPresentationRequest, IMapComputerPresenter>(CreateMapComputer)
        .Add<MapComputerPresentationRequest, ITacticalComputerPresenter>(CreateTacticalComputer)
        .Add<ComputerHighlightRequest, IComputerHighlightCatalogue>(CreateComputerHighlights)
        .Add<TerrainPresentationRequest, ITerrainPresenter>(CreateTerrain)
        .Add<ScenePresentationRequest, IWeatherPresenter>(CreateWeather);

    /// <summary>
    /// Returns null when the level has no rain effect, so a level without one gets no weather
    /// presenter at all.
    /// </summary>
    private static IWeatherPresenter? CreateWeather(in ScenePresentationRequest request)
    {
        var rain = RainRenderer.FindRainEffect(request.LevelRoot);
        if (rain is null) return null;

        var style = PrecipitationStyle.Igi1;
        // The precipitation settings are read from the rain effect found in the level, and are
        // then passed by reference.
        var settings = RetailWeather.ReadIgi1(rain);

        // LoadTexture receives two candidate names for the snow texture: a local file path and the
        // loaded pack's resource name for "snow".
        return new RetailWeather(request.Device, style, in settings,
            RetailWeather.LoadTexture(request.Device, request.Resources, ["LOCAL:common/textures/snow.tex", LoadedPack.TextureResourceName("snow")]));
    }

    /// <summary>
    /// World geometry uses the I.G.I. 1 asset format profile and Modulate2X blending.
    /// </summary>
    private static IWorldPresenter CreateWorld(in WorldPresentationRequest request) =>
        new WorldRenderer(request.Device, request.Resources, AssetFormatProfile.Igi1, request.Logger, BlendMode.Modulate2X);

    /// <summary>
    /// The sky is built from the level root and the request's far plane.
    /// </summary>
    private static ISkyPresenter CreateSky(in SkyPresentationRequest request) =>
        new SkyRenderer(request.Device, request.FileSystem, request.LevelRoot, request.FarPlane, request.Logger);

    /// <summary>
    /// The plain view model is the only view-model factory that does not go through MagicOf, so it
    /// needs no magic-object table.
    /// </summary>
    private static IViewModelPresenter CreateViewModel(in ViewModelPresentationRequest request) =>
        new ViewModelRenderer(request.Device, request.Resources, request.Logger);

    private static IHeldWeaponPresenter CreateHeldWeapon(in ViewModelPresentationRequest request) =>
        new HeldWeaponRenderer(request.Device, request.Resources, MagicOf(in request), request.Logger);

    private static IGrenadePresenter CreateGrenades(in ViewModelPresentationRequest request) =>
        new GrenadeRenderer(request.Device, request.Resources, MagicOf(in request), request.Logger);

    private static IMissilePresenter CreateMissiles(in ViewModelPresentationRequest request) =>
        new MissileRenderer(request.Device, request.Resources, MagicOf(in request), request.Logger);

    private static IGunPickupPresenter CreateGunPickups(in ViewModelPresentationRequest request) =>
        new GunPickupRenderer(request.Device, request.Resources, MagicOf(in request), request.Logger);

    /// <summary>
    /// Shared by the held-weapon, grenade, missile and gun-pickup factories. A request whose Magic
    /// is null makes them throw InvalidOperationException instead of returning a renderer.
    /// </summary>
    private static MagicObjectRegistry MagicOf(in ViewModelPresentationRequest request) =>
        request.Magic ?? throw new InvalidOperationException(
            "Project I.G.I.'s view model needs its magic-object table, and the request carries none.");

    private static IBulletMarkPresenter CreateBulletMarks(in EffectsPresentationRequest request) =>
        new BulletMarkRenderer(request.Device, request.Resources, request.Logger);

    private static ICameraStatusLightPresenter CreateCameraStatusLights(in EffectsPresentationRequest request) =>
        new CameraStatusLightRenderer(request.Device, request.Logger);

    private static IHudPresenter CreateHud(in HudPresentationRequest request) =>
        new StatusScreenRenderer(request.Device, request.Logger);

    private static IRemasteredHudPresenter CreateRemasteredHud(in HudPresentationRequest request) =>
        new RemasteredHudRenderer(request.Device, request.Logger);

    private static IMapComputerPresenter CreateMapComputer(in MapComputerPresentationRequest request) =>
        new MapComputerRenderer(request.Device, request.Logger, request.Gameplay);

    /// <summary>
    /// The tactical computer receives the request's ResolveText delegate along with the resources.
    /// </summary>
    private static ITacticalComputerPresenter CreateTacticalComputer(in MapComputerPresentationRequest request) =>
        new TacticalComputerRenderer(request.Device, request.Resources, request.Logger, request.ResolveText);

    /// <summary>
    /// The highlight catalogue is built from the level root and the request's variables, without a
    /// device.
    /// </summary>
    private static IComputerHighlightCatalogue CreateComputerHighlights(in ComputerHighlightRequest request) =>
        new ComputerHighlightCatalog(request.LevelRoot, request.Variables);

    /// <summary>
    /// Terrain receives both the detail maps and the derived detail from the request.
    /// </summary>
    private static ITerrainPresenter CreateTerrain(in TerrainPresentationRequest request) =>
        new TerrainRenderer(request.Device, request.Surface, request.Logger, request.DetailMaps, request.DerivedDetail);

    /// <summary>A sky dome whose mean luminance is at or below this marks a night level.</summary>
    public const float NightSkyLuminance = 0.4f;

    /// <summary>
    /// The hour that ReadDeferredLighting gives to AuthoredNight for every night level.
    /// </summary>
    public const float NightReferenceHour = 24f;

    /// <summary>
    /// Passed unchanged as the NightExposureDrop of the deferred lighting.
    /// </summary>
    public const float NightExposureDrop = 0.2f;

    /// <summary>
    /// A level counts as night only when its sky dome colours can be read and their mean luminance
    /// is at most 0.4. For example, 0.35 yields night lighting, while 0.5 or unreadable sky colours
    /// yield null. A luminance of exactly 0.4 still counts as night.
    /// </summary>
    public DeferredLighting? ReadDeferredLighting(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        if (!SkyDomeColours.TryRead(levelRoot, out var sky) || sky.MeanLuminance > NightSkyLuminance) return null;

        // The ambient comes from the level's global light settings. The night uses the fixed
        // reference hour and the daylight colour and ambient below.
        return new DeferredLighting(
            Ambient: GlobalLightSettings.Read(levelRoot).ObjectAmbient,
            // Only a night level gets here, so the night is complete.
            Nightfall: 1f,
            Night: new AuthoredNight(NightReferenceHour, DaylightColour, DaylightAmbient),
            NightExposureDrop: NightExposureDrop);
    }

    /// <summary>
    /// The daylight colour and ambient are handed to AuthoredNight together with the reference
    /// hour.
    /// </summary>
    public static readonly Vector3f DaylightColour = new(0.923077f, 0.769231f, 0.615385f);

    public static readonly Vector3f DaylightAmbient = new(0.230769f, 0.288462f, 0.326923f);

    /// <summary>
    /// Returns null when the level has no directional light. Otherwise it keeps the default
    /// lightmap gain and builds a fixed-function sun from the object ambient and that light's
    /// colour and direction.
    /// </summary>
    public ObjectShading? ReadObjectShading(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        return DirectionalLightSettings.TryRead(levelRoot, out var sun)
            ? new ObjectShading(
                ObjectShading.Default.LightmapGain,
                new FixedFunctionSun(GlobalLightSettings.Read(levelRoot).ObjectAmbient, sun.Colour, sun.Direction))
            : null;
    }

    /// <summary>
    /// Returns null when the level declares no LODSettings task. Otherwise it builds rigid and
    /// skinned settings from that task's values.
    /// </summary>
    public FentaTec.Presentation.Rendering.ModelLodPolicy? ReadModelLod(
        GameTask levelRoot, FentaTec.Engine.Resources.ResourceRegistry resources, FentaTec.Engine.Titles.IServiceCatalog? services = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(resources);

        // Only the first descendant whose declared type is named LODSettings is used, and any
        // later ones are ignored.
        var lod = levelRoot.Descendants().OfType<DeclaredTask>()
            .FirstOrDefault(task => task.Type.Name == "LODSettings");

        // A missing value reads as 0, which turns the matching distance or radius into 0. Values
        // are converted with the invariant culture, so the result does not depend on the machine's
        // locale.
        float Real(DeclaredTask task, string name) =>
            task.TryGetValue(name, out var v) ? Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture) : 0f;

        if (lod is null) return null;
        // Switch and cutoff distances are scaled by 0.02, so an authored 50 becomes 1.0. The ideal
        // radius is scaled by 4096, so 0.5 becomes 2048. The radius influence is used unscaled.
        var rigid = new ModelLodSettings(
            Real(lod, "Distance to first switch, relative to object radius (Rigid Objects)") * 0.02f,
            Real(lod, "Cutoff distance, relative to object radius (Rigid Objects)") * 0.02f,
            Real(lod, "Degree to which radius affects LOD"),
            Real(lod, "Ideal radius") * 4096f);
        // The skinned objects use their own transition distances.
        var skinned = rigid with
        {
            Detail = Real(lod, "Distance to first switch, relative to object radius (Bone Objects)") * 0.02f,
            Cull = Real(lod, "Cutoff distance, relative to object radius (Bone Objects)") * 0.02f
        };
        // The rigid settings also serve as the fog level of detail. The level-of-detail table is
        // read from the resources, and the skinned settings are set through the initializer.
        return new FentaTec.Presentation.Rendering.ModelLodPolicy(rigid, Igi1ModelLodTable.Read(resources),
            1f, fogLod: rigid, rules: ModelLodRules.Igi1) { Skinned = skinned };
    }
}
