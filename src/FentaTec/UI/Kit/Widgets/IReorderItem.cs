/*
 * Declares one method through which implementers receive a lift amount as a float.
 */
namespace FentaTec.UI.Kit.Widgets;

public interface IReorderItem
{
    void SetLift(float amount);
}
