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

/// <summary>One weapon in a body's hand, in the catalogue's own words, with what it carries when taken up.</summary>
public sealed record MpLoadout(string Weapon, int Rounds = 0);
