/*
 * Feeds argument arrays to HostOptions.Parse, SessionArguments.Parse and RendererSwitchOrder, and
 * checks the settings each returns. The cases cover the frame limit set by screenshot and
 * benchmark runs and the defaults a benchmark forces. They also cover window mode and size taken
 * from the last switch, and error messages that name the bad token. Further cases check start-up
 * commands gathered from plus words and vanilla presets, the free camera, and renderer names and
 * rotation. The multiplayer test fixes the order of parsing: session switches are split off first,
 * and only the rest reaches HostOptions.
 */
using FentaTec.Desktop;
using FentaTec.Host.Configuration;
using FentaTec.Host.Multiplayer;
using FentaTec.Platform;
using FentaTec.Rendering;

namespace FentaTec.Tests.Host;

/// <summary>The host's command-line rules, read the way the desktop program reads them.</summary>
public sealed class HostOptionsTests
{
    /// <summary>
    /// A screenshot alone gives 5 frames and a benchmark alone 727. A positive -frames replaces
    /// either in any order, -frames 0 keeps the screenshot default, and with neither switch the
    /// limit is 0.
    /// </summary>
    [Theory]
    [InlineData(5, "-screenshot", "a.bmp")]
    [InlineData(60, "-screenshot", "a.bmp", "-frames", "60")]
    [InlineData(60, "-frames", "60", "-screenshot", "a.bmp")]
    [InlineData(5, "-frames", "0", "-screenshot", "a.bmp")]
    [InlineData(727, "-benchmark", "b.json")]
    [InlineData(10, "-benchmark", "b.json", "-frames", "10")]
    [InlineData(0, "-window")]
    public void The_frame_limit_follows_screenshot_benchmark_and_frames(int frames, params string[] args)
    {
        Assert.Equal(frames, HostOptions.Parse(args).ExitAfterFrames);
    }

    [Fact]
    public void A_benchmark_runs_lockstep_without_vsync_logging_stage_times_and_saving_nothing()
    {
        HostOptions options = HostOptions.Parse(["-benchmark", "b.json"]);

        Assert.True(options.Lockstep);
        Assert.False(options.VSync);
        Assert.Equal(["r_perflog 1"], options.StartupCommands);
        Assert.False(options.SavesUserFiles);
    }

    /// <summary>
    /// Size parsing accepts an upper-case X, and switches may start with '--' or '/'. A size
    /// implies Windowed unless a later fullscreen switch follows, -exclusive after -window gives
    /// exclusive fullscreen with no size, and no arguments give borderless fullscreen not marked as
    /// coming from the command line.
    /// </summary>
    [Theory]
    [InlineData(WindowMode.BorderlessFullscreen, 0, 0, false)]
    [InlineData(WindowMode.Windowed, 640, 480, true, "-window")]
    [InlineData(WindowMode.Windowed, 1280, 720, true, "-size", "1280X720")]
    [InlineData(WindowMode.ExclusiveFullscreen, 1920, 1080, true, "--size", "1920x1080", "/fullscreen")]
    [InlineData(WindowMode.ExclusiveFullscreen, 0, 0, true, "-window", "-exclusive")]
    public void The_window_mode_and_size_follow_the_last_switch_and_size_implies_a_window(
        WindowMode mode, int width, int height, bool fromCommandLine, params string[] args)
    {
        HostOptions options = HostOptions.Parse(args);

        Assert.Equal((mode, width, height, fromCommandLine), (options.Mode, options.Width, options.Height, options.WindowFromCommandLine));
    }

    /// <summary>
    /// Each message must contain the offending token in quotes, or the shown phrase when a switch
    /// lacks its value. -host is refused here because it belongs to SessionArguments, and -renderer
    /// is refused by name.
    /// </summary>
    [Theory]
    [InlineData("'wide'", "-size", "wide")]
    [InlineData("'0x480'", "-size", "0x480")]
    [InlineData("'640x'", "-size", "640x")]
    [InlineData("-size expects a value", "-window", "-size")]
    [InlineData("'insane'", "-difficulty", "insane")]
    [InlineData("'179'", "-fov", "179")]
    [InlineData("'7'", "-entrytime", "7")]
    [InlineData("'-1'", "-frames", "-1")]
    [InlineData("'-host'", "-host")]
    [InlineData("'-renderer'", "-renderer", "vulkan")]
    public void A_bad_value_or_unknown_switch_is_refused_naming_it(string named, params string[] args)
    {
        var error = Assert.Throws<ArgumentException>(() => HostOptions.Parse(args));

        Assert.Contains(named, error.Message);
    }

    /// <summary>
    /// A '+word' starts a command and the plain words after it become its arguments until the next
    /// switch; a bare '+' adds nothing. -vanilla adds three presets and sets VanillaMenu,
    /// -vanillamenu sets only the flag, and -vanillarender adds only the graphics preset.
    /// </summary>
    [Theory]
    [InlineData(false, new[] { "map m1", "r_scale 0.8" }, "+map", "m1", "-window", "+", "+r_scale", "0.8")]
    [InlineData(true, new[] { "gfx_preset vanilla", "snd_preset vanilla", "g_preset vanilla" }, "-vanilla")]
    [InlineData(true, new string[0], "-vanillamenu")]
    [InlineData(false, new[] { "gfx_preset vanilla" }, "-vanillarender")]
    public void Start_up_commands_gather_plus_words_and_vanilla_adds_its_presets(bool vanillaMenu, string[] commands, params string[] args)
    {
        HostOptions options = HostOptions.Parse(args);

        Assert.Equal(vanillaMenu, options.VanillaMenu);
        Assert.Equal(commands, options.StartupCommands);
    }

