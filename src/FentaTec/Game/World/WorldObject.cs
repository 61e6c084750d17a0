using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;

namespace FentaTec.Game.World
{
    /// <summary>
    /// A placed model plus the models attached to it. A mesh owns a range of
    /// lightmap slots, one per level of detail, so the scene keeps this
    /// hierarchy instead of flattening attachments into placed objects.
    /// </summary>
    public sealed class WorldObject
    {
        /// <summary>The model name an attachment falls back to when its own cannot be resolved.</summary>
        public const string MissingModelName = "missing";

        private readonly List<WorldObject> _children = new();

        private WorldObject(
            string name,
            LodModelChain models,
            Vector3f position,
            Matrix3f orientation,
            int lightmapIndex)
        {
            Name = name;
            Models = models;
            Position = position;
            Orientation = orientation;
            LightmapIndex = lightmapIndex;
        }

        public string Name { get; }
        public LodModelChain Models { get; }
        public Vector3f Position { get; }
        public Matrix3f Orientation { get; }

        /// <summary>First lightmap slot the model owns; negative when its head is not a mesh.</summary>
        public int LightmapIndex { get; }
        public IReadOnlyList<WorldObject> Children => _children;

        /// <summary>Lightmap slots the subtree spans.</summary>
        public int LightmapCount
        {
            get
            {
                // A subtree claims one slot per level of detail only when its own head is a mesh;
                // non-mesh nodes add nothing themselves but still sum their children. A mesh with
                // three levels and one two-level mesh child spans 5.
                int count = LightmapIndex >= 0 ? Models.Count : 0;
                foreach (WorldObject child in _children)
                    count += child.LightmapCount;
                return count;
            }
        }

        /// <summary>Builds from a model a task placed by name; attachments resolve the same way.</summary>
        public static bool TryBuild(string modelName, ModelResolver resolve, MagicObjectRegistry magic, out WorldObject? root)
        {
            ArgumentNullException.ThrowIfNull(modelName);
            ArgumentNullException.ThrowIfNull(resolve);
            ArgumentNullException.ThrowIfNull(magic);

            int next = 0;
            // A fresh counter per call, so a single built tree always numbers its slots from 0.
            root = Build(modelName, Vector3f.Zero, Matrix3f.Identity, resolve, magic, ref next, 0);
            return root != null;
        }

        /// <summary>
        /// Builds every level-placed model, one entry per name. Lightmap slots
        /// are handed out in order through the shared counter.
        /// </summary>
        public static IReadOnlyList<WorldObject> BuildAll(
            IEnumerable<string> modelNames,
            ModelResolver resolve,
            MagicObjectRegistry magic)
        {
            ArgumentNullException.ThrowIfNull(modelNames);
            ArgumentNullException.ThrowIfNull(resolve);
            ArgumentNullException.ThrowIfNull(magic);

            var roots = new List<WorldObject>();
            // One counter across all roots: if the first root spans 5 slots, the second starts at
            // 5.
            int next = 0;
            foreach (string name in modelNames)
            {
                WorldObject? built = Build(name, Vector3f.Zero, Matrix3f.Identity, resolve, magic, ref next, 0);
                // Build returns null on failed resolution or excess depth, so an entry here can be
                // null; the list keeps one entry per name even then.
                roots.Add(built!);
            }
            return roots;
        }

        private static WorldObject? Build(
            string modelName,
            Vector3f position,
            Matrix3f orientation,
            ModelResolver resolve,
            MagicObjectRegistry magic,
            ref int next,
            int depth)
        {
            // Attachment loops have nothing to stop them otherwise.
            if (depth > 16)
                return null;
            // An unresolvable model drops this node and its whole subtree, and claims no slots.
            if (!LodModelChain.TryResolve(modelName, resolve, out LodModelChain? chain) || chain == null)
                return null;

            // The slot is taken from the counter before any child is built, so a parent's slots
            // always precede its descendants'.
            var built = new WorldObject(modelName, chain, position, orientation,
                chain.Highest.Format == MefMeshFormat.Lightmapped ? next : -1);
            if (built.LightmapIndex >= 0)
                next += chain.Count;

            // Meshes are built before sectors, so their slots come first.
            var meshes = new List<(MefAttachment Placement, string Model)>();
            var sectors = new List<(MefAttachment Placement, string Model)>();
            foreach (MefAttachment placed in chain.Highest.Attachments)
            {
                // Attachments not registered as magic objects are skipped, not built as plain
                // models.
                if (!magic.TryGet(placed.Name, out MagicObjectDefinition definition))
                    continue;
                // An attachment whose model and fallback both fail to resolve is dropped.
                if (!TryResolveChild(definition.Model, resolve, out string model, out MefModel? childHead)
                    || childHead == null)
                    continue;
                (childHead.IsSector ? sectors : meshes).Add((placed, model));
            }

            foreach ((MefAttachment Placement, string Model) item in System.Linq.Enumerable.Concat(meshes, sectors))
            {
                MefAttachment placed = item.Placement;
                // Children recurse with depth + 1; a child past depth 16 is discarded silently
                // rather than failing the parent.
                WorldObject? child = Build(item.Model, placed.Position, placed.Orientation, resolve, magic, ref next, depth + 1);
                if (child != null)
                    built._children.Add(child);
            }
            return built;
        }

        private static bool TryResolveChild(string name, ModelResolver resolve, out string model, out MefModel? head)
        {
            model = name;
            if (resolve(name, out head) && head != null)
                return true;
            // An empty name never takes the fallback model.
            if (name.Length == 0)
                return false;

            // The child's identity stays the magic object's own name; only
            // the model it borrows changes.
            model = MissingModelName;
            // If the fallback model itself cannot be resolved, the attachment is treated as
            // unresolvable.
            return resolve(MissingModelName, out head) && head != null;
        }

        /// <summary>Depth-first, root first.</summary>
        public IEnumerable<WorldObject> Walk()
        {
            // Lazy and recursive: each level of depth adds a nested iterator, and changes to
            // children during enumeration are seen.
            yield return this;
            foreach (WorldObject child in _children)
                foreach (WorldObject descendant in child.Walk())
                    yield return descendant;
        }

        public override string ToString()
        {
            return $"{Name} @{LightmapIndex} ({_children.Count} attached)";
        }
    }
}
