/*
 * Visitor over a sphere tree, called for each sphere node with a sibling flag and for each face,
 * each call returning a bool to the walker.
 */
namespace FentaTec.Game.World;

public interface ISphereTreeVisitor
{
    bool Sphere(int node, bool sibling);
    bool Face(int face);
}
