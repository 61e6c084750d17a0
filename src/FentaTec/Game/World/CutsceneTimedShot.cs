using FentaTec.Engine.Camera;

namespace FentaTec.Game.World;

// A timed shot in the cutscene synthetic path: the camera shot paired with the position on the
// path at which it begins.
internal sealed record CutsceneTimedShot(EditCameraShot Shot, double Start);
