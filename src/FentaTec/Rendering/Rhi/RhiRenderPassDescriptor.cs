using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

/// <summary>
/// GPU timestamp writes for a pass: two query indices into one
/// <see cref="RhiQueryType.Timestamp"/> <see cref="IRhiQuerySet"/>. The backend writes the current
/// GPU time into <see cref="BeginIndex"/> when the pass begins and into <see cref="EndIndex"/>
/// when it ends. The difference between the two gives the pass duration.
/// </summary>
public readonly record struct RhiTimestampWrites(
    IRhiQuerySet QuerySet,
    int BeginIndex,
    int EndIndex);

/// <summary>
/// Describes a render pass: the attachments rendered into and how they're treated.
/// </summary>
/// <remarks>
/// Viewport and scissor are encoder state, not part of the descriptor: set them with
/// <see cref="IRhiRenderPassEncoder.SetViewport"/> and <see cref="IRhiRenderPassEncoder.SetScissorRect"/>.
/// <para>
/// <see cref="OcclusionQuerySet"/> enables occlusion queries: when set, bracket each query's draws with
/// <see cref="IRhiRenderPassEncoder.BeginOcclusionQuery"/>/<see cref="IRhiRenderPassEncoder.EndOcclusionQuery"/>,
/// and the query-set indices must be less than the set's <see cref="IRhiQuerySet.Count"/>.
/// </para>
/// </remarks>
/// <param name="ColorAttachments">
/// The color attachments, index 0..n-1. Up to the backend's max color attachments.
/// </param>
/// <param name="DepthAttachment">
/// The depth attachment, or null for a color-only pass.
/// </param>
/// <param name="Timestamps">
/// Optional GPU timestamp writes bracketing the pass; null to skip timing. See
/// <see cref="RhiTimestampWrites"/>.
/// </param>
/// <param name="OcclusionQuerySet">
/// Optional occlusion query set; see the Remarks for the contract.
/// </param>
/// <param name="Label">Optional debug label shown in profilers and debug tooling.</param>
public sealed record RhiRenderPassDescriptor(
    IReadOnlyList<RhiColorAttachment> ColorAttachments,
    RhiDepthAttachment? DepthAttachment = null,
    RhiTimestampWrites? Timestamps = null,
    IRhiQuerySet? OcclusionQuerySet = null,
    string Label = "");
