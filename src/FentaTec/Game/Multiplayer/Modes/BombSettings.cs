/*
 * Holds the bomb tunables as an immutable record: times are in seconds and distances in metres,
 * and each default can be overridden at initialisation.
 */
namespace FentaTec.Game.Multiplayer.Modes;

public sealed record BombSettings
{
    public double PlantSeconds { get; init; } = 3.0;

    public double DefuseSeconds { get; init; } = 7.0;

    public double FuseSeconds { get; init; } = 40.0;

    public double BlastMetres { get; init; } = 40;

    public double DefuseMetres { get; init; } = 2.5;

    public double PickUpMetres { get; init; } = 1.5;

    public double DropAheadMetres { get; init; } = 0.8;
}
