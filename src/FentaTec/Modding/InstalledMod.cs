using FentaTec.Core.Content;

namespace FentaTec.Modding;

/// <summary>An installed mod and the code its manifest named, if that one loaded.</summary>
/// <param name="Manifest">The parsed, validated manifest.</param>
/// <param name="Directory">The folder the mod lives in, relative to the game root.</param>
/// <param name="Code">The mod's <see cref="IFentaTecMod"/>, or <see langword="null"/> if there is no code or it did not load.</param>
public sealed record InstalledMod(ModManifest Manifest, string Directory, IFentaTecMod? Code);
