using FentaTec.Core.Graphics;

namespace FentaTec.Engine.Titles;

/// <summary>
/// An engine post-pass's recipe, declared by the title: each title ships
/// its own shader pairs, so the pair and its guard toggle are a title
/// declaration rather than an engine assumption.
/// </summary>
/// <param name="Name">The pass's name.</param>
/// <param name="ShadersDirectory">The host directory holding the pair.</param>
/// <param name="Module">The pair's name stem and script module.</param>
/// <param name="Toggle">Where the title's script stores the guard's live variable.</param>
/// <param name="Parameters">The shader's parameter slot names in slot order.</param>
/// <param name="Stage">The point in the post chain the pass attaches to.</param>
public sealed record TitlePostPass(string Name, string ShadersDirectory, string Module, string Toggle, IReadOnlyList<string> Parameters, PostPassStage Stage = PostPassStage.Scene);
