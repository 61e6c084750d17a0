using FentaTec.Game.Config;

namespace FentaTec.Game.Player;

/// <summary>
/// One entry in the front-end's rebinding list: the stock <see cref="Default"/>
/// and the <see cref="Mask"/> its owner reads.
/// </summary>
/// <param name="Mask">The bit the binding sets in a sampled mask.</param>
/// <param name="Default">What the stock build binds it to, and the row a Reset sets back.</param>
/// <param name="Label">The label the rebind overlay prints, when it has one.</param>
/// <param name="Replaces">
/// The action this binding stands in for, so that action's own rows stay out
/// of the list.
/// </param>
public readonly record struct TitleInputBinding(
    ulong Mask,
    InputBinding Default,
    string? Label = null,
    PlayerAction Replaces = PlayerAction.None);
