using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// One first-person frame's inputs for <see cref="FirstPersonScene.DrawViewModelAndMaybeOverlay"/>.
/// Derived once per frame from the host's input state, the mission, and the current camera.
/// </summary>
/// <param name="ShowViewModel">Whether the first-person rig draws this frame.</param>
/// <param name="ViewModelTanX">Cached <c>tan(halfFovX)</c> for the active camera.</param>
/// <param name="Smooth">Ghost-free translucency on.</param>
/// <param name="TickBlend">Sim-tick blend fraction, 0..1, to smooth the held-weapon rig's attached motion between fixed steps.</param>
/// <param name="FarPlane">The camera's far plane, metres.</param>
/// <param name="Terrain">The terrain the first-person passes draw against; may be null.</param>
/// <param name="Arms">The first-person viewmodel presenter.</param>
/// <param name="Held">The held-weapon presenter, null when the host has no weapon-pose presenter.</param>
/// <param name="LoadedForWeapon">The mission forwarded to <paramref name="Held"/>; may be null.</param>
/// <param name="Sun">The <see cref="FixedFunctionSun"/> the held-weapon mesh lighting reads; may be null.</param>
public readonly record struct FirstPersonFrame(
    bool ShowViewModel,
    float ViewModelTanX, bool Smooth, float TickBlend, float FarPlane,
    TerrainData? Terrain, IViewModelPresenter? Arms, IHeldWeaponPresenter? Held, LoadedMission? LoadedForWeapon,
    FixedFunctionSun? Sun = null);

/// <summary>What <see cref="FirstPersonScene.DrawViewModelAndMaybeOverlay"/> drew this frame.</summary>
/// <param name="DrewRig">The first-person rig drew this frame.</param>
/// <param name="BinocularRangeMetres">The binocular's range this tick when a binocular is drawn, <see langword="null"/> otherwise.</param>
public readonly record struct FirstPersonResult(bool DrewRig, float? BinocularRangeMetres);
