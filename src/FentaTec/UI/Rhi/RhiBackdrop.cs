using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Rendering;

namespace FentaTec.UI.Rhi;

/// <summary>
/// One level of a prepared backdrop copy: a texture and the blur radius it carries, in screen pixels.
/// </summary>
public readonly record struct RhiBackdropLevel(TextureHandle Texture, float SigmaPx);

/// <summary>
/// A prepared backdrop copy -- a ladder of progressively blurrier frames -- carrying the bounds it covers.
/// </summary>
public sealed class RhiBackdrop
{
	public RhiBackdrop(IReadOnlyList<RhiBackdropLevel> levels, float width, float height)
	{
		ArgumentNullException.ThrowIfNull(levels);
		Levels = levels;
		// Clamped to at least one pixel so that dividing by the size in texture mapping never
		// divides by zero.
		Width = MathF.Max(1f, width);
		Height = MathF.Max(1f, height);
	}

	public static RhiBackdrop From(BackdropBlur blur, float width, float height)
	{
		ArgumentNullException.ThrowIfNull(blur);
		// An empty blur or zero-sized target yields null, which callers treat as having no
		// backdrop.
		if (blur.IsEmpty || width <= 0f || height <= 0f)
		{
			return null;
		}

		// The blur is shot at the material's buffer scale; its radius is relative to ITS width, so carry the
		// ratio over rather than the bare value.
		var scale = width / blur.Width;
		var levels = new RhiBackdropLevel[blur.Levels.Count];
		for (var i = 0; i < levels.Length; i++)
		{
			levels[i] = new RhiBackdropLevel(blur.Levels[i].Texture, blur.Levels[i].SigmaPx * scale);
		}

		return new RhiBackdrop(levels, width, height);
	}

	public IReadOnlyList<RhiBackdropLevel> Levels { get; }

	public float Width { get; }

	public float Height { get; }

	/// <summary>
	/// The two ladder rungs bracketing a requested radius -- sharper and blurrier -- and how far towards
	/// the blurrier one it is. Interpolating in log-radius space is what keeps the ladder even.
	/// </summary>
	public bool TryPick(float sigmaPx, out RhiBackdropLevel lower, out RhiBackdropLevel upper, out float blend)
	{
		lower = upper = default;
		blend = 0f;
		// Without rungs there is nothing to sample, so the caller must skip the blur.
		if (Levels.Count == 0)
		{
			return false;
		}

		upper = lower = Levels[0];
		// At or below the sharpest rung both outputs are that rung and blend is 0; the caller
		// fades it out by opacity instead.
		if (sigmaPx <= Levels[0].SigmaPx)
		{
			return true;
		}

		for (var i = 1; i < Levels.Count; i++)
		{
			if (sigmaPx <= Levels[i].SigmaPx)
			{
				lower = Levels[i - 1];
				upper = Levels[i];
				// Clamped away from zero so that a zero-radius rung does not give log2 of zero,
				// which is negative infinity.
				var low = MathF.Log2(MathF.Max(0.001f, lower.SigmaPx));
				var high = MathF.Log2(MathF.Max(0.001f, upper.SigmaPx));
				// Rungs at sigma 2 and 8 with a request of 4 give blend 0.5, halfway in log space;
				// equal rungs give 1.
				blend = high <= low ? 1f : Math.Clamp((MathF.Log2(sigmaPx) - low) / (high - low), 0f, 1f);
				return true;
			}
		}

		// Requests beyond the blurriest rung are capped at that rung, with blend 0.
		upper = lower = Levels[^1];
		return true;
	}
}
