/*
 * Wires up the level's scripting and AI once the world objects exist. PlacedTasks maps each placed
 * task's script id to the object scripts should see. LevelNatives binds the host natives to the
 * player and to that id map. Ai builds the level AI from the services, the level's humans, ambient
 * noise and the sector lookup, then hands the humans and the AI to the vehicles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GarnoVik.Core.Numerics;
using GarnoVik.Engine;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Ai.Runtime;
using GarnoVik.Game.Igi2.Audio;
using GarnoVik.Game.Igi2.Ai;
using GarnoVik.Game.Igi2.Detection;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Game.Igi2.Player;
using GarnoVik.Game.Igi2.Soldiers;
using GarnoVik.Game.Igi2.Vehicles;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.World;

namespace GarnoVik.Game.Igi2.Systems;

internal static class Igi2ScriptSystems
{
    public static void PlacedTasks(Igi2LevelBuild b)
    {
        IEnumerable<GameTask> placed = b.Root.Descendants();
        foreach (GameTask task in placed)
        {
            // Tasks with id -1 are left out, and TryAdd keeps the first task met for a repeated
            // id. A soldier maps to its Body, or to the task itself when Body is null; the player
            // task maps to the player's human; anything else maps to itself.
            if (task.Id != -1)
                b.PlacedById.TryAdd(task.Id, task is Igi2HumanSoldierTask soldier ? soldier.Body ?? (object)task :
                    task is Igi2HumanPlayerTask ? b.Player.Human : task);
        }
    }
    public static void LevelNatives(Igi2LevelBuild b)
    {
        if (b.Services.TryGet(out Igi2LevelNatives natives))
        {
            // The level's host natives - the script-side API the level's scripts call.
            Dictionary<int, object> placed = b.PlacedById;
            // The lookup reads the captured dictionary on each call, so ids added later are still
            // found; an unknown id gives null. saveGame is the first Igi2LevelFlowTask among the
            // root's direct children, or null.
            natives.Bind(
                self: b.Player.Human,
                lookup: id => placed.GetValueOrDefault(id),
                saveGame: b.Root.Children.OfType<Igi2LevelFlowTask>().FirstOrDefault());
            if (b.Player.Weapons is { } playerWeapons)
                playerWeapons.Firing.LaserDesignator = natives.LaserDesignator;
        }
    }

    public static void Ai(Igi2LevelBuild b)
    {
        Igi2TitlePlayer player = b.Player;
        Igi2LevelRun level = b.Level;
        // Without soldiers no AI is built, and cars, trains and car AIs get no humans.
        if (player.Soldiers is null)
            return;
        b.Services.TryGet(out Igi2HumanAiConfig? config);
        b.Services.TryGet(out Igi2HumanWeapons? weapons);
        List<Igi2Human> humans = b.LevelHumans();
        List<Igi2AmbientAreaTask> ambience = b.Ambience;
        // The loudest ambient area at a point, capped at full noise.
        Func<Vector3d, float> noiseAt = point =>
        {
            // Keeps the highest area noise, capped at 1. Areas giving 0.3, 1.4 and 0.8 yield 0.3,
            // then 1, and 0.8 does not raise it; with no areas the result is 0.
            float noise = 0f;
            foreach (Igi2AmbientAreaTask area in ambience)
            {
                float areaNoise = area.NoiseAt(point);
                if (noise < areaNoise)
                    noise = areaNoise >= 1f ? 1f : areaNoise;
            }
            return noise;
        };
        Igi2SectorLocator? locator = b.SectorLocator;
        player.Ai = Igi2LevelAi.Build(new Igi2LevelAiSetup(b.Root, b.Request.World.Resources, b.Natives,
            b.Functions, player.Human, humans, player.Human.Random, () => level.LevelFlow?.Tick ?? 0)
        {
            Detection = b.Sight,
            FireTaskTypes = weapons?.FireTaskTypes,
            Config = config,
            Difficulty = (int)player.Human.Difficulty,
            Logger = b.Request.World.Logger,
            World = b.SessionAi,
            NoiseAt = noiseAt,
            SectorAt = locator is null ? null : point => locator.SectorAt(point, true),
        });
        Igi2Gameplay.HearAiEvents(humans, () => player.Ai);
        foreach (Igi2CarTask car in player.Cars)
            car.Humans = humans;
        foreach (Igi2TrainTask train in b.Root.Descendants().OfType<Igi2TrainTask>())
            train.Humans = humans;
        foreach (Igi2CarAiTask carAi in b.Root.Descendants().OfType<Igi2CarAiTask>())
            carAi.Prepare(player.Ai);
    }
}
