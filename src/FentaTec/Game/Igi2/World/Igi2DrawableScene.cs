using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Tasks;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World
{
    /// <summary>The drawable product of one IGI 2 level: the placed scene the engine exports, plus the
    /// meshes that produced it and what could not be built.</summary>
    public readonly record struct Igi2DrawableSceneResult(
        WorldScene Scene, Igi2WorldScene Placed, IReadOnlyList<Igi2AttachedPlacement> Attachments,
        int UnresolvedCount, int LightmappedCount, int AttachedCount);

    /// <summary>
    /// Turns the <see cref="Igi2WorldScene">typed level</see> into something the renderer can draw: each
    /// placement's mesh is found in the mission's ordered pack chain, and the map's
    /// <c>LightModelArray</c> is looked up to join the model to its lightmap atlases. Attachments that name
    /// no model are left out, and the count of those that did not resolve is reported rather than hidden.
    /// </summary>
    public static class Igi2DrawableScene
    {
        /// <summary>A model attaches to a model it could itself attach to; this walks no further.</summary>
        private const int MaxAttachmentDepth = 16;

        /// <summary>The category the scene's log lines go under.</summary>
        public const string LogCategory = "igi2.world";

        /// <summary>
        /// Joins <paramref name="lightmaps"/> when that atlas table was indexed — the item's
        /// <c>LightModelArray</c> or the map's. A <see langword="null"/> index leaves the model unlit, which does not
        /// apply to a map item (those carry none) but is the conscious call for a caller without the
        /// table.
        /// </summary>
        public static Igi2DrawableSceneResult Build(
            LoadedMission mission,
            GameTask levelRoot,
            Igi2ModelTable table,
            Igi2LightmapIndex? lightmaps,
            IReadOnlyList<LoadedPack> packs,
            IFentaTecLogger? logger = null,
            Igi2MagicObjTypes? magic = null)
        {
            ArgumentNullException.ThrowIfNull(mission);
            ArgumentNullException.ThrowIfNull(levelRoot);
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(packs);
            IFentaTecLogger diagnostics = logger ?? NullLogger.Instance;

            // This resolver and `models` below both resolve through the same table and packs, so
            // the scene's sectors and the keys see the same models.
            Igi2WorldScene placed = Igi2WorldScene.Build(levelRoot, Models(table, packs));
            List<WorldPlacement> drawable = [];
            int unresolved = 0, lit = 0, placementId = 0;
            // The following variables hold per-placement state that `Add` reads through the
            // closure. They must be set for each placement before its `Add` call.
            string placementType = string.Empty;
            int placementGroup = 5;
            string placementDestroyed = string.Empty;
            string placementMountedOn = string.Empty;
            IReadOnlyList<string>? placementWears = null;
            int attached = 0, attachmentsUnresolved = 0;
            List<Igi2AttachedPlacement> parts = [];
            Func<string, MefModel?> models = Models(table, packs);
            int rooms = 0;
            foreach (Igi2Placement p in placed.StaticPlacements)
            {
                placementId = p.LevelId;
                // A placement with its own geometry gets its level id in the type name.
                placementType = p.Geometry is null ? p.TypeName : $"{p.TypeName}:{p.LevelId}";
                placementGroup = p.RenderGroup;
                placementDestroyed = p.DestroyedModel;
                placementMountedOn = p.MountedOn;
                placementWears = p.Wears;
                int index = 0;
                rooms = 0;
                // No typed frame (a static prop) means the header's `(yaw, pitch, roll)` twist; an object
                // placement's `InitMatrix` is the frame itself, no twist left to apply.
                Igi2Pose pose = p.Frame is { } frame
                    ? Igi2Pose.FromMatrix(p.Position, frame)
                    : Igi2Pose.FromAngles(p.Position, p.Orientation);
                // Only a root that fails to resolve counts as unresolved. Failures among mounted
                // and attached models are counted separately, in `attachmentsUnresolved`.
                if (!Add(p.Model, pose, p.MountedModel, WorldScene.ToOrientation(p.MountedOrientation), p.Geometry, p.ModelVariant, depth: 0,
                    VisibilityKeyOf(p, pose, models), ref index))
                    unresolved++;
            }

            diagnostics.Information(LogCategory, $"World: {drawable.Count} drawable placements "
                + $"({attached} attached), {lit} lightmapped, {unresolved} unresolved, "
                + $"{attachmentsUnresolved} attachment(s) not a model.");
            return new(WorldScene.FromPlacements(mission, drawable), placed, parts, unresolved, lit, attached);

            WorldModelBinding? BindModel(string modelName) => Bind(table, packs, modelName);

            bool Add(string modelName, Igi2Pose pose, string mounted, Matrix3f mountedOrientation, IIgi2PlacementGeometry? geometry,
                int variant, int depth, Igi2VisibilityKey? key, ref int index)
            {
                // All three lookups must succeed. On failure nothing has been added yet and
                // `index` has not advanced.
                if (!table.TryResolveMesh(modelName, out string mesh)
                    || !TryFind(packs, mesh, out LoadedPack? pack, out MefModel? model)
                    || !table.TryGetInstance(modelName, out MtpInstance instance))
                    return false;

                Vector3d position = pose.Position;
                Matrix3f rotation = pose.ToMatrix();
                // Each model added for this placement takes the next number: the root is 0, and
                // mounted and attached models follow in the order they are added. The lightmap
                // lookup matches atlases by this number, so changing the order in which models are
                // added changes which atlas each one gets.
                int modelIndex = index++;
                MeshGeometry? bent = null;
                if (geometry is not null)
                {
                    bent = geometry.Build(model);
                    // A placement whose geometry cannot be built is not drawn at all, and it
                    // counts as unresolved.
                    if (bent is null)
                        return false;
                }

                string lightmap = string.Empty;
                string[]? levels = null;
                // Models with bent geometry never get a lightmap, and neither does any model when
                // no index was passed.
                if (geometry is null && lightmaps is not null)
                {
                    // This placement is built only to query the lightmap index. It carries the
                    // root placement's level id with this model's name and variant, so mounted and
                    // attached models are looked up under their own model name but the root's id.
                    Igi2Placement probe = new(placementId, string.Empty, modelName, default(Vector3d), default(Vector3f), 0, variant,
                        string.Empty, default(Vector3f), null, null, string.Empty, string.Empty, null);
                    if (lightmaps.TryGetBindings(probe, out var bindings))
                    {
                        Igi2LightmapBinding? finest = FinestOf(bindings, variant, modelIndex);
                        if (finest is { } bake)
                        {
                            lightmap = BareName(bake.ResourceName);
                            lit++;
                            // This holds five levels, for LOD 1 to 5 in order. A level with no
                            // atlas for the same model index and variant is left as an empty
                            // string rather than null.
                            levels = new string[5];
                            for (int lod = 0; lod < levels.Length; lod++)
                            {
                                string? resource = bindings.FirstOrDefault(
                                    b => b.Lod == lod + 1 && b.ModelIndex == bake.ModelIndex && b.Variant == bake.Variant).ResourceName;
                                levels[lod] = resource is not null ? BareName(resource) : string.Empty;
                            }
                        }
                    }
                }

                // Destroyed and worn replacements belong to the root only, never to mounted or
                // attached models.
                WorldModelBinding? destroyed = depth == 0 ? BindModel(placementDestroyed) : null;
                WorldModelBinding?[]? worn = null;
                if (depth == 0 && placementWears is not null)
                {
                    WorldModelBinding?[] bound = placementWears.Select(BindModel).ToArray();
                    // Worn variants are kept only if at least one of them resolved. The nulls stay
                    // in place, so positions still line up with `placementWears`.
                    if (Array.Exists(bound, binding => binding is not null))
                        worn = bound;
                }

                WorldPlacement placement = new(WorldScene.ToMetres(position), rotation, instance, pack, model, placementType, levelRoot, "", -1)
                {
                    LightmapEntry = lightmap,
                    LevelLightmapEntries = levels,
                    BentGeometry = bent,
                    LevelId = placementId,
                    RenderGroup = placementGroup,
                    VisibilityKey = key,
                    DestroyedReplacement = destroyed,
                    Variants = worn,
                };
                drawable.Add(placement);

                // The depth cap stops a chain of models that attach to each other from recursing
                // without end. A model at the cap is still drawn, but nothing is attached to it.
                if (depth >= MaxAttachmentDepth)
                    return true;

                // A model mounted by the placement itself hangs from the model's first magic vertex.
                if (mounted.Length > 0 && (depth > 0 || placementMountedOn.Length == 0 || magic is null))
                {
                    Vector3d mountPoint = position;
                    if (model.TryGetMagicVertex(0, out Vector3f vertex))
                    {
                        // The model-space vertex is turned into a world-space offset by the
                        // transposed rotation. If the model has no magic vertex 0, the mount point
                        // stays at the model's origin.
                        Vector3f offset = rotation.Transposed().Transform(vertex);
                        mountPoint = new(position.X + offset.X, position.Y + offset.Y, position.Z + offset.Z);
                    }

                    if (Add(mounted, Igi2Pose.FromMatrix(mountPoint, mountedOrientation), string.Empty, default,
                        null, variant, depth + 1, key, ref index))
                        attached++;
                    else
                        attachmentsUnresolved++;
                }

                foreach (MefAttachment attachment in model.Attachments)
                {
                    string? attachedModel = magic is null ? attachment.Name : magic.ModelOf(attachment.Name);
                    if (attachedModel is null)
                        continue;

                    // The slot is taken before the recursive call. That way `drawable[slot]` is
                    // the attachment's own placement and not one of its children, which are
                    // appended after it.
                    int slot = drawable.Count;
                    Igi2Pose attachedPose = pose.Attach(attachment);
                    Igi2VisibilityKey? attachedKey = key;
                    // Only attachments of a root with an Object key can become rooms. `rooms`
                    // restarts at 0 for every placement, so room numbers count sectors within one
                    // placement.
                    if (depth == 0 && key is not null && key.Kind == Igi2VisibilityKind.Object)
                    {
                        string? roomModel = Igi2SectorGraph.RoomModel(attachment, magic);
                        if (roomModel is not null && models(roomModel) is { IsSector: true })
                        {
                            // The `with` copy keeps the parent key unchanged for the placement and
                            // for attachments that are not sectors.
                            Igi2VisibilityKey room = key with { Kind = Igi2VisibilityKind.Room, Room = rooms++ };
                            attachedKey = room;
                        }
                    }

                    // Here the placement's own mounted model goes onto the root attachment whose
                    // magic task type equals `MountedOn`, using that attachment's frame.
                    bool mounts = depth == 0 && placementMountedOn.Length > 0
                        && magic?.Find(attachment.Name)?.TaskType == placementMountedOn;
                    if (Add(attachedModel, attachedPose, mounts ? mounted : string.Empty,
                        mounts ? attachedPose.ToMatrix() : default, null, variant, depth + 1, attachedKey, ref index))
                    {
                        attached++;
                        if (depth == 0)
                            parts.Add(new Igi2AttachedPlacement(placementId, attachment.Name, drawable[slot]));
                    }
                    else
                    {
                        attachmentsUnresolved++;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// The key a placed model is registered under — the one a sector's <c>interior_geometry</c>,
        /// or a placement's <c>task_options</c>, tests the frustum against. <see langword="null"/> for
        /// a placement whose model did not resolve, which has no geometry to be tested.
        /// </summary>
        public static Igi2VisibilityKey? VisibilityKeyOf(
            Igi2Placement placement, Igi2Pose pose, Func<string, MefModel?> models)
        {
            ArgumentNullException.ThrowIfNull(pose);
            ArgumentNullException.ThrowIfNull(models);
            // A `Building` with no geometry is `buildings_throw_shells`'s craters: its visibility is
            // IGI 2's shell test, and it is drawn only by that test.
            if (string.Equals(placement.TypeName, "Building", StringComparison.Ordinal)
                && placement.Geometry is null)
                return new(Igi2VisibilityKind.Shell, placement.LevelId, placement.Model,
                    pose.Position, Room: -1, Centre: pose.Position, Radius: 0f);
            MefModel? model = models(placement.Model);
            // A model that does not resolve gets no key.
            if (model is null)
                return null;
            // a model's render sphere is in its own frame: rotate it, then add the placement position
            // the way the engine places the model, before comparing it to the eye.
            System.Collections.Generic.IReadOnlyList<float> axes = pose.Orientation;
            Vector3f local = model.RenderSphereCentre;
            Vector3d centre = new(
                pose.Position.X + axes[0] * local.X + axes[1] * local.Y + axes[2] * local.Z,
                pose.Position.Y + axes[3] * local.X + axes[4] * local.Y + axes[5] * local.Z,
                pose.Position.Z + axes[6] * local.X + axes[7] * local.Y + axes[8] * local.Z);
            return new(Igi2VisibilityKind.Object, placement.LevelId, placement.Model, pose.Position,
                Room: -1, centre, model.RenderSphereRadius)
            {
                RegistersInRooms = Igi2SectorInteriorTypes.RegistersInRooms(placement.TypeName),
                SkipsRoomTest = Igi2SectorInteriorTypes.SkipsRoomTest(placement.TypeName)
            };
        }

        /// <summary>Resolves an FentaTec model name to its <see cref="MefModel"/> through the same table and
        /// packs the placements use — what the sector graph needs to read a placed sector's portals.</summary>
        public static Func<string, MefModel?> Models(Igi2ModelTable table, IReadOnlyList<LoadedPack> packs)
        {
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(packs);
            return name => table.TryResolveMesh(name, out string mesh) && TryFind(packs, mesh, out _, out MefModel? model)
                ? model
                : null;
        }

        /// <summary>
        /// Resolves an FentaTec model name the way a placed model is resolved — its format mesh, the first of
        /// the mission's packs carrying it, and its rendering instance — so a binding to be swapped in at
        /// run time comes from the same place a placement's does. What could not be resolved is not a binding.
        /// </summary>
        internal static WorldModelBinding? Bind(Igi2ModelTable table, IReadOnlyList<LoadedPack> packs, string modelName)
        {
            // An empty name gives no binding without any lookup, so a placement without a
            // destroyed model binds to null.
            if (modelName.Length > 0
                && table.TryResolveMesh(modelName, out string mesh)
                && TryFind(packs, mesh, out LoadedPack? pack, out MefModel? model)
                && table.TryGetInstance(modelName, out MtpInstance instance))
                return new(instance, pack, model);
            return null;
        }

        private static bool TryFind(
            IReadOnlyList<LoadedPack> packs, string mesh, [NotNullWhen(true)] out LoadedPack? pack, [NotNullWhen(true)] out MefModel? model)
        {
            // the mission's packs, in the order IGI 2 lets them override one another
            MefModel? found = default!;
            foreach (LoadedPack candidate in packs)
            {
                // The first pack that has the mesh wins, so earlier packs override later ones.
                if (candidate.TryGetModel(mesh, out found!) && found is not null)
                {
                    pack = candidate;
                    model = found;
                    return true;
                }
            }

            pack = null;
            model = null;
            return false;
        }

        /// <summary>The atlas a model is baked under, at the level the placement asks for.</summary>
        private static Igi2LightmapBinding? FinestOf(IReadOnlyList<Igi2LightmapBinding> bindings, int variant, int modelIndex)
        {
            // The placement's own variant first; only a placement of the default variant falls back
            // to an atlas baked under any variant.
            foreach (Igi2LightmapBinding binding in bindings)
                if (binding.Variant == variant && binding.ModelIndex == modelIndex)
                    return binding;
            // A non-default variant never falls back to an atlas baked under another variant.
            if (variant != 0)
                return null;
            foreach (Igi2LightmapBinding binding in bindings)
                if (binding.ModelIndex == modelIndex)
                    return binding;
            return null;
        }

        /// <summary>An atlas's resource path without its folders.</summary>
        private static string BareName(string resourceName)
        {
            // Both separators are handled. For example, "maps/a\\b.tga" becomes "b.tga".
            int separator = resourceName.LastIndexOfAny(['/', '\\']);
            return separator < 0 ? resourceName : resourceName[(separator + 1)..];
        }
    }
}