    /// <summary>
    /// Whichever of -freecam and -player comes last decides, but -camend or -camshake turn the free
    /// camera on even after -player.
    /// </summary>
    [Theory]
    [InlineData(false, "-player")]
    [InlineData(true, "-freecam")]
    [InlineData(false, "-freecam", "-player")]
    [InlineData(true, "-player", "-camend", "1,2,3")]
    [InlineData(true, "-camshake", "0.5")]
    public void A_flight_or_shake_implies_the_free_camera_even_after_player(bool flying, params string[] args)
    {
        Assert.Equal(flying, HostOptions.Parse(args).StartFlying);
    }

    [Fact]
    public void Multiplayer_switches_come_out_before_the_host_options_read_the_rest()
    {
        // -HOST in capitals still counts as the host switch, and -maxplayers 100 comes back as 32,
        // so the player cap is held at 32.
        string[] args = ["-title", "igi1", "-HOST", "-port", "27000", "-window", "-name", "Anya", "-maxplayers", "100", "+map", "m1"];

        SessionArguments session = SessionArguments.Parse(args, out string[] rest);
        HostOptions options = HostOptions.Parse(rest);

        // Only switches SessionArguments knows are removed, together with their values; the
        // remaining words keep their order.
        Assert.Equal(["-title", "igi1", "-window", "+map", "m1"], rest);
        Assert.True(session.Host);
        Assert.Equal((27000, "Anya", 32), (session.Port, session.PlayerName, session.MaxPlayers));
        Assert.Equal(("igi1", WindowMode.Windowed), (options.Title, options.Mode));
        Assert.Equal(["map m1"], options.StartupCommands);
    }

    /// <summary>
    /// Ports 0 and 70000 are refused, even when the bad -port follows a good one. A word where a
    /// number belongs raises FormatException, and -join with no address is refused.
    /// </summary>
    [Theory]
    [InlineData(typeof(ArgumentException), "-port", "0")]
    [InlineData(typeof(ArgumentException), "-port", "1", "-port", "70000")]
    [InlineData(typeof(FormatException), "-port", "many")]
    [InlineData(typeof(ArgumentException), "-join")]
    public void A_bad_multiplayer_value_is_refused(Type error, params string[] args)
    {
        Assert.Throws(error, () => SessionArguments.Parse(args, out _));
    }

    /// <summary>
    /// Names are trimmed and matched without regard to case, and gl and rhi are aliases. auto and
    /// dx12 are known but resolve to the platform default, as does any unknown name.
    /// </summary>
    [Theory]
    [InlineData("vulkan", true, RendererBackend.Vulkan)]
    [InlineData(" OpenGL ", true, RendererBackend.OpenGL)]
    [InlineData("gl", true, RendererBackend.OpenGL)]
    [InlineData("webgpu", true, RendererBackend.WebGpu)]
    [InlineData("rhi", true, RendererBackend.Vulkan)]
    [InlineData("auto", true, null)]
    [InlineData("dx12", true, null)]
    [InlineData("glide", false, null)]
    [InlineData("", false, null)]
    public void A_renderer_name_reads_as_its_backend_and_anything_else_as_the_default(string name, bool known, RendererBackend? backend)
    {
        Assert.Equal(known, RendererSwitchOrder.IsKnown(name));
        // Direct3D 12 is the default only where it exists; elsewhere asking for it gives the default.
        Assert.Equal(backend ?? RendererBackends.Default, RendererSwitchOrder.Parse(name));
    }

    /// <summary>
    /// With D3D12 present the rotation runs D3D12, Vulkan, WebGpu and back; without it, Vulkan and
    /// WebGpu alternate. OpenGL moves to the head of the rotation in both cases.
    /// </summary>
    [Theory]
    [InlineData(RendererBackend.D3D12, true, RendererBackend.Vulkan)]
    [InlineData(RendererBackend.Vulkan, true, RendererBackend.WebGpu)]
    [InlineData(RendererBackend.WebGpu, true, RendererBackend.D3D12)]
    [InlineData(RendererBackend.OpenGL, true, RendererBackend.D3D12)]
    [InlineData(RendererBackend.Vulkan, false, RendererBackend.WebGpu)]
    [InlineData(RendererBackend.WebGpu, false, RendererBackend.Vulkan)]
    [InlineData(RendererBackend.OpenGL, false, RendererBackend.Vulkan)]
    public void The_renderer_rotation_moves_off_the_current_backend_and_skips_D3D12_where_there_is_none(
        RendererBackend current, bool hasD3D12, RendererBackend next)
    {
        Assert.Equal(next, RendererSwitchOrder.Next(current, hasD3D12));
    }
}
