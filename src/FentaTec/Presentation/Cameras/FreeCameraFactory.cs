using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// Places a new free camera over the ground, near the middle of the scene's placements.
/// </summary>
public static class FreeCameraFactory
{
    public static FreeCamera Create(WorldScene scene, float yaw, float pitch, float height)
    {
        // An empty scene puts the camera at the origin with no ground offset.
        if (scene.Placements.Count == 0) return new(default, yaw, pitch);

        // Median, not mean: a single lost tile should not drag the camera off its own building.
        var xs = new double[scene.Placements.Count];
        var ys = new double[scene.Placements.Count];
        for (int i = 0; i < scene.Placements.Count; i++)
        {
            xs[i] = scene.Placements[i].Position.X;
            ys[i] = scene.Placements[i].Position.Y;
        }

        // Sorting each axis on its own takes the median per axis; the chosen point need not match
        // any single placement.
        Array.Sort(xs);
        Array.Sort(ys);
        // On an even count the upper middle element is used: with 4 placements that is index 2.
        double centreX = xs[xs.Length / 2];
        double centreY = ys[ys.Length / 2];
        double ground = scene.GroundHeight;

        // Start back from the centre and above the ground.
        return new(new(centreX, centreY - 100d, ground + 25d + height), yaw, pitch);
    }
}
