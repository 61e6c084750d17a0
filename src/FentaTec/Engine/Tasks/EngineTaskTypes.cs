namespace FentaTec.Engine.Tasks;

/// <summary>
/// The engine's structural task types: the level tree's own skeleton, which
/// a host without an imported scene needs to satisfy content that only touches it.
/// </summary>
/// <remarks>
/// These names mean something to the ENGINE (which classes to make them from), so
/// the engine declares them. A name already registered - for instance through a
/// module's own catalog - keeps its existing declaration.
/// </remarks>
public static class EngineTaskTypes
{
    public const string Root = "QTask";
    public const string Level = "Level";
    public const string Static = "Static";
    public const string Dynamic = "Dynamic";
    public const string Idle = "Idle";
    public const string CameraBase = "CameraBase";
    public const string Container = "Container";

    /// <summary>
    /// Registers the root type and every name in <see cref="StructuralNames"/>
    /// that is not already registered, each under the root.
    /// </summary>
    public static TaskType Register(TaskTypeRegistry types)
        => Register(types, StructuralNames);

    /// <summary>The same registration against a module's own name list.</summary>
    public static TaskType Register(TaskTypeRegistry types, IReadOnlyList<string> structuralNames)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(structuralNames);

        // An existing root keeps its registration and becomes the parent of the new types.
        TaskType root = types.TryGet(Root, out TaskType? existing)
            ? existing
            : types.Register<RootTask>(Root);

        foreach (string name in structuralNames)
        {
            // Captures the current name; a name that is already registered is left as it is.
            void Make<T>() where T : GameTask, new()
            {
                if (!types.TryGet(name, out _))
                {
                    types.Register<T>(name, root);
                }
            }

            switch (name)
            {
                case Level: Make<LevelTask>(); break;
                case Static: Make<StaticTask>(); break;
                case Dynamic: Make<DynamicTask>(); break;
                case Idle: Make<IdleTask>(); break;
                // CameraBase and Container are both made as ContainerTask.
                case CameraBase: Make<ContainerTask>(); break;
                case Container: Make<ContainerTask>(); break;
                // An unknown name throws, but the names before it in the list stay registered.
                default: throw new ArgumentException(
                    $"'{name}' is not a structural task type; the engine has no class for it.",
                    nameof(structuralNames));
            }
        }

        return root;
    }

    /// <summary>
    /// The engine's own structural names, registered by default.
    /// </summary>
    public static IReadOnlyList<string> StructuralNames { get; } =
        [Level, Static, Dynamic, Idle, CameraBase, Container];
}
