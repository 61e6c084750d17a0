namespace FentaTec.Game.World;

/// <summary>
/// A depth-first walk over a sphere tree stored as four ints per sphere: first face, face count,
/// first child and next sibling.
/// </summary>
public static class SphereTreeWalk
{
    /// <summary>
    /// The deepest branch chain the walk follows; a deeper tree ends the walk.
    /// </summary>
    const int StackDepth = 100;

    /// <summary>
    /// Hands the visitor every sphere the walk reaches and the faces of every sphere it stops at,
    /// until the visitor has had enough.
    /// </summary>
    public static void Walk<TVisitor>(int[] links, ref TVisitor visitor)
        where TVisitor : struct, ISphereTreeVisitor
    {
        ArgumentNullException.ThrowIfNull(links);

        // The branch chain from the root down to the current sphere; a chain deeper than
        // StackDepth ends the walk.
        Span<int> stack = stackalloc int[StackDepth];
        int depth = 0;
        int sphere = 0;
        stack[0] = 0;
        // The first pass skips the sibling step so the walk descends from the root; the root
        // itself is never handed to the visitor.
        bool advance = true;

        while (true)
        {
            if (advance)
            {
                advance = false;
            }
            else
            {
                int neighbour = links[(4 * sphere) + 3];
                // Index 0 is the root, so it can never be a sibling and serves as "none".
                if (neighbour == 0)
                {
                    if (--depth < 0)
                    {
                        return;
                    }

                    // Back at the parent; the next pass moves on to the parent's sibling.
                    sphere = stack[depth];
                    continue;
                }

                sphere = neighbour;
                stack[depth] = sphere;
                if (!visitor.Sphere(sphere, sibling: true))
                {
                    // A rejected sibling is neither descended into nor has its faces read; the
                    // walk moves on to its own sibling.
                    continue;
                }
            }

            while (true)
            {
                // Always follows the first child; siblings are reached on later passes.
                int child = links[(4 * sphere) + 2];
                if (child == 0)
                {
                    break;
                }

                sphere = child;
                if (++depth >= StackDepth)
                {
                    return;
                }

                stack[depth] = sphere;
                if (!visitor.Sphere(sphere, sibling: false))
                {
                    // A rejected child is not descended further, but the faces below are still
                    // read from it.
                    break;
                }
            }

            int faceCount = links[(4 * sphere) + 1];
            int facesFirst = links[4 * sphere];
            for (int face = facesFirst; face < facesFirst + faceCount; face++)
            {
                // A visitor returning false ends the whole walk, not just this sphere.
                if (!visitor.Face(face))
                {
                    return;
                }
            }
        }
    }
}
