using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Characters;
using FentaTec.Engine.Scene;
using FentaTec.Engine.World;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Client = FentaTec.Net.FentaTecClient;
using Server = FentaTec.Net.FentaTecServer;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One place in a single-peer mode's world, as the mode's keyed set names it: a spot of gameplay under its own id.</summary>
public sealed record MpPoint(string Id, MpPointKind Kind, double[] Position, double Radius, int Team = -1);
