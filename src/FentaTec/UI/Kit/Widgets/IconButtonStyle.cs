/*
 * Enumerates three icon button styles, numbered from zero in declared order.
 */
namespace FentaTec.UI.Kit.Widgets;

public enum IconButtonStyle { Chrome, ChromeClose, Tile }
