using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// A resolved <see cref="MtpInstance"/>: its parsed <see cref="MefModel"/> and the pack entry
/// it was decoded from (the graphics-store key the backend needs).
/// </summary>
/// <param name="Instance">the placed model instance.</param>
/// <param name="Pack">the pack entry the model was decoded from (the backend key).</param>
/// <param name="Model">the resolved MEF model.</param>
public sealed record WorldModelBinding(MtpInstance Instance, LoadedPack Pack, MefModel Model);
