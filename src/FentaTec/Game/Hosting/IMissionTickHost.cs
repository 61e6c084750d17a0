/*
 * Lists what per-tick mission code asks of its host. That covers view and input state, computer
 * screen state and pointer input, weather, vehicle sounds, world and screen effects, and the
 * interaction, corpse and teammate cameras.
 */
using System.Collections.Generic;
using FentaTec.Game.Ai;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Flow;
using FentaTec.Game.Level;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Hosting;

public interface IMissionTickHost
{
    bool PlayerMode { get; }
    void StopCutsceneSounds();
    /// <summary>
    /// Nullable, so callers must handle a host with no free camera position.
    /// </summary>
    Vector3d? FreeCameraPosition { get; }
    WorldScene? Scene { get; }

    void StepWeather();

    void SoundVehicles(
        IEnumerable<VehicleSoundSource> engines,
        IEnumerable<VehicleGunSound> guns);
    IFentaTecLogger Logger { get; }

    InputState ViewInput { get; }
    bool FailedMenu { get; }
    bool ComputerOpen { get; }
    bool MissionComputer { get; }
    bool MapComputerEnabled { get; }
    (int Width, int Height) ComputerDisplay { get; }
    /// <summary>
    /// The tick reads computer pointer input through this method, and ComputerChanged tells the
    /// host whether the computer is open.
    /// </summary>
    ComputerPointerInput TakeComputerInput();
    void ComputerChanged(bool open);
    bool TickTitlePlayer();
    bool BodyFollowAllowed { get; }
    void CheatWeaponsGranted();
    void PresentPlayerImpacts();
    void StepWorldEffects();
    void StepScreen();
    void ApplyTestWrites();
    void FollowCorpse(Vector3d centre);
    void FollowTeammate(Vector3d eye, float yaw, float pitch);
    InputState Input { get; }
    PlayerProfile InputProfile { get; }
    IGroundHeightField Ground { get; }
    bool IsInteractionViewActive { get; }

    /// <summary>
    /// The walls cast may be null. Follow, Tick and Reset below drive the same interaction view.
    /// </summary>
    void BeginInteractionView(
        Vector3d origin,
        float facing,
        WorldRayCast? walls);

    void FollowInteractionView(Vector3d origin);
    void TickInteractionView();
    void ResetInteractionView();
    void CloseTick();

    /// <summary>
    /// Null unless the host provides computer saves.
    /// </summary>
    IComputerSaves? ComputerSaves => null;
}
