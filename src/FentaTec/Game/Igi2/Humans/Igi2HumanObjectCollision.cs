using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

public abstract partial class Igi2Human
{
    /// <summary>
    /// Keeps the body out of walls: a ring of lines around the body, at three heights for its
    /// stance, is swept along the move. A ring point already inside a wall is pushed back out along
    /// the wall's normal, and the move slides along each wall it runs into; a body closed in by its
    /// walls keeps only the push. Any wall raises the wall signal, and a ceiling overhead narrows
    /// the stances the body may take. The height of the move is left to the ground collision.
    /// </summary>
    public void ObjectCollision(Vector3d start, ref Vector3d to, out Vector3f speed)
    {
        if (Surroundings.Collision is { } collision)
        {
            float[] frame = SweepFrame();
            float[] ring = AttachParent is Igi2RigidObject { Owner: Igi2CollisionOwner { TypeName: var type } }
                && VehicleTypes.Contains(type) ? VehicleRing : Ring;
            float[] heights = RingHeights[Math.Clamp((int)Pose, 0, RingHeights.Length - 1)];
            float dx = ((X87Single)to.X - (X87Single)start.X).F;
            float dy = ((X87Single)to.Y - (X87Single)start.Y).F;
            var move = new Sweep(dx, dy);

            // The ring points sit in the levelled frame: their first value along its side axis,
            // their second along its forward axis.
            int points = ring.Length / 3;
            Span<Vector3d> near = stackalloc Vector3d[MaxSweepLines];
            int lines = 0;
            foreach (float height in heights)
            {
                var from = new Vector3d(start.X, start.Y, ((X87Single)start.Z + (X87Single)height).Value);
                for (int p = 0; p < points && lines < MaxSweepLines - 1; p++)
                {
                    X87Single px = (X87Single)ring[3 * p], py = (X87Single)ring[3 * p + 1], pz = (X87Single)ring[3 * p + 2];
                    X87Single wx = px * (X87Single)frame[0] + py * (X87Single)frame[1] + pz * (X87Single)frame[2];
                    X87Single wy = px * (X87Single)frame[3] + py * (X87Single)frame[4] + pz * (X87Single)frame[5];
                    X87Single wz = px * (X87Single)frame[6] + py * (X87Single)frame[7] + pz * (X87Single)frame[8];
                    near[lines] = new Vector3d((wx + (X87Single)from.X).Value, (wy + (X87Single)from.Y).Value, (wz + (X87Single)from.Z).Value);
                    _sweep.Starts[lines] = from;
                    _sweep.Ends[lines] = new Vector3d(((X87Single)near[lines].X + (X87Single)dx).Value,
                        ((X87Single)near[lines].Y + (X87Single)dy).Value, near[lines].Z);
                    lines++;
                }
            }
            // The last line looks straight up for a ceiling.
            int ceiling = lines;
            _sweep.Starts[ceiling] = new Vector3d(start.X, start.Y, ((X87Single)start.Z + (X87Single)CeilingStart).Value);
            _sweep.Ends[ceiling] = new Vector3d(start.X, start.Y, ((X87Single)start.Z + (X87Single)CeilingStart + (X87Single)CeilingReach).Value);
            _sweep.Count = ceiling + 1;
            _sweep.Evaluator = this;
            collision.TraceLines(_sweep, SweepGroups);

            Span<int> walls = stackalloc int[MaxSweepLines];
            Span<float> normals = stackalloc float[3 * MaxSweepLines];
            int wallCount = 0;
            for (int i = 0; i < ceiling; i++)
            {
                WorldIntersection hit = _sweep.Intersections[i];
                if (!hit.IsHit) continue;
                Vector3f n = hit.Normal;
                X87Single length = X87Single.Sqrt((X87Single)n.X * (X87Single)n.X + (X87Single)n.Y * (X87Single)n.Y + (X87Single)n.Z * (X87Single)n.Z);
                if (length.Value == 0d) continue;
                X87Single inverse = (X87Single)1f / length;
                n = new Vector3f(((X87Single)n.X * inverse).F, ((X87Single)n.Y * inverse).F, ((X87Single)n.Z * inverse).F);
                // A surface facing up or down is ground or roof, not a wall.
                if (Math.Abs(n.Z) >= TurnRoomSteepest) continue;
                walls[wallCount] = i;
                normals[3 * wallCount] = n.X;
                normals[3 * wallCount + 1] = n.Y;
                normals[3 * wallCount + 2] = n.Z;
                wallCount++;
                move.PushOut(hit.Position, near[i], _sweep.Starts[i], n.X, n.Y, n.Z);
            }

            // A body closed in by its walls does not move on; only the push out of them is kept.
            bool cornered = false;
            if (wallCount != 0)
            {
                Locomotion.Flags |= WallSignal;
                cornered = IsCornered(walls[..wallCount], normals[..(3 * wallCount)]);
                if (!cornered)
                    for (int w = 0; w < wallCount; w++)
                        move.SlideAlongWall(normals[3 * w], normals[3 * w + 1]);
            }
            move.AveragePush();
            X87Single mx = cornered ? (X87Single)0f : move.X, my = cornered ? (X87Single)0f : move.Y;
            to = new Vector3d((mx + (X87Single)move.PushX + (X87Single)start.X).Value,
                (my + (X87Single)move.PushY + (X87Single)start.Y).Value, to.Z);

            WorldIntersection roof = _sweep.Intersections[ceiling];
            if (roof.IsHit)
                LimitPostureUnderCeiling((X87Single)roof.Position.Z - (X87Single)start.Z);
        }

        speed = new Vector3f(
            ((X87Single)to.X - (X87Single)start.X).F,
            ((X87Single)to.Y - (X87Single)start.Y).F,
            ((X87Single)to.Z - (X87Single)start.Z).F);
    }
}
