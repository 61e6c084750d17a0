/*
 * Loads shader post-processing passes declared by mods and, each frame, decides which of them the
 * device runs and with what parameters. LoadModPostPasses clears the registered list, the running
 * list and the device's passes before reading, so a reload starts empty. UpdateModPostPasses then
 * reads console settings to choose the running passes and to supply their parameter values.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Titles;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private void LoadModPostPasses()
    {
        _modPasses.Clear();
        _modPassesRunning.Clear();
        _device.SetPostPasses([]);
        foreach (var pass in _titleRuntime.PostPasses)
        {
            try
            {
                // A pass that fails to read or register is skipped with a warning, and the
                // remaining passes still load.
                var read = ExternalShaderModule.Read(pass.ShadersDirectory, pass.Module);
                var module = ShaderCatalog.Register(read);
                _modPasses.Add((pass, module));
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                _logger.Warning("Mods", $"The mod pass '{pass.Name}' is left out: {error.Message}");
            }
        }
        if (_modPasses.Count > 0)
        {
            _logger.Information("Mods", $"{_modPasses.Count} mod pass(es) registered.");
        }
    }

    /// <summary>
    /// Hands the device the mod passes whose toggle setting is on (a pass with no toggle always
    /// runs), only when that set changed since the last frame, and then each running pass's
    /// parameters, read from the settings they name.
    /// </summary>
    private void UpdateModPostPasses()
    {
        List<PostPassModule> running = new(_modPasses.Count);
        foreach (var (pass, module) in _modPasses)
        {
            // A toggle counts as on when its setting reads as any nonzero value, including "true".
            if (string.IsNullOrEmpty(pass.Toggle) || SettingValue(pass.Toggle) != 0f)
            {
                running.Add(new PostPassModule(pass.Name, module, pass.Stage));
            }
        }
        // The comparison follows list order, so a reordering also counts as a change.
        if (!running.SequenceEqual(_modPassesRunning))
        {
            _modPassesRunning.Clear();
            _modPassesRunning.AddRange(running);
            _device.SetPostPasses([.. running]);
        }
        foreach (var (pass, _) in _modPasses)
        {
            // Passes without parameters and passes not running this frame are skipped.
            if (pass.Parameters.Count == 0 || !running.Any(module => module.Name == pass.Name))
            {
                continue;
            }
            // The values follow the order in which the pass lists its parameter names.
            float[] values = new float[pass.Parameters.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = SettingValue(pass.Parameters[i]);
            }
            _device.SetPostPassValues(pass.Name, values);
        }
    }

    /// <summary>
    /// An unknown setting reads as 0. Numeric text is parsed in the invariant culture, and other
    /// text reads as 1 only for "true". For example, "0.5" gives 0.5, "True" gives 1 and "abc"
    /// gives 0.
    /// </summary>
    private static float SettingValue(string name)
    {
        if (!CVarRegistry.Default.TryGet(name, out var variable) || variable is null)
        {
            return 0f;
        }
        var text = variable.ValueText;
        return float.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number)
            ? number
            : bool.TryParse(text, out var flag) && flag ? 1f : 0f;
    }
}
