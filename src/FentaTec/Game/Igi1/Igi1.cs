using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Ai;
using FentaTec.Game.Flow;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1;

/// <summary>
/// The IGI 1 content set — player, AI and world. The resources layout is <see cref="Igi1DataLayout"/>.
/// </summary>
public static class Igi1ContentModules
{
    /// <summary>
    /// Listed in the order player, AI, world; each module registers before any table loads.
    /// </summary>
    public static IReadOnlyList<IContentModule> All { get; } =
        [new PlayerContentModule(), new AiContentModule(), new WorldContentModule()];
}

/// <summary>
/// The player task registrations (<see cref="PlayerTaskTypes"/>).
///
/// Split from the world module so the player stack can be registered on its own.
/// </summary>
public sealed class PlayerContentModule : IContentModule
{
    public string Name => "Player";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        PlayerTaskTypes.RegisterAll(context.Types);
    }

    public void LoadTables(ContentLoadContext context)
    {
        // No table of its own to load.
    }
}

/// <summary>
/// The AI registrations (<see cref="AiTaskTypes"/> plus the <see cref="HumanAiConfigRegistry"/> of each human's AI tunables) and
/// their tables. Split off the world module for the same reason <see cref="PlayerContentModule"/> is.
/// </summary>
public sealed class AiContentModule : IContentModule
{
    public string Name => "AI";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        AiTaskTypes.RegisterAll(context.Types);
        HumanAiConfigRegistry.RegisterTypes(context.Types);
        // GetOrProvide so a host that set the shared registry first keeps it.
        context.Services.GetOrProvide(() => new HumanAiConfigRegistry(context.Logger));
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Services.Require<HumanAiConfigRegistry>().Load(context.Resources, context.Natives, context.Tasks);
    }
}

/// <summary>
/// The world/entity/script registrations — <see cref="Igi1LevelTaskTypes"/>, <see cref="Igi1TaskTypes"/>, the <see cref="MagicObjectRegistry"/>,
/// the <see cref="AnimTriggerRegistry"/>, the <see cref="VehiclePhysicsRegistry"/> and the <see cref="Igi1Quirks"/> —
/// and their tables. All registrations happen <b>before</b> any table loads.
/// </summary>
public sealed class WorldContentModule : IContentModule
{
    public string Name => "World";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        context.Types.Register<CutSceneTask>("CutScene");
        Igi1LevelTaskTypes.Register(context.Types);
        Igi1TaskTypes.Register(context.Types);
        // Natives are registered here, at registration time, because LoadTables later resolves
        // them through the same context.Natives.
        context.Services.GetOrProvide(() => new MagicObjectRegistry(context.Logger)).Register(context.Natives);
        context.Services.GetOrProvide(() => new AnimTriggerRegistry(context.Logger)).Register(context.Natives);
        context.Services.GetOrProvide(() => new VehiclePhysicsRegistry(context.Logger));
        // Quirks have no table, so LoadTables never touches them.
        context.Services.GetOrProvide(() => new Igi1Quirks());
    }

    public void LoadTables(ContentLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Each registry is fetched with Require, so loading fails when Register has not provided
        // it first.
        context.Services.Require<MagicObjectRegistry>().Load(context.Resources, context.Natives);
        context.Services.Require<VehiclePhysicsRegistry>().Load(context.Resources);
        context.Services.Require<AnimTriggerRegistry>().Load(context.Resources, context.Natives);
    }
}

/// <summary>
/// Where in the IGI 1 resources the title's content lives.
/// </summary>
public sealed class Igi1DataLayout : ITitleDataLayout
{
    public string MissionRoot => "LOCAL:missions";

    public string MissionScriptName => "mission.qvm";

    public string LevelScriptName => "objects.qvm";

    /// <summary>
    /// Mission numbers start at 1, not 0.
    /// </summary>
    public int FirstMissionId => 1;

    public string CommonSearchDirectory => "LOCAL:common/";

    public IReadOnlyList<string> StringArchives(string language) =>
    [
        $"LOCAL:language/{language}/computer.res",
        $"LOCAL:language/{language}/objectives.res",
        $"LOCAL:language/{language}/messages.res",
    ];

    /// <summary>The engine's structural task type names.</summary>
    public IReadOnlyList<string> StructuralTaskTypes => EngineTaskTypes.StructuralNames;

    /// <summary>
    /// Each pair maps an alias prefix to a LOCAL path; every target ends with a slash so the rest
    /// of a path can be appended directly.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> StartupAliases { get; } =
    [
        new("MENUSYS:", "LOCAL:menusystem/"),
        new("COMPUTER:", "LOCAL:computer/"),
        new("INTROSCREEN:", "LOCAL:screens/intro/"),
        new("STATUSSCREEN:", "LOCAL:screens/game/status/"),
    ];

    public IReadOnlyList<string> SharedArchives { get; } =
    [
        "LOCAL:common/sprites/sprites.res",
        "LOCAL:common/textures/textures.res",
    ];

    /// <summary>
    /// Common sounds come before the mission's own in this list.
    /// </summary>
    public IReadOnlyList<string> SoundDirectories { get; } =
    [
        "LOCAL:common/sounds",
        "MISSION:sounds",
    ];
}

/// <summary>
/// Fix-ups for the shipped IGI 1 data.
/// </summary>
public sealed class Igi1Quirks
{
    /// <summary>The archive holding the destroyed variant of each model, keyed by mission/model.</summary>
    public Dictionary<(int Mission, string Model), string> DestroyedModelArchiveNames { get; } = new()
    {
        [(6, "252_02_1")] = "252_01_2",
    };

    /// <summary>
    /// A linear scan with a case-insensitive model match, because the dictionary's own key
    /// comparison is case-sensitive on the model; null when nothing matches.
    /// </summary>
    public string? DestroyedModelArchiveName(int mission, string model)
    {
        foreach (var ((missionKey, modelKey), value) in DestroyedModelArchiveNames)
        {
            if (missionKey == mission && string.Equals(modelKey, model, StringComparison.OrdinalIgnoreCase))
                return value;
        }

        return null;
    }
}
