using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Frontend;
using FentaTec.Host.Multiplayer;
using FentaTec.Input;
using FentaTec.Net.Browsing;
using FentaTec.Net.Rooms;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Registers <c>party</c> and its verbs. A party makes the game follow its leader into
    /// rooms and onto servers; <c>party_leave</c> quits it.
    /// </summary>
    /// <param name="console">The console to register the commands with.</param>
    private void RegisterPartyCommands(ConsoleSystem console)
    {
        console.Commands.Add(
            "party",
            "Shows the party you are in: its code, who leads it, who is in it, and where it plays.",
            context =>
            {
                foreach (var line in PartyLines())
                {
                    context.Print(line);
                }
            });

        console.Commands.Add(
            "party_create",
            "Makes a party you lead; its invite link is copied for friends. Wherever you play, they follow.",
            context =>
            {
                CreateParty();
                context.Print("Making a party...");
            });

        console.Commands.Add(
            "party_join",
            "Joins a friend's party by its code; your game then follows its leader to every server and room.",
            context =>
            {
                if (context.Count == 0)
                {
                    context.Error("Name the party's code: party_join <code>.");
                    return;
                }

                JoinParty(context[0]);
                context.Print($"Joining party {context[0].ToUpperInvariant()}...");
            },
            "<code>");

        console.Commands.Add(
            "party_leave",
            "Leaves the party; the next oldest member leads it.",
            context =>
            {
                // The message is picked before LeaveParty clears _party; reversed, it would always
                // say "You are in no party."
                context.Print(_party is null ? "You are in no party." : "Left the party.");
                LeaveParty();
            });

        console.Commands.Add(
            "party_invite",
            "Copies a link to your party: a friend opens it to join, in the browser or the game.",
            context =>
            {
                var link = CopyPartyInvite();
                if (link is not null)
                {
                    context.Print($"Copied {link}");
                    return;
                }

                context.Error("You are in no party yet: party_create makes one.");
            });
    }

    /// <summary>
    /// Leaves the party it is in and makes a new one that this game leads.
    /// </summary>
    private void CreateParty()
    {
        // Leaving first disposes the old party, so this game is never in two parties at once and
        // the old connection is released before the new one opens.
        LeaveParty();
        _partyFailure = null;
        // Party.Create only starts the request. The code and state come in later through
        // UpdateParty, which is why the command prints "Making a party..." and not the code.
        _party = Party.Create(RoomTransport.DefaultMaster, PartyName());
    }

    /// <summary>
    /// Leaves the party it is in, joins <paramref name="code"/> at the shared master.
    /// </summary>
    /// <param name="code">The code of the party to join.</param>
    private void JoinParty(string code)
    {
        LeaveParty();
        _partyFailure = null;
        _party = Party.Join(RoomTransport.DefaultMaster, code, PartyName());
    }

    /// <summary>
    /// Puts this party's invite link on the clipboard and returns it; null outside a party.
    /// </summary>
    private string? CopyPartyInvite()
    {
        var code = _party?.Code;
        if (code is null)
        {
            return null;
        }

        var link = Party.InviteLink(code);
        _window.ClipboardText = link;
        return link;
    }

    /// <summary>
    /// Advances the party with the place this game plays, reports it, drops a party that is
    /// lost, and follows the leader to where the party now plays.
    /// </summary>
    private void UpdateParty()
    {
        if (_party is not { } party)
        {
            return;
        }

        // Update takes the seconds since the party clock started and this game's place, and
        // returns a place to follow only when the leader moved somewhere this game is not.
        var target = party.Update(_partyClock.Elapsed.TotalSeconds, PartyPlace());
        // Reports before the failure check, so the last state a lost party reached is still
        // logged.
        ReportParty(party);

        if (party.Failure is { } failure)
        {
            _logger.Warning(PartyCategory, $"The party is lost: {failure}.");
            // Keeps the failure after the party is dropped, so the reason survives the party's
            // removal. CreateParty and JoinParty clear it again.
            _partyFailure = failure;
            _party = null;
            // Reset before Dispose so that a later party starts over with a first report, and its
            // leader gets the invite copied.
            _partyReported = string.Empty;
            party.Dispose();
            return;
        }

        if (target is null)
        {
            return;
        }

        // Without a co-op client there is nothing to follow with, so the target is only logged and
        // this game stays where it is.
        if (_coop is null)
        {
            _logger.Warning(
                PartyCategory,
                $"The party's leader went to {target}, but this build can't join it from here.");
            return;
        }

        _logger.Information(PartyCategory, $"Following the party's leader to {target}.");
        _coop.Follow(target);
    }

    /// <summary>
    /// Gets the place this game plays, in the form <see cref="Party.Update"/> names a place
    /// by: a hosted session's room, or a client's room or server; null otherwise.
    /// </summary>
    private string? PartyPlace()
    {
        switch (TickObserver)
        {
            case HostedSession session:
                return session.RoomCode;
            // A client playing back a recording is not really at that room or server, so it
            // reports no place. Otherwise a room code wins over the server key.
            case SessionClient client when client.Playback is null:
                return client.RoomCode ?? BrowserServer.KeyOf(client.Server);
            default:
                // Falls back to "Jones" for both a null and an empty configured name, so a party
                // member never shows up with a blank name.
                return null;
        }
    }

    /// <summary>
    /// Gets the name this game's player goes by in its party, or a default when none is set.
    /// </summary>
    private string PartyName()
    {
        var name = _configuration.Active?.Name;
        return name is { Length: > 0 } ? name : "Jones";
    }

    /// <summary>
    /// Leaves the party it is in, if it is in one.
    /// </summary>
    private void LeaveParty()
    {
        _party?.Dispose();
        _party = null;

        // Empty rather than null: the next report reads its length.
        _partyReported = string.Empty;
    }

    /// <summary>
    /// What the party's state looks like cut for the screens, or null while there is no party.
    /// </summary>
    /// <returns>The view read off the party's own state, in its order.</returns>
    private PartyView? PartyShown()
    {
        if (_party is not { } party)
        {
            return null;
        }

        if (party.State is not { } state)
        {
            // A party still being reached has no state yet, so the view has no code and no members
            // instead of being null, and screens can still tell it apart from no party at all.
            return new PartyView(null, string.Empty, false, Array.Empty<PartyMemberView>(), null);
        }

        var leaderName = state.Members.FirstOrDefault(m => m.Id == state.Leader)?.Name ?? string.Empty;
        var members = state.Members
            .Select(member => new PartyMemberView(
                member.Id,
                member.Name,
                member.Id == state.Leader,
                member.Id == party.Member,
                member.At is null ? "in the menus"
                    : member.Id != state.Leader && string.Equals(member.At, state.Target, StringComparison.OrdinalIgnoreCase) ? "with the leader"
                    : $"in {PlaceName(member.At)}"))
            .ToArray();
        return new PartyView(state.Code, leaderName, party.IsLeader, members, state.Target is { } target ? PlaceName(target) : null);
    }

    /// <summary>
    /// What a place marking of the party's is called when someone reads it: a room by the name it
    /// was listed under, otherwise a server or a room by its marking.
    /// </summary>
    /// <param name="target">The marking, as <see cref="Party.Update"/> takes it.</param>
    private string PlaceName(string target)
    {
        var room = _coop?.Listing?.FirstOrDefault(
            r => string.Equals(r.Code, target, StringComparison.OrdinalIgnoreCase));
        if (room is not null)
        {
            return room.Name;
        }

        // Not a listed room: a server, recognised by its prefix, or a room.
        return target.StartsWith("udp:", StringComparison.OrdinalIgnoreCase)
            ? $"server {target["udp:".Length..]}"
            : $"room {target}";
    }

    /// <summary>
    /// Writes the party down when it looks any different to anything already written down: a
    /// line for its listing and a line per member.
    /// </summary>
    /// <param name="party">The party to describe.</param>
    private void ReportParty(Party party)
    {
        if (party.State is null)
        {
            return;
        }

        // Compares the joined lines with the last report, so the log only gets a new block when a
        // visible part of the party changes. The '|' separator keeps two different sets of lines
        // from joining into the same string.
        var changed = string.Join('|', PartyLines());
        if (changed == _partyReported)
        {
            return;
        }

        // The first report a leader gets of its own party puts its invitation on the clipboard.
        if (_partyReported.Length == 0 && party.IsLeader)
        {
            CopyPartyInvite();
        }

        _partyReported = changed;
        foreach (var line in PartyLines())
        {
            _logger.Information(PartyCategory, line);
        }
    }

    /// <summary>
    /// Lines describing the party as it stands to those who can hear it.
    /// </summary>
    private IEnumerable<string> PartyLines()
    {
        if (_party is not { } party)
        {
            yield return "You are in no party: party_create makes one, party_join <code> joins a friend's.";
            yield break;
        }

        // Before the first state arrives the party is either still connecting or already failed;
        // Failure tells these apart.
        if (party.State is not { } state)
        {
            var failure = party.Failure;
            yield return failure is null ? "Reaching the party..." : $"The party is lost: {failure}.";
            yield break;
        }

        var leader = state.Members.FirstOrDefault(m => m.Id == state.Leader)?.Name ?? "nobody";
        yield return $"Party {state.Code} ({state.Members.Count}): led by {leader}{(party.IsLeader ? " (you)" : string.Empty)}.";
        yield return "In it: " + string.Join(", ", state.Members.Select(m => m.Name)) + ".";
        yield return state.Target is { } target ? $"Plays at {target}." : "Plays nowhere yet.";
        yield return $"Invite: {Party.InviteLink(state.Code)}";
    }

    /// <summary>
    /// Writes the snapshot to <see cref="HostOptions.BenchmarkPath"/> if one was supplied;
    /// logs the file's full path once it is written.
    /// </summary>
    private void WriteBenchmarkSnapshot(FrameLoopState state)
    {
        var recordingPath = _options.BenchmarkPath;
        if (recordingPath is null)
        {
            return;
        }

        var passes = _device.StageTimings();
        var statistics = state.FramePerformance.Statistics();
        var cpu = _device.GpuTiming();

        // Managed allocation and GC counts since the measurement started; zero while none is
        // running.
        if (_benchmarkAllocStart > 0)
        {
            var allocated = GC.GetTotalAllocatedBytes() - _benchmarkAllocStart;
            var frames = Math.Max(1, statistics.SampleCount);
            _logger.Warning(
                "Benchmark",
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Managed alloc over {frames} measured frames: {allocated / 1_048_576.0:0.0} MB, {allocated / (double)frames / 1024.0:0.0} KB/frame; gc {GC.CollectionCount(0) - _benchmarkGcStart.Item1}/{GC.CollectionCount(1) - _benchmarkGcStart.Item2}/{GC.CollectionCount(2) - _benchmarkGcStart.Item3}."));
        }

        var preset = FentaTec.Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current.ToString();
        var width = _window.Width;
        var height = _window.Height;
        var vsync = _device.VSyncEnabled;
        var fps = statistics.FramesPerSecond;
        var avgMs = statistics.AverageMilliseconds;
        var lowFps = statistics.OnePercentLowFramesPerSecond;
        var p95 = statistics.P95Milliseconds;
        var peak = statistics.PeakMilliseconds;
        var samples = statistics.SampleCount;
        var gpuMs = cpu.Milliseconds;
        var gpuP95 = cpu.P95Milliseconds;
        var gpuQuery = _device.GpuMeasuredTiming();

        var snapshot = new RenderPerformanceSnapshot(
            Preset: preset,
            Width: width,
            Height: height,
            VSync: vsync,
            FramesPerSecond: fps,
            FrameMilliseconds: avgMs,
            OnePercentLowFramesPerSecond: lowFps,
            P95FrameMilliseconds: p95,
            PeakFrameMilliseconds: peak,
            FrameSampleCount: samples,
            GpuTotalMilliseconds: gpuMs,
            GpuP95Milliseconds: gpuP95,
            GpuMeasuredMilliseconds: gpuQuery.Milliseconds,
            GpuStages: passes.ToArray());

        // Takes the directory from the full path, so a bare file name resolves against the working
        // directory. Creating the folder first keeps WriteAllText from failing on a directory that
        // does not exist.
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(recordingPath));
        if (!string.IsNullOrEmpty(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        var json = JsonSerializer.Serialize(snapshot, RenderPerformanceJsonContext.Default.RenderPerformanceSnapshot);
        File.WriteAllText(recordingPath, json);

        _logger.Information("Perf", $"Wrote benchmark snapshot to {Path.GetFullPath(recordingPath)}.");
    }

    /// <summary>
    /// Logs the per-stage and per-pass GPU costs, the passes of the slowest frames and the GPU
    /// total when the performance log is on.
    /// </summary>
    private void LogStageTimingsAtExit()
    {
        if (FrameCVars.PerformanceLog.Value)
        {
            var timings = _device.StageTimings();
            if (timings.Count == 0)
            {
                _logger.Information("Perf", "No stage timings were collected; the run was too short to resolve a query.");
            }
            else
            {
                var over = 0;
                foreach (var timing in timings)
                {
                    if (!timing.Active)
                    {
                        _logger.Information("Perf", $"{timing.Stage,-28} off");
                        continue;
                    }

                    var budget = RenderBudget.For(timing.Stage);
                    // Stages with no budget never count toward the over-budget total, and are
                    // marked "(unbudgeted)".
                    var exceeds = budget is double b && timing.Milliseconds > b;
                    if (exceeds)
                    {
                        over++;
                    }

                    var budgetText = budget is double b2
                        ? $"  budget {b2.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms{(exceeds ? "  OVER" : string.Empty)}"
                        : "  (unbudgeted)";
                    _logger.Information(
                        "Perf",
                        string.Create(
                            CultureInfo.InvariantCulture,
                            $"{timing.Stage,-28} avg {timing.Milliseconds,6:0.000} ms  p95 {timing.P95Milliseconds,6:0.000} ms  peak {timing.PeakMilliseconds,6:0.000} ms{budgetText}"));
                }

                // Which pass cost what.
                foreach (var pass in _device.PassTimings())
                {
                    _logger.Information(
                        "Perf",
                        string.Create(
                            CultureInfo.InvariantCulture,
                            $"  pass {pass.Label,-32} avg {pass.Milliseconds,6:0.000} ms  peak {pass.PeakMilliseconds,7:0.000} ms  ran {pass.FramesRun} frame(s)  [{pass.Stage}]"));
                }

                // The slowest 1% of the frames, broken down by pass the way the totals above are.
                var worstFrames = _device.WorstFramePassTimings(0.01, out var slowFrames, out var worstPassSum);
                if (slowFrames > 0)
                {
                    // Average cost per pass label, so each worst-frame line can show how far that
                    // pass ran above its usual cost. A pass seen only in slow frames compares
                    // against 0.
                    var averages = new System.Collections.Generic.Dictionary<string, double>();
                    foreach (var pass in _device.PassTimings())
                    {
                        averages[pass.Label] = pass.Milliseconds;
                    }

                    _logger.Information(
                        "Perf",
                        string.Create(
                            CultureInfo.InvariantCulture,
                            $"Slowest 1% ({slowFrames} frame(s)): summed GPU avg {worstPassSum:0.000} ms."));

                    foreach (var pass in worstFrames)
                    {
                        var average = averages.GetValueOrDefault(pass.Label);
                        _logger.Information(
                            "Perf",
                            string.Create(
                                CultureInfo.InvariantCulture,
                                $"  worst {pass.Label,-32} {pass.Milliseconds,7:0.000} ms  (usually {average,6:0.000}, {pass.Milliseconds - average,7:0.000})  ran in {pass.FramesRun}/{slowFrames}"));
                    }
                }

                var gpu = _device.GpuTiming();
                _logger.Information(
                    "Perf",
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"GPU total avg {gpu.Milliseconds:0.000} ms  p95 {gpu.P95Milliseconds:0.000} ms  peak {gpu.PeakMilliseconds:0.000} ms of the {1000d / 60d:0.00} ms a 60 Hz frame has; {over} stage(s) over budget."));
            }
        }
    }

    /// <summary>
    /// Gets the input the game proper sees: still while the pause menu is open over a game it
    /// does not pause, while the touch layout editor is open, and while a renderer switch or
    /// the wheel holds the input; a scripted shot's input while one is set; the window's
    /// input otherwise.
    /// </summary>
    private InputState ViewInput
    {
        get
        {
            // While the pause menu is open over a game that keeps running, such as a networked
            // one, the game gets still input so menu keys do not move the player.
            if (_menuFlow.PauseMenu && !MenuPausesGame)
            {
                return _stillInput;
            }

            if (_touchEditor.IsOpen)
            {
                return _stillInput;
            }

            // A scripted shot's input wins even while a switch or the wheel holds input. Window
            // input is used only when nothing else applies.
            return ScriptedViewInput ?? (_switch.IsHolding || WheelHoldsInput ? _stillInput : _window.Input);
        }
    }

    /// <summary>
    /// Gets whether the pause menu pauses the game: it is open and nothing observes the ticks.
    /// </summary>
    private bool MenuPausesGame => _menuFlow.PauseMenu && TickObserver is null;

    /// <summary>
    /// Gets or sets the input a scripted shot plays out in place of the player's; null while
    /// none is set.
    /// </summary>
    internal InputState? ScriptedViewInput { get; set; }

    /// <summary>
    /// Gets the renderer switch the frame loop stopped for, or null while none was taken.
    /// </summary>
    public RendererSwitch? RendererSwitchRequest { get; private set; }

    /// <summary>
    /// Registers <c>r_switch_renderer</c>: rebuild the game over the next graphics API, in the
    /// same place.
    /// </summary>
    /// <param name="console">The console to register the command with.</param>
    private void RegisterRendererSwitchCommand(ConsoleSystem console)
    {
        console.Commands.Add(
            "r_switch_renderer",
            "Rebuilds the game over the next graphics API -- Direct3D 12, Vulkan, WebGPU -- in the same place.",
            context =>
            {
                if (RequestRendererSwitch(null))
                {
                    context.Print("Switching renderer; the game will be back in a moment.");
                }
            });
    }

    /// <summary>
    /// Notices the renderer being picked in Settings, and switches when its value resolves to a
    /// backend other than the one in use.
    /// </summary>
    private void OnRendererSettingChanged()
    {
        // With no backend chosen at launch there is nothing to compare the resolved setting
        // against, so Settings changes do not trigger a switch.
        if (_options.Renderer == RendererBackend.Auto)
        {
            return;
        }

        var resolved = RendererBackends.Resolve(DisplayCVars.Renderer.Value);
        if (resolved != _options.Renderer)
        {
            RequestRendererSwitch(resolved);
        }
    }

    /// <summary>
    /// Asks the frame loop to rebuild the window and graphics device over <paramref name="target"/>
    /// (null means the platform's comparison partner). Refuses, and returns false, while a
    /// switch is already pending.
    /// </summary>
    /// <param name="target">The backend to switch to, or null for the platform's partner.</param>
    private bool RequestRendererSwitch(RendererBackend? target)
    {
        // Only one switch can be pending; a second request while one is waiting is refused, and
        // the console prints nothing.
        if (_switch.IsPending)
        {
            return false;
        }

        _switch.Request(new RendererSwitch(
            _session.Mission?.Id ?? 0,
            _conditions,
            SwitchedHour(),
            CurrentPose(),
            null,
            target,
            target.HasValue && _session.Mission is null ? "settings" : null,
            ActiveTitle,
            _gamePath));
        return true;
    }

    /// <summary>
    /// Takes a switch that is ready, records it and stops the frame loop.
    /// </summary>
    private void AdvanceRendererSwitch()
    {
        var switched = _switch.Advance(_window.Width, _window.Height);
        if (switched is not null)
        {
            RendererSwitchRequest = switched;
            // Stopping the loop hands RendererSwitchRequest to whoever runs the host, so the game
            // can be rebuilt over the new backend in the same place.
            _stopRequested = true;
        }
    }

    /// <summary>
    /// Gets the hour of day a switched game should wake at: where a mission is loaded, the
    /// running day-night clock or the fixed time of day; minus one without a mission.
    /// </summary>
    private float SwitchedHour()
    {
        if (_session.Mission is not null)
        {
            return ExposureCVars.DayNightCycle.Value ? _timeOfDay.DayNight.TimeHours : ExposureCVars.TimeOfDay.Value;
        }

        // Minus one marks "no hour" when no mission is loaded, since no time of day applies then.
        return -1f;
    }
}
