using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>One level Mode point to draw: the letter, where, and how it is shown this frame.</summary>
public readonly record struct ModePointMark(Vector3d CentreUnits, double RadiusMetres,
    int Letter, ModePointLook Look);
