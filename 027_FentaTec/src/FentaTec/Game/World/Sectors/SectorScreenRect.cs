namespace FentaTec.Game.World.Sectors;

public readonly record struct SectorScreenRect();
