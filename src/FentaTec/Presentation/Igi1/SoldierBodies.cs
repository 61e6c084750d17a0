/*
 * Contracts for soldier bodies. A style creates one body per soldier and frames the whole list
 * with a blend alpha and an optional eye camera. Each body ticks, draws, reports its held-weapon
 * pose, tests bullet rays and takes falls.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Player;
using Matrix3f = FentaTec.Core.Numerics.Matrix3f;
using Vector3f = FentaTec.Core.Numerics.Vector3f;

namespace FentaTec.Presentation.Igi1;

public interface ISoldierBody : IDisposable
{
    bool HidesHeldWeapon { get; }

    void Tick();

    void Draw(in Camera3D camera, bool isEye, in Matrix4f modelView);

    bool TryGetHeldWeapon(out Vector3f hand, out Matrix3f rotation);

    bool? TryMeetRound(Vector3d origin, Vector3d rayEnd, out HumanHit hit);

    void Fell(SoldierFall fall);
}

public interface ISoldierBodyStyle
{
    ISoldierBody Create(SoldierBodySoldier soldier);

    void Frame(IReadOnlyList<ISoldierBody> bodies, float alpha, Camera3D? eye);
}

/// <summary>
/// Plain mutable data with no behaviour; a default value has Probed false and a zero tick, height
/// and normal.
/// </summary>
internal struct ShadowGround
{
    public bool Probed;

    public long Tick;

    public double Height;

    public Vector3f Normal;
}
