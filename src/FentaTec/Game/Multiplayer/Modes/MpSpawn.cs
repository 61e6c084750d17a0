using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Engine.Audio;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One place a body may stand, as a team's own map names it.</summary>
public sealed record MpSpawn(double[] Position, float Yaw = 0, int Team = -1,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Modes = null)
{
    /// <summary>True when this place is keyed to the named mode; a place keyed to no mode names none.</summary>
    public bool Names(string mode) => Modes is not null && Array.Exists(Modes, m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));
}
