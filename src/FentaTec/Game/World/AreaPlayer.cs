using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>小地图上的一个玩家：位置、队伍、附加位置与是否活着</summary>
public readonly record struct AreaPlayer(
    Vector3d? Position, int Team, Vector3d? ExtraPosition, bool Alive
);
