namespace FentaTec.Presentation;

using System.Collections.Generic;
using System.Numerics;
using FentaTec.Game.Objects;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using FentaTec.Input;
using FentaTec.Rendering;
using FentaTec.UI.Kit;

/// <summary>Per-frame inputs for the first-person presentation pass.</summary>
public readonly record struct FirstPersonFrame(
    bool ShowViewModel,
    float ViewModelTanX,
    bool Smooth,
    float TickBlend,
    float FarPlane,
    TerrainData? Terrain,
    IViewModelPresenter Arms,
    IHeldWeaponPresenter Held,
    LoadedMission? LoadedForWeapon,
    FixedFunctionSun? Sun = null,
    float AspectRatio = 4f / 3f,
    // Caller-supplied projection to draw with.
    Matrix4f? Projection = null);

/// <summary>What <see cref="IFirstPerson.Draw"/> handed back to the caller's overlay stage.</summary>
public readonly record struct FirstPersonResult(bool DrewRig, float? BinocularRangeMetres);

/// <summary>Per-frame inputs for <see cref="IMissionHud.Draw"/>.</summary>
public readonly record struct MissionHudFrame(
    int Width,
    int Height,
    int SafeWidth,
    int SafeHeight,
    int UiScale,
    int TickCount,
    float BinocularSeconds,
    bool RemasterHud,
    bool RemasteredOptics,
    bool ShowFirstPersonHud,
    bool ShowPlayerHud,
    bool TacticalMessages,
    bool WorldInteractionPrompt,
    IReadOnlyList<EnemyOverlayBox> BinocularTargets,
    float? BinocularRangeMetres,
    IHudPresenter Hud,
    IRemasteredHudPresenter RemasteredHud,
    int RetailUiScale = 1);
