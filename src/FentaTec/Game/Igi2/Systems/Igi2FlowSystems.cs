/*
 * Connects a built level's task tree to the player, the level and optional services, and loads a
 * level's shared content. Each static step in Igi2FlowSystems takes the same Igi2LevelBuild and
 * hands tasks shared objects and callbacks. Most callbacks are lambdas, so they read player and
 * level state when called rather than during the build. Igi2GuestContent opens the common packs,
 * plus any location whose bundle mentions a wanted name. It then builds animations, model lookup
 * and sound definitions over those packs.
 */
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Menus;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Engine.Titles;
using FentaTec.Core.Diagnostics;
using FentaTec.Formats;
using System.Text;

namespace FentaTec.Game.Igi2.Systems;

internal static class Igi2FlowSystems
{
    public static void Flow(Igi2LevelBuild b)
    {
        var player = b.Player;
        var level = b.Level;
        // A flow state from the services is reset before the player takes it, so nothing carries
        // over from an earlier level; without one, player.Flow is left as it was.
        if (b.Services.TryGet<Igi2FlowState>(out var flow))
        {
            flow.Reset();
            player.Flow = flow;
        }

        // The menu is attached only when the service exists and its Load succeeds.
        if (b.Services.TryGet<Igi2InGameMenu>(out var accessMenu) &&
            accessMenu.Load(b.Root, b.Request.World.Resources, b.Natives))
        {
            accessMenu.LevelFailed = () => level.LevelFlow?.IsFailed == true;
            accessMenu.PlayerDead = () => ((IAiHuman?)player.StandIn)?.IsDead ?? player.Human.IsDead;
            player.Menu = accessMenu;
        }
        if (b.Services.TryGet<Igi2CutsceneShake>(out var shake))
        {
            level.CutsceneShake = shake;
        }

        // A player task that isn't a HumanTask stops the build here, before any runner is set.
        if (b.PlayerTask is not HumanTask player_task)
        {
            throw new InvalidOperationException(b.PlayerTask.Name + " is not a human's task, and cannot be run as the player.");
        }

        // Running the player task ignores the task and level it is given and calls straight into
        // the title player.
        player_task.Runner = new PlayerRun(player);
        // Only this task type is linked both ways with the player's human; other human tasks just
        // get the runner.
        if (b.PlayerTask is Igi2HumanPlayerTask human_player)
        {
            human_player.Human = b.Player.Human;
            b.Player.Human.Task = human_player;
        }
        // Only direct children are searched, and Input is null when none is an input task.
        player.Input = b.PlayerTask.Children
            .OfType<Igi2HumanPlayerInputTask>().FirstOrDefault();
    }

    public static void Ambience(Igi2LevelBuild b)
    {
        var player = b.Player;
        var level = b.Level;
        var models = b.Models;
        // The sector graph is built from a scene of the root and the models, and the locator then
        // finds sectors through the player's collision world.
        b.Sectors = Igi2SectorGraph.Build(
            Igi2WorldScene.Build(b.Root, models), models, b.Magic);
        var locator = new Igi2SectorLocator(player.CollisionWorld, b.Sectors);
        b.SectorLocator = locator;
        // The listener follows the cutscene view while one exists and the player's view otherwise,
        // and takes time from the level's ticks.
        b.Listener = new Igi2CameraListener(
            () => level.CutsceneView?.Position ?? player.Human.View.Position,
            locator,
            () => level.Ticks);

        foreach (var area in b.Root.Descendants()
            .OfType<Igi2AmbientAreaTask>())
        {
            area.Listener = b.Listener;
            area.Random = player.Human.Random;
            // Prepare is called only after the listener and random source are set.
            area.Prepare();
            b.Ambience.Add(area);
        }
    }

    public static void MapComputer(Igi2LevelBuild b)
    {
        // Without a computer service, no computer task is wired and player.Computer is left
        // unchanged.
        if (!b.Services.TryGet<Igi2Computer>(out var computer))
        {
            return;
        }

        // BeginLevel runs before any task attaches to the computer.
        computer.BeginLevel();
        b.Player.Computer = computer;
        // The type tests form an else-if chain, so a task is handled by the first type it matches
        // only.
        foreach (var task in b.Root.Descendants())
        {
            if (task is Igi2DefineComputerObjectiveTask objective)
            {
                objective.Computer = computer;
            }
            else if (task is Igi2DefineComputerLimitTask limit)
            {
                limit.Attach(computer);
            }
            else if (task is Igi2ComputerPlanTask route)
            {
                route.Attach(computer);
            }
            else if (task is Igi2ComputerHilightTask marker)
            {
                marker.Attach(computer);
                marker.ReadMarkers(b.Natives, b.Functions);
            }
        }
    }

