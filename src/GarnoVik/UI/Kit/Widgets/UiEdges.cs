/*
 * Declares edges as bit flags so they can be combined; All sets Top, Right, Bottom and Left
 * together, value 15.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.Core.Scenes.Overlay.Animation;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Animation.Types;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;

namespace GarnoVik.UI.Kit.Widgets;

[Flags]
public enum UiEdges
{
    None = 0,
    Top = 1,
    Right = 2,
    Bottom = 4,
    Left = 8,
    All = Top | Right | Bottom | Left
}
