namespace FentaTec.Game.World;

/// <summary>Snow drop/group retained from type 49 arguments [2] and [3]; fixed update formulae.</summary>
public record struct WeatherDrop(float X, float Y, float Z, int Timer,
    float DriftX, float DriftY, int Group);
