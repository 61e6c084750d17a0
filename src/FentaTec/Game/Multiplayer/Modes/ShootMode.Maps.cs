using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One box of a map, given by its two corners.</summary>
public sealed record MpBox(double[] Min, double[] Max)
{
    /// <summary>True when the point stands inside the box, bounds included.</summary>
    public bool Contains(Vector3d position) => Min.Length == 3 && Max.Length == 3
        && position.X >= Min[0] && position.X <= Max[0]
        && position.Y >= Min[1] && position.Y <= Max[1]
        && position.Z >= Min[2] && position.Z <= Max[2];
}
