using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;

namespace FentaTec.Modding;

/// <summary>The task types one mod adds, or substitutes for a native one of the same name.</summary>
public sealed class ModTasks
{
  private readonly Func<ModContentModule> _module;

  /// <summary>
  /// The module is fetched through a delegate, so each registration asks for the module at the
  /// moment it is added.
  /// </summary>
  internal ModTasks(Func<ModContentModule> module) => _module = module;

  /// <summary>
  /// Registers '<paramref name="typeName"/>' as a task type the mod adds.
  /// </summary>
  public ModTasks Add<TTask>(string typeName) where TTask : GameTask, new()
    => Add(typeName, static () => new TTask());

  /// <summary>As <see cref="Add{TTask}(string)"/>, for a task that takes its construction over.</summary>
  public ModTasks Add(string typeName, Func<GameTask> factory)
  {
    ArgumentException.ThrowIfNullOrEmpty(typeName);
    ArgumentNullException.ThrowIfNull(factory);

    // Registration is deferred, so the type is added only once the module's registrations run
    // against a context.
    _module().Registrations.Add(context => context.Types.Register(typeName, factory));
    return this;
  }

  /// <summary>
  /// SUBSTITUTES the native task <paramref name="typeName"/>.
  /// </summary>
  public ModTasks Replace<TTask>(string typeName) where TTask : GameTask, new()
    => Register(typeName, static () => new TTask(), null);

  /// <summary>As <see cref="Replace{TTask}(string)"/>, for a task whose arguments mean something else.</summary>
  public ModTasks Replace<TTask>(string typeName, ITaskParameterAdapter adapter) where TTask : GameTask, new()
    => Register(typeName, static () => new TTask(), adapter
      ?? throw new ArgumentNullException(nameof(adapter)));

  /// <summary>As <see cref="Replace(string, Func{GameTask}, ITaskParameterAdapter)"/>, without one.</summary>
  public ModTasks Replace(string typeName, Func<GameTask> factory)
    => Register(typeName, factory, null);

  /// <summary>
  /// As <see cref="Replace(string, Func{GameTask})"/>, bringing the parameter contract '<paramref name="adapter"/>'.
  /// </summary>
  public ModTasks Replace(string typeName, Func<GameTask> factory, ITaskParameterAdapter adapter)
    => Register(typeName, factory, adapter
      ?? throw new ArgumentNullException(nameof(adapter)));

  private ModTasks Register(string typeName, Func<GameTask> factory, ITaskParameterAdapter? adapter)
  {
    ArgumentException.ThrowIfNullOrEmpty(typeName);
    ArgumentNullException.ThrowIfNull(factory);

    // Without an adapter, the replacement takes the native task's parameters unchanged; with one,
    // the adapter defines what those parameters mean.
    _module().Registrations.Add(adapter is null
      ? context => context.Types.Replace(typeName, factory)
      : context => context.Types.Replace(typeName, factory, adapter));

    return this;
  }
}
