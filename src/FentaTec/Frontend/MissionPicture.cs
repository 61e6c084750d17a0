using FentaTec.UI.Drawing;

namespace FentaTec.Frontend;

/// <summary>A mission's real picture, with its real pixel size - the briefing lays it out true.</summary>
public readonly record struct MissionPicture(UiImage Image, int Width, int Height);
