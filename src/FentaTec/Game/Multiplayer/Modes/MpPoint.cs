using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One place in a single-peer mode's world, as the mode's keyed set names it: a spot of gameplay under its own id.</summary>
public sealed record MpPoint(string Id, MpPointKind Kind, double[] Position, double Radius, int Team = -1);
