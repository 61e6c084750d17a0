namespace FentaTec.Game.Player;

/// <summary>Outputs of one optical zoom tick: the view and viewmodel projection tangents.</summary>
public readonly record struct SightZoomFrame(float TanX, float ViewModelTanX);
