namespace GarnoVik.Engine.Tasks;

/// <summary>Types the mandatory tree relies on whether or not a script declares them.</summary>
public static class EngineTaskTypes
{
    /// <summary>Registered here rather than by the shell so the library can be exercised standalone.</summary>
    public const string Root = "QTask";

    public const string Level = "Level";

    /// <summary>The static container.</summary>
    public const string Static = "Static";

    /// <summary>Gated: traversal stops at it while its tree's dynamic tasks are frozen.</summary>
    public const string Dynamic = "Dynamic";

    public const string Idle = "Idle";

    /// <summary>A container whose body forwards messages to its children — see <see cref="ContainerTask"/>.</summary>
    public const string CameraBase = "CameraBase";

    /// <summary>A container whose body forwards messages to its children — see <see cref="ContainerTask"/>.</summary>
    public const string Container = "Container";

    /// <summary>Registers every structural type that is not registered yet.</summary>
    public static TaskType Register(TaskTypeRegistry types)
        => Register(types, StructuralNames);

    /// <summary>
    /// Registers the named structural types that are not registered yet, below the mandatory root
    /// type, which is registered first if absent.
    /// </summary>
    /// <remarks>
    /// A structural type that is already registered is the game's own and <i>wins</i>.
    /// </remarks>
    public static TaskType Register(TaskTypeRegistry types,
        IReadOnlyList<string> structuralNames)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(structuralNames);
        // An already registered root is kept, so the structural types below parent onto the game's
        // own root type.
        TaskType root = types.TryGet(Root, out TaskType? existing)
            ? existing
            : types.Register<RootTask>(Root, null);
        foreach (string name in structuralNames)
        {
            switch (name)
            {
                case Level:
                    RegisterIfAbsent<LevelTask>(types, Level, root);
                    break;
                case Static:
                    // Static and Idle share RootTask's no-op body, so nothing forwarded from them
                    // reaches their children.
                    RegisterIfAbsent<RootTask>(types, Static, root);
                    break;
                case Dynamic:
                    RegisterIfAbsent<DynamicTask>(types, Dynamic, root);
                    break;
                case Idle:
                    RegisterIfAbsent<RootTask>(types, Idle, root);
                    break;
                case CameraBase:
                    RegisterIfAbsent<ContainerTask>(types, CameraBase, root);
                    break;
                case Container:
                    RegisterIfAbsent<ContainerTask>(types, Container, root);
                    break;
                default:
                    // Unknown names throw only after earlier names in the list are already
                    // registered.
                    throw new ArgumentException(
                        $"'{name}' is not a structural task type; the engine has no class for it.",
                        nameof(structuralNames));
            }
        }

        return root;
    }

    private static void RegisterIfAbsent<T>(TaskTypeRegistry types, string name,
        TaskType root) where T : GameTask, new()
    {
        // An existing registration is left alone even when its parent is not this root.
        if (!types.TryGet(name, out _))
        {
            types.Register<T>(name, root);
        }
    }


    /// <summary>
    /// Every structural name the engine has a class for. The mandatory <see cref="Root"/> type is
    /// not here.
    /// </summary>
    public static IReadOnlyList<string> StructuralNames { get; } =
        [Level, Static, Dynamic, Idle, CameraBase, Container];
}