    public static void Areas(Igi2LevelBuild b)
    {
        var player = b.Player;
        var stand_in = player.StandIn;
        IIgi2AreaOccupant? stand_in_slot =
            stand_in == null ? null : new Igi2StandInOccupant(stand_in, false);
        var roster = new List<IIgi2AreaOccupant>();
        foreach (var human in b.LevelHumans())
        {
            roster.Add(human);
        }
        roster.AddRange(stand_in_slot == null ? [] : [stand_in_slot]);
        roster.AddRange(b.Level.Joined.Humans
            .OfType<IAiHuman>()
            .Select(joined => new Igi2StandInOccupant(joined, true)));
        var humans = roster.ToArray();

        // Vehicle descendants don't change once a level is loaded, so the area-entry callback
        // uses this cache rather than walking the whole task tree.
        var level_cars = b.Root.Descendants().OfType<Igi2CarTask>().ToArray();
        player.MapVehicles = level_cars;
        player.MapGunHolders = [.. b.Root.Descendants().OfType<Igi2AiStationaryGunHolderTask>()];
        foreach (var area in b.Root.Descendants()
            .OfType<Igi2AreaActivateTask>())
        {
            area.Humans = humans;
            area.Players.Set(stand_in_slot ?? player.Human);
            // The player keeps each area's slot so it can reach all of them later.
            player.AreaRosters.Add(area.Players);
            area.CameraPosition = () => player.EyePosition;
            // The lambda walks the cached array on every call, so the positions read are current
            // while the set of cars stays fixed.
            area.VehiclePositions = () => level_cars.Select(car => car.Position);
        }
    }

    public static void StatusMessages(Igi2LevelBuild b)
    {
        var player = b.Player;
        var strings = new Igi2Strings(b.Request.World.Resources, null);
        player.Strings = strings;
        // Every status task shares one strings object, the player's message screen and a listener
        // at the player's view.
        foreach (var status in b.Root.Descendants()
            .OfType<Igi2StatusMessageTask>())
        {
            status.Strings = strings;
            status.Screen = player.StatusMessages;
            status.Listener = () => player.Human.View.Position;
            // An id not in PlacedById yields null rather than throwing.
            status.TaskById = id => b.PlacedById.GetValueOrDefault(id);
            // InitText runs after all the fields above are set.
            status.InitText();
        }
    }

    public static void LevelClock(Igi2LevelBuild b)
    {
        var level = b.Level;
        // The level's clock in simulation ticks, so the same point of the level reads the same
        // countdown however long each step takes to render.
        b.Player.Human.LevelTick = () => level.LevelFlow?.Tick ?? 0;
        // Grenades get the same clock only when the player has them; both clocks read 0 until
        // LevelFlow exists.
        if (b.Player.Grenades is { } grenades)
        {
            grenades.LevelTick = () => level.LevelFlow?.Tick ?? 0;
        }
    }

    private sealed class PlayerRun(Igi2TitlePlayer player) : ITaskRun<HumanTask>
    {
        public void Run(HumanTask task, LevelRun level) { player.RunPlayer(); }
    }
}

/// <summary>
/// A level's shared content: its packs, animations, models, and sound definitions.
/// </summary>
public sealed class Igi2GuestContent
{
    /// <summary>
    /// The directories the level's sounds are registered under.
    /// </summary>
    public IReadOnlyList<string> SoundBanks { get; init; } =
        Array.Empty<string>();

    /// <param name="guest">The guest session the content was loaded through.</param>
    /// <param name="packs">The level's packs, common first.</param>
    /// <param name="clips">The level's animations.</param>
    /// <param name="models">A way to resolve a model by name.</param>
    /// <param name="sounds">The level's sound definitions.</param>
    /// <param name="scripts">The generic job scripts.</param>
    private Igi2GuestContent(
        GuestTitle guest,
        IReadOnlyList<LoadedPack> packs,
        Igi2AnimationLibrary clips,
        Func<string, MefModel> models,
        Igi2SoundDefinitions sounds,
        Igi2GenericScripts scripts
    )
    {
        Guest = guest;
        Packs = packs;
        Clips = clips;
        Models = models;
        SoundDefinitions = sounds;
        Scripts = scripts;
    }

