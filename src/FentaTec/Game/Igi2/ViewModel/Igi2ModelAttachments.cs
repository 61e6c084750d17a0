namespace FentaTec.Game.Igi2.ViewModel;

using System;
using System.Collections.Generic;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;

/// <summary>
/// Expands a player view model with the model's authored attachments.
/// </summary>
public sealed class Igi2ModelAttachments
{
	private readonly Func<string, MefModel?> models;
	private readonly Igi2MagicObjTypes? magic;

	/// <summary>
	/// Initializes a new instance of the <see cref="Igi2ModelAttachments"/> class.
	/// </summary>
	public Igi2ModelAttachments(Func<string, MefModel?> models, Igi2MagicObjTypes? magic)
	{
		this.models = models;
		this.magic = magic;
	}

	/// <summary>
	/// Expands <paramref name="part"/>, returning the part followed by the parts it carries,
	/// recursively; an attachment inherits the pose of the part it is attached to.
	/// </summary>
	public IEnumerable<TitleViewModelPart> Expand(TitleViewModelPart part)
	{
		ArgumentNullException.ThrowIfNull(part);
		return Walk(part, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Resolves an attachment's mesh name through the magic object database.
	/// </summary>
	public string ModelOf(string name)
	{
		return magic is null ? name : magic.ModelOf(name);
	}

	private IEnumerable<TitleViewModelPart> Walk(TitleViewModelPart part, HashSet<string> ancestors)
	{
		yield return part;
		// A part that already has a pose is not expanded further, and nesting stops at 16 levels
		// of model names.
		if (part.Pose is not null || ancestors.Count >= 16)
		{
			yield break;
		}

		// A model already on the current chain is skipped, so a model that carries itself,
		// directly or through others, ends the walk instead of recursing forever.
		if (!ancestors.Add(part.Model))
		{
			yield break;
		}

		// Lookups go through the supplied delegate; a model it cannot find yields only the part
		// itself.
		var container = models(part.Model);
		if (container is not null)
		{
			var parent = Igi2Pose.FromMatrix(
				new(part.Position.X, part.Position.Y, part.Position.Z),
				part.Orientation);
			foreach (var attachment in container.Attachments)
			{
				var mesh = ModelOf(attachment.Name);
				// Attachments resolving to no mesh or to the literal "none" carry nothing and are
				// dropped.
				if (string.IsNullOrEmpty(mesh) || string.Equals(mesh, "none", StringComparison.Ordinal))
				{
					continue;
				}

				var pose = parent.Attach(attachment);
				var carried = new TitleViewModelPart(
					mesh,
					Pose: null!,
					new((float)pose.Position.X, (float)pose.Position.Y, (float)pose.Position.Z),
					pose.ToMatrix());
				foreach (var item in Walk(carried, ancestors))
				{
					yield return item;
				}
			}
		}

		// Removing the name on the way out lets the same model appear again on sibling branches;
		// only repeats along one chain are cut.
		ancestors.Remove(part.Model);
	}
}
