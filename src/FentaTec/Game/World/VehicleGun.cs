using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// One gun along a retail motor vehicle's MAGIC attachment tree: the gun-holder
/// object that MODEL carries an attachment for, the <see cref="WeaponType"/> of
/// the gun object it names, and where that gun's MODEL is mounted in the
/// vehicle's own space.
/// </summary>
/// <param name="Mount">The MAGIC gun-holder object.</param>
/// <param name="Weapon">The gun object the mount's <c>GUN: &lt;model&gt;</c> line
/// resolved to.</param>
/// <param name="Offset">Where the mount sits, in the vehicle's own space.</param>
public sealed record VehicleGun(MagicGunMount Mount, WeaponType Weapon, Vector3d Offset)
{
	/// <summary>
	/// Guns nest at most this deep below the vehicle; a deeper holder, or an attachment cycle,
	/// stops descending at depth 5 rather than recursing without end.
	/// </summary>
	private const int MaximumNesting = 4;

	/// <summary>
	/// The gun holder's MODEL name, or empty when it carries none.
	/// </summary>
	public string Model { get; init; } = string.Empty;

	/// <summary>
	/// The index, in the list <see cref="FromModel"/> returns, of the gun this
	/// one is nested under, or <c>-1</c> when it sits directly on the vehicle.
	/// </summary>
	public int Parent { get; init; } = -1;

	/// <summary>
	/// For a nested gun, its attachment's own position in the parent gun's
	/// space; for a top-level gun, its position in the vehicle's own space.
	/// </summary>
	public Vector3f AttachmentPosition { get; init; }

	/// <summary>
	/// For a nested gun, its attachment's own orientation in the parent gun's
	/// space; for a top-level gun, its orientation composed down from the
	/// vehicle.
	/// </summary>
	public Matrix3f AttachmentOrientation { get; init; } = Matrix3f.Identity;

	/// <summary>
	/// MAGIC vertex 1 of the gun holder's model, or <see cref="Vector3f.Zero"/>
	/// when that model is missing or carries too few vertices.
	/// </summary>
	public Vector3f WeaponVertex { get; init; }

	/// <summary>
	/// MAGIC vertex 2 of the gun's own model, where its muzzle is, or
	/// <see cref="Vector3f.Zero"/> when that model is missing or carries too
	/// few vertices.
	/// </summary>
	public Vector3f MuzzleVertex { get; init; }

	/// <summary>
	/// Whether firing the gun is the direct ray cast rather than a projectile
	/// in flight.
	/// </summary>
	public bool IsHitscan => string.Equals(Weapon.Projectile.TypeName, "TASKTYPE_GUNSHOT", System.StringComparison.Ordinal);

	/// <summary>
	/// Reads <paramref name="model"/>'s MAGIC attachment tree down from
	/// <paramref name="models"/>: every attachment naming a gun-holder object is
	/// mounted there, the holder's own model is descended into so guns nested
	/// on it follow, and every attachment naming anything else is ignored — a
	/// vehicle's MODEL carries far more MAGIC objects than guns.
	/// </summary>
	/// <param name="model">The vehicle's own MODEL name.</param>
	/// <param name="models">Every model, by its own name.</param>
	/// <param name="magic">The game's MAGIC objects, by name.</param>
	/// <param name="roster">The game's weapon roster, keyed by each weapon's own
	/// gun model name rather than by its WEAPON entry (see
	/// <see cref="WeaponTypeRegistry.TryGetByGunModel"/>).</param>
	/// <param name="unresolved">Called for an attachment that names a gun holder
	/// whose model has no roster entry, with the object's name and the gun model
	/// it named.</param>
	/// <returns>The vehicle's guns, parents before the guns nested on them.</returns>
	public static IReadOnlyList<VehicleGun> FromModel(
		string model,
		System.Func<string, MefModel?> models,
		MagicObjectRegistry magic,
		WeaponTypeRegistry roster,
		System.Action<string, string>? unresolved = null)
	{
		System.ArgumentNullException.ThrowIfNull(model);
		System.ArgumentNullException.ThrowIfNull(models);
		System.ArgumentNullException.ThrowIfNull(magic);
		System.ArgumentNullException.ThrowIfNull(roster);

		List<VehicleGun> guns = [];
		// The vehicle itself is depth 0 with no parent, at the origin with no rotation, so
		// top-level offsets come out in the vehicle's own space.
		Descend(model, Vector3d.Zero, Matrix3f.Identity, 0, -1);
		return guns;

		void Descend(string name, Vector3d offset, Matrix3f orientation, int depth, int parent)
		{
			// A model name with no model ends this branch quietly, as does passing the nesting
			// limit.
			if (depth > MaximumNesting || models(name) is not { } found)
			{
				return;
			}

			foreach (MefAttachment attachment in found.Attachments)
			{
				// Only attachments whose MAGIC object defines a gun holder count; every other
				// attachment on the model is skipped and its subtree is not descended.
				if (!magic.TryGet(attachment.Name, out MagicObjectDefinition definition) || definition.Gun is not { } mount)
				{
					continue;
				}

				// The attachment position is turned by the transpose of the orientation
				// accumulated so far, then added to the parent's offset, giving the holder's place
				// in the vehicle's space.
				Matrix3f tierOrientation = orientation.Transposed();
				Vector3f attachedPosition = tierOrientation.Transform(attachment.Position);
				Vector3d position = offset + new Vector3d(
					attachedPosition.X,
					attachedPosition.Y,
					attachedPosition.Z);
				// The child's orientation composes the accumulated orientation with the
				// attachment's own, and that product is what deeper levels inherit.
				Matrix3f gunOrientation = orientation * attachment.Orientation;
				// Stays -1 when the gun model has no roster entry, so guns nested under an
				// unresolved holder are recorded as top-level.
				int index = -1;
				if (roster.TryGetByGunModel(mount.WeaponModel, out WeaponType weapon))
				{
					// A nested gun keeps its attachment's local pose relative to its parent; a
					// top-level one stores its composed pose instead.
					bool free = parent >= 0;
					Vector3f vertex = default;
					// Vertex 1 needs at least two MAGIC vertices; a failed read leaves the zero
					// default.
					if (models(definition.Model) is { } holderModel && holderModel.MagicVertexCount > 1)
					{
						_ = holderModel.TryGetMagicVertex(1, out vertex);
					}

					Vector3f muzzle = default;
					// The muzzle is vertex 2, so at least three MAGIC vertices are needed.
					if (models(mount.WeaponModel) is { } gun && gun.MagicVertexCount > 2)
					{
						_ = gun.TryGetMagicVertex(2, out muzzle);
					}

					// Taken before the add, this index is what the guns found further down record
					// as their Parent, so a parent always precedes its children.
					index = guns.Count;
					guns.Add(new VehicleGun(mount, weapon, position)
					{
						Model = definition.Model,
						Parent = parent,
						AttachmentPosition = free
							? attachment.Position
							: new Vector3f((float)position.X, (float)position.Y, (float)position.Z),
						AttachmentOrientation = free ? attachment.Orientation : gunOrientation,
						WeaponVertex = vertex,
						MuzzleVertex = muzzle
					});
				}
				else
				{
					unresolved?.Invoke(attachment.Name, mount.WeaponModel);
				}

				// Descent happens whether or not the gun resolved, so guns mounted on an unknown
				// holder are still found.
				Descend(definition.Model, position, gunOrientation, depth + 1, index);
			}
		}
	}
}
