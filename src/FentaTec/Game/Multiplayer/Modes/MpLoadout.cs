using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One weapon in a body's hand, in the catalogue's own words, with what it carries when taken up.</summary>
public sealed record MpLoadout(string Weapon, int Rounds = 0);
