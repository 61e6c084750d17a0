using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Presentation;

/// <summary>
/// Everything a computer-map presenter needs to mark one live radar contact without
/// copying the installed cut-scene's relation-garbled labels or private proximity model.
/// </summary>
public readonly record struct ComputerHighlightRequest(
    GameTask LevelRoot,
    ScriptVarRegistry Variables);

/// <summary>
/// One contact mark for the map: a world position, plus the title resource and sprite names that
/// the presenter looks up rather than holds directly.
/// </summary>
public readonly record struct ComputerMapHighlight(
    Vector3d Position,
    string TitleResource,
    string Sprite);
