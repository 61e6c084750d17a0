/*
 * Callback that receives one mesh face index per Visit call.
 */
namespace FentaTec.Game.World;

public interface IMeshFaceVisitor
{
    void Visit(int face);
}
