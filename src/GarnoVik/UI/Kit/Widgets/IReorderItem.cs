/*
 * Defines one interface whose implementers accept a float lift amount through SetLift.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public interface IReorderItem
{
    void SetLift(float amount);
}
