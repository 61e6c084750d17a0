using FentaTec.Core.Graphics;
using FentaTec.Shaders;

namespace FentaTec.Rendering;

/// <summary>One configured pass; the presentation state stays open-world and backend-agnostic.</summary>
public readonly record struct PostPassModule(string Name, ShaderModuleId Module, PostPassStage Stage = PostPassStage.Scene);