    public GuestTitle Guest { get; }
    public IReadOnlyList<LoadedPack> Packs { get; }
    public Igi2AnimationLibrary Clips { get; }
    public Func<string, MefModel> Models { get; }
    public Igi2SoundDefinitions SoundDefinitions { get; }
    public Igi2GenericScripts Scripts { get; }

    /// <summary>
    /// Loads a level's content.
    /// </summary>
    /// <param name="dataRoot">The game's data root.</param>
    /// <param name="logger">Where load problems go.</param>
    /// <param name="models">
    /// The names to look for in each location's common bundle; every location whose bundle
    /// holds one of them has its pack and sounds loaded too.
    /// </param>
    public static Igi2GuestContent Load(
        string dataRoot,
        IEnumerable<string> models,
        IFentaTecLogger? logger = null
    )
    {
        // A null or empty data root and a null name list both throw before anything is opened.
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);
        ArgumentNullException.ThrowIfNull(models);

        IFentaTecLogger logs = logger ?? NullLogger.Instance;
        GuestTitle guest = GuestTitle.Start(new Igi2Runtime(), dataRoot, logs, LanguageCVars.Directory);
        // Both common packs are opened from the same root, and placing them first puts them ahead
        // of every location pack.
        List<LoadedPack> packs = [
            LoadedPack.Open("LOCAL:common/", "common", guest.Resources, logs, AssetFormatProfile.Igi2),
            LoadedPack.Open("LOCAL:common/", "new", guest.Resources, logs, AssetFormatProfile.Igi2)
        ];
        List<string> bundles = ["LOCAL:common/sounds"];
        // Locations arrive sorted case-insensitively; a match named location2 adds the pack root
        // LOCAL:missions/location2/common/ and the sound bundle
        // LOCAL:missions/location2/common/sounds.
        foreach (string location in Locations(dataRoot, new(models)))
        {
            string root = "LOCAL:missions/" + location + "/common/";
            packs.Add(LoadedPack.Open(root, location, guest.Resources, logs, AssetFormatProfile.Igi2));
            bundles.Add(root + "sounds");
        }

        Igi2AnimationLibrary clips = Igi2AnimationLibrary.Load(packs, guest.Resources);
        var model_packs = new List<MtpPack>();
        model_packs.AddRange(packs.Select(p => p.Pack));
        Func<string, MefModel> meshes = Igi2DrawableScene.Models(Igi2ModelTable.Create(model_packs), packs);
        // Sound definitions already registered with the session are reused and loaded again with
        // these bundles; otherwise a new set is made here.
        var sounds = guest.Session.Services.TryGet<Igi2SoundDefinitions>(out var existing)
            ? existing : new Igi2SoundDefinitions(logs);
        sounds.Load(guest.Resources, bundles);
        var content = new Igi2GuestContent(guest, packs, clips, meshes, sounds, Igi2GenericScripts.Find(dataRoot))
        {
            SoundBanks = [.. bundles.SelectMany(directory => new[] { directory, directory + "/ENGLISH" })]
        };
        return content;
    }

    /// <summary>
    /// The level locations whose common bundle holds any of the wanted names.
    /// </summary>
    private static IEnumerable<string> Locations(string dataRoot, HashSet<string> wanted)
    {
        // Without a missions directory the sequence is empty, so only the two common packs are
        // loaded.
        string? missions = Engine.Vfs.LocalFileDevice.ResolveExisting(dataRoot, "missions");
        if (missions is null || !Directory.Exists(missions))
        {
            yield break;
        }

        // Both the location* pattern and the ordering ignore case.
        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        foreach (string directory in Directory.EnumerateDirectories(missions, "location*", options)
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            // The name is lowercased before it names the bundle, so a folder Location3 is checked
            // for common/location3.mtp.
            string location = Path.GetFileName(directory).ToLowerInvariant();
            string? bundle = Engine.Vfs.LocalFileDevice.ResolveExisting(
                directory, "common/" + location + ".mtp");
            if (bundle is null || !File.Exists(bundle))
            {
                continue;
            }

            // Latin1 turns each byte into one character, so the whole bundle can be searched as
            // text without parsing it.
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(bundle));
            // The test is an ordinal, case-sensitive substring search, and a single wanted name
            // found anywhere in the bundle is enough.
            if (wanted.Any(text.Contains))
            {
                yield return location;
            }
        }
    }
}
