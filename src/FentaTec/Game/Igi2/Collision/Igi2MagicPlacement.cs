using System;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>A placed IGI 2 magic object: its type, pose and the solid that owns its collision.</summary>
public sealed record Igi2MagicPlacement(
    FentaTec.Game.Igi2.World.Igi2MagicObjType Type,
    Igi2Pose Pose,
    Igi2CollisionOwner Solid);
