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
        // Clears the device's passes before reading, so a failed reload never leaves passes that
        // are no longer listed.
        _modPasses.Clear();
        _modPassesRunning.Clear();
        _device.SetPostPasses([]);
        foreach (var pass in _titleRuntime.PostPasses)
        {
            try
            {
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
    /// Reads a setting as a number: numeric text parses invariantly, "true" gives 1, and anything
    /// else or an unknown name gives 0.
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
