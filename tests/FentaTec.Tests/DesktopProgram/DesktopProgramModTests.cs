/*
 * Runs the built program on a throwaway game folder with a code-free mod selected through a
 * launcher profile, and checks that a file the mod also supplies is read from the mod. The folder
 * gets the minimal game layout, a base and a mod copy of common/probe.txt, the mod's manifest and
 * the profile. The program runs two frames with the startup command 'overrides list' and must exit
 * with code 0. The folder is deleted afterwards, whatever the outcome.
 */
using System.Diagnostics;
using FentaTec.Tests.Desktop;

namespace FentaTec.Tests.DesktopProgram;

/// <summary>The built program run with a mod the launcher's profile selects.</summary>
[Collection(XDisplayCollection.Name)]
public sealed class DesktopProgramModTests(XDisplay display)
{
    [Fact]
    public void A_data_mod_the_profile_selects_serves_its_file_over_the_games_own()
    {
        string folder = Directory.CreateTempSubdirectory("fentatec-game-").FullName;
        try
        {
            // This is the same minimal game layout the other program tests build.
            File.WriteAllBytes(Path.Combine(folder, "config.qvm"), []);
            foreach (string root in new[] { "missions", "common", "language", "menusystem" })
                Directory.CreateDirectory(Path.Combine(folder, root));
            // The base copy's text differs from the mod's, so the two layers can be told apart.
            File.WriteAllText(Path.Combine(folder, "common", "probe.txt"), "base");
            // A mod with no code: its manifest and a data folder laid out as the game's own tree.
            string mod = Path.Combine(folder, "mods", "ducops");
            Directory.CreateDirectory(Path.Combine(mod, "data", "common"));
            // The manifest's titles list includes igi1, the title passed with -title.
            File.WriteAllText(Path.Combine(mod, "mod.json"),
                """{ "id": "ducops", "name": "Duc Ops", "version": "1.0", "apiVersion": 1, "titles": ["igi1"] }""");
            File.WriteAllText(Path.Combine(mod, "data", "common", "probe.txt"), "mod");
            // The launcher's selection, naming the mod's folder under the game root.
            string profile = Path.Combine(folder, "mods.json");
            // The entry's path is relative to the game root, and the mod is enabled for igi1.
            File.WriteAllText(profile,
                """{ "schema": 1, "titles": { "igi1": [ { "id": "ducops", "path": "mods/ducops", "enabled": true } ] } }""");

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };
            // -frames 2 ends the run on its own, and the +overrides list command runs at startup.
            foreach (string argument in new[] { DesktopProgramTests.BuiltProgram(), "-title", "igi1", "-game", folder,
                         "-window", "-size", "320x240", "-renderer", "opengl", "-nosave", "-frames", "2", "+overrides list" })
                start.ArgumentList.Add(argument);
            start.Environment["DISPLAY"] = display.Name;
            // HOME and the XDG folders point into the temporary folder, so whatever the program
            // writes is removed with it.
            start.Environment["HOME"] = folder;
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, ".config");
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, ".local");
            // The profile is handed over through this variable rather than on the command line.
            start.Environment["FENTATEC_MOD_PROFILE"] = profile;
            start.Environment["FENTATEC_LOG"] = "info";
            using var program = Process.Start(start)!;
            // Both streams are read asynchronously before the wait, so a full pipe cannot stall
            // the program.
            var output = program.StandardOutput.ReadToEndAsync();
            var errors = program.StandardError.ReadToEndAsync();
            Assert.True(program.WaitForExit(TimeSpan.FromMinutes(5)), "The program did not end after its frames.");

            Assert.True(program.ExitCode == 0, $"Exit code {program.ExitCode}:\n{output.Result}\n{errors.Result}");
            // The start-up 'overrides list' names the layer each overridden file is read from.
            Assert.Contains("common/probe.txt  <- Duc Ops (mod)", output.Result);
        }
        finally
        {
            // The folder is removed even when the program fails or times out.
            Directory.Delete(folder, recursive: true);
        }
    }
}
