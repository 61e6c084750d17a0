/*
 * Declares three icon button styles, numbered 0 to 2 by declaration order because no explicit
 * values are given.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.Core.Scenes.Overlay.Animation;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Animation.Types;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public enum IconButtonStyle
{
    Chrome,
    ChromeClose,
    Tile
}
