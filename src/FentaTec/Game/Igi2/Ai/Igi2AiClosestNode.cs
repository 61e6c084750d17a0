/*
 * Declares a three-member enum whose default, zero value is NoNode.
 */
namespace FentaTec.Game.Igi2.Ai;

public enum Igi2AiClosestNode
{
    NoNode,
    InsideNode,
    OutsideNode,
}
