using System.Diagnostics;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.UI.Layout;

namespace FentaTec.Host;

/// <summary>
/// Talk in the co-op room: lines, picture marks, and the voice of the ISessionTalk; with the
/// shell's layout and the helpers that hold the player still.
/// </summary>
public partial class GameHost
{
    /// <summary>
    /// The gun the co-op preview's stander carries: the weapon the title names, looked up once in
    /// the weapon table; none when the title names none or the table will not read.
    /// </summary>
    private WeaponType? PreviewGun(MissionPreview backdrop)
    {
        // The flag is set before anything is read, so a title with no preview weapon, or a table
        // that failed to read, is settled on the first call and not looked up again every frame.
        if (!_previewGunRead)
        {
            _previewGunRead = true;
            string? scriptId = _titleRuntime!.CoopPreviewWeapon;
            if (scriptId is null)
            {
                return null;
            }

            try
            {
                var registry = new WeaponTypeRegistry(_logger);
                var natives = new FentaTec.Scripting.Runtime.NativeRegistry();
                registry.Register(natives);
                registry.Load(backdrop.FileSystem, backdrop.Resources, natives);
                // A script id the table does not hold leaves the stander unarmed, the same as
                // naming none.
                _previewGun = registry.TryGetByScriptId(scriptId, out WeaponType gun) ? gun : null;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or InvalidOperationException or EngineFatalException)
            {
                _logger.Warning(
                    "Coop",
                    $"The co-op look holds no gun: the weapon table would not read ({exception.Message}).");
            }
        }

        return _previewGun;
    }

    /// <summary>
    /// Where a stander stands, in world units, and the heading that turns it to look back at the
    /// eye: PreviewDistance ahead along the gaze, 0.9 m below that point.
    /// </summary>
    private static (Vector3d At, float Heading) StandLook(in Camera3D eye)
    {
        // World positions count 4096 units to the metre, while the camera's position is in metres.
        const double unitsPerMetre = 4096.0;
        Vector3f f = eye.Orientation.Row3;  // The forward row of the pose.
        Vector3d eyeWorld = eye.Position * unitsPerMetre;
        Vector3d lookingAt = eyeWorld + new Vector3d(f.X, f.Y, f.Z) * (PreviewDistance * unitsPerMetre);

        // The gaze laid flat; looking straight up or down, it is taken along +Y.
        double flat = Math.Sqrt((f.X * f.X) + (f.Y * f.Y));
        // Looking almost straight up or down leaves no usable flat direction, so the gaze falls
        // back to +Y rather than dividing by a near-zero length.
        double fx = flat > 1e-4 ? f.X / flat : 0.0;
        double fy = flat > 1e-4 ? f.Y / flat : 1.0;
        double footX = lookingAt.X + (fy * 0 * unitsPerMetre);
        double footY = lookingAt.Y - (fx * 0 * unitsPerMetre);

        // The heading that turns the stander to face the eye.
        return (new Vector3d(footX, footY, lookingAt.Z - (0.9 * unitsPerMetre)),
            (float)-Math.Atan2(eyeWorld.X - footX, eyeWorld.Y - footY));
    }

    /// <summary>The session's talk, when the window is in one of the room's.</summary>
    private ISessionTalk? Talk => TickObserver as ISessionTalk;

    private void RegisterCoopTalk(ConsoleSystem console)
    {
        console.Commands.Add("coop_say", "Says a line to the others in the co-op room.", context =>
        {
            if (Talk is not { } talk)
            {
                context.Error("Not in a co-op room.");
                return;
            }

            talk.Say(context.Rest(0));
        }, "<text>");

        console.Commands.Add("rcon_password", "Sets the password the server's remote console asks, for this session; it is never saved.", context =>
        {
            _rconPassword = context.Rest(0);
        }, "<password>");

        console.Commands.Add("rcon", "Runs a command on the server's console (status, kick, ban, map, mode, next, say, ...); set rcon_password first.", context =>
        {
            if (TickObserver is not SessionClient client || !client.SendRcon(_rconPassword, context.Rest(0)))
            {
                context.Error("Not connected to a server.");
            }
        }, "<command>");

        console.Commands.Add("kill", "Ends the host's own player in a versus game, which comes back at a spawn as any player killed does.", context =>
        {
            if (TickObserver is not HostedSession hosted || !hosted.KillOwn())
            {
                context.Error("Only a versus game's host can do that.");
            }
        });

        console.Commands.Add("coop_mark", "Marks the place under the crosshair for the others in the co-op room.", context =>
        {
            if (Talk is not { } talk || _session.Mission is null)
            {
                context.Error("Not in a co-op room.");
                return;
            }

            talk.Mark(Int3.From(AimedPoint() * TitleUnitsPerMetre));
        });

        console.Commands.Add("coop_kick", "Puts a player out of the co-op room this game hosts, by its name.", context =>
        {
            if (TickObserver is not HostedSession hosted)
            {
                context.Error("Not hosting a co-op room.");
                return;
            }

            hosted.Kick(context.Rest(0));
        }, "<name>");

        console.Commands.Add("coop_chat", "Opens a line to type to everyone in the room, or with 'team' to the team only; Enter says it, Tab switches, Escape lets it go.", context =>
        {
            OpenChat(string.Equals(context.Rest(0).Trim(), "team", StringComparison.OrdinalIgnoreCase));
        }, "[team]");
    }

    /// <summary>
    /// Takes what the ISessionTalk heard, ages the records, and follows the typed line.
    /// </summary>
    private void UpdateCoopTalk()
    {
        int now = _loop.TimeSource.Milliseconds;
        if (Talk is not { } talk)
        {
            _chatEntry = null;
            _coopChat.Clear();
            _coopMarks.Clear();
            return;
        }

        UpdateChatEntry(talk);

        // The scoreboard lines are copied once per update and shared by every chat line heard in
        // this pass.
        ScoreboardLine[] lines = TickObserver is ISessionScoreboard board
            ? [.. board.CurrentScoreboard?.Lines ?? []]
            : [];

        foreach (ChatLine line in talk.TakeChat())
        {
            HearChat(line, lines);
        }

        foreach (WorldMark mark in talk.TakeMarks())
        {
            // Marks arrive in world units and are kept in metres, like the eye position they are
            // drawn against.
            Vector3d at = mark.Position.ToVector() / TitleUnitsPerMetre;
            _coopMarks.Add((Abbreviate(mark.Entity), at, now));
            _audioOut.Sounds?.PlayDefinition("pickup");
        }

        // A mark is dropped once it has been shown for MarkMilliseconds. CoopTalkShown fades it
        // out over that same span.
        _coopMarks.RemoveAll(m => now - m.Item3 >= MarkMilliseconds);
    }

    /// <summary>
    /// A mark's label: the first three letters of the name the scoreboard gives the entity that
    /// set it, or its number where the board names no one.
    /// </summary>
    private string Abbreviate(int entity)
    {
        string? name = TickObserver is ISessionScoreboard board
            ? board.CurrentScoreboard?.Lines.FirstOrDefault(line => line.Entity == entity).Name
            : null;
        return name is { Length: > 0 }
            ? name[..System.Math.Min(3, name.Length)].ToUpperInvariant()
            : entity.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What the HUD shows of the room's talk: the chat lines, the line being typed, and the marks
    /// as they fade out.
    /// </summary>
    private (IReadOnlyList<HudChatLine> Lines, HudChatEntry Entry, IReadOnlyList<HudMark> Marks) CoopTalkShown()
    {
        int now = _loop.TimeSource.Milliseconds;
        List<HudChatLine> lines = ChatShown(now);
        HudChatEntry entry = ChatEntryShown(now);
        return (lines, entry,
            [.. _coopMarks.Select(m => new HudMark(m.Item2, m.Item1, FadeAlpha(now - m.Item3, MarkMilliseconds)))]);
    }

    /// <summary>
    /// Aims a mark at what the crosshair is on in the room: the wall for a look at the level, or
    /// otherwise a point in front of the eye.
    /// </summary>
    private Vector3d AimedPoint()
    {
        var eye = _inspectorEye;
        Vector3f f = eye.Orientation.Row3;  // The forward row of the pose.
        var direction = new Vector3d(f.X, f.Y, f.Z);
        Vector3d from = eye.Position * TitleUnitsPerMetre;
        // The ray reaches 300 m ahead. When nothing is hit within that range, or the level has no
        // wall caster, the mark goes 100 m in front of the eye.
        Vector3d to = from + direction * 300.0 * TitleUnitsPerMetre;
        WorldRayCast? ray = _mission.Collision.EffectWalls;
        WorldRayHit wall = default;
        if (ray is null || !ray(from, to, out wall))
        {
            return eye.Position + direction * 100.0;
        }

        // A wall hit comes back in world units, so it is divided back into metres.
        return wall.Position / TitleUnitsPerMetre;
    }

    /// <summary>
    /// Keeps the open mic while a co-op room is up: packs what was said into the ISessionTalk, and
    /// fills the head of everyone being heard.
    /// </summary>
    private void UpdateCoopVoice()
    {
        int now = _loop.TimeSource.Milliseconds;
        if (Talk is not { } talk || _session.Mission is null || CoopVoiceCVars.Mode.Value == 0)
        {
            _touchControls.TalkShown = false;
            EndCoopVoice();
            return;
        }

        _touchControls.TalkShown = CoopVoiceCVars.Mode.Value == 1;
        // The talk key only counts in push-to-talk mode (1). It is ignored while a menu is up or a
        // chat line is being typed, so the key's letter can be typed without keying the mic.
        bool key = CoopVoiceCVars.Mode.Value == 1 && !_menuFlow.MenuMode && _chatEntry is null
            && ((BindKeyNames.TryParse(CoopVoiceCVars.Key.Value, out KeyCode binding) && _window.Input.Keyboard.IsDown(binding))
                || _touchControls.Held.Contains(TouchButton.Talk));
        // Mode 2 is the open mic, which always listens. It is still gated by OpenMicLevel further
        // down.
        bool talks = CoopVoiceCVars.Mode.Value == 2 || key;
        if (talks)
        {
            _listenedAt = now;
        }
        else if (_microphone is not null && now - _listenedAt > 1500)
        {
            CloseMicrophone();
        }

        if (talks && _microphone is null)
        {
            _microphone = _audioOut.Device.OpenMicrophone(VoiceRate);
            // The encoder outlives the microphone and is made only once, keeping its state between
            // openings.
            _encoder ??= Concentus.OpusCodecFactory.CreateEncoder(VoiceRate, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        }

        if (_microphone is { } microphone)
        {
            int read;
            // All buffered samples are drained each update, and only whole VoiceFrame blocks are
            // taken from them below.
            while ((read = microphone.Read(_micRead)) > 0)
            {
                _micPending.AddRange(_micRead.AsSpan(0, read));
            }

            // Every full frame is removed even when it is not sent. This keeps audio from a quiet
            // or released stretch from going out late once talking resumes.
            while (_micPending.Count >= VoiceFrame)
            {
                _micPending.CopyTo(0, _voicePcm, 0, VoiceFrame);
                _micPending.RemoveRange(0, VoiceFrame);
                // A held key sends every frame. The open mic sends only frames whose loudness
                // reaches OpenMicLevel.
                if (!talks || (!key && Loudness(_voicePcm) < OpenMicLevel))
                {
                    continue;  // The open mic waits for the voice: below the level, nothing goes.
                }

                // A zero or negative encode result sends nothing and does not mark the player as
                // talking.
                if (_encoder?.Encode(_voicePcm, VoiceFrame, _voicePacket, _voicePacket.Length) is > 0 and var count)
                {
                    talk.Speak(_voicePacket.AsSpan(0, count));
                    _ownTalkingAt = now;
                }
            }
        }

        foreach (VoicePacket packet in talk.TakeVoices())
        {
            // Each speaker gets its own decoder, because a decoder carries state from one packet
            // to the next and must not be shared between streams.
            if (!_heardVoices.TryGetValue(packet.Entity, out HeardVoice? heard))
            {
                heard = new HeardVoice(Concentus.OpusCodecFactory.CreateDecoder(VoiceRate, 1));
                _heardVoices[packet.Entity] = heard;
            }

            // A voice that stopped playing — end of its sound, or cut off — replays from a fresh
            // stream, so a later voice is heard from the start.
            if (!_audioOut.Device.IsPlaying(heard.Voice))
            {
                heard.Stream = new LiveVoice(VoiceRate, VoiceFrame);
                // The new voice starts silent at the origin. PlaceVoice below moves it to the
                // speaker and sets its gain in the same update.
                heard.Voice = _audioOut.Device.PlayStream(heard.Stream, Placed(Vector3d.Zero, 0f));
            }

            if (heard.Decoder.Decode(packet.Packet, _voicePcm, VoiceFrame) is > 0 and var count)
            {
                heard.Stream.Push(_voicePcm.AsSpan(0, count));
                // HeardAt is set only when a packet decoded to samples, and that is what Talking()
                // uses to show who speaks.
                heard.HeardAt = now;
            }
        }

        // Every known voice is re-placed on each update, not only those that got packets, so its
        // position follows a moving speaker.
        foreach ((int entity, HeardVoice heard) in _heardVoices)
        {
            PlaceVoice(talk, entity, heard);
        }
    }

    /// <summary>
    /// Places a voice at its speaker's mouth, at the chosen voice volume, and muffles and quiets it
    /// by how many of the ways from the eye to it the level's walls block.
    /// </summary>
    private void PlaceVoice(ISessionTalk talk, int entity, HeardVoice heard)
    {
        if (talk.WhereIs(entity) is not { } position)
        {
            // When the speaker's position is unknown, the voice is kept at zero gain instead of
            // being left at its last place.
            _audioOut.Device.SetVoiceParameters(heard.Voice, Placed(default, 0f));
            return;
        }

        const double unitsPerMetre = 4096.0;
        Vector3d mouth = position.ToVector() / unitsPerMetre + new Vector3d(0, 0, VoiceMouthMetres);
        Vector3d eye = _inspectorEye.Position;

        // A step of 0.9 m to either side of the mouth, across the line from here to it.
        Vector3d left = mouth - eye;
        // The side step is perpendicular to the line of sight in the horizontal plane. Directly
        // above or below, that line has no flat part and the step is zero, so all three rays go to
        // the mouth.
        Vector3d right = new(-left.Y, left.X, 0);
        double flat = Math.Sqrt((right.X * right.X) + (right.Y * right.Y));
        right = flat > 1e-6 ? right * (0.9 / flat) : default;

        // The share of the ways to the mouth and to either side of it that no wall blocks.
        float volume = CoopVoiceCVars.Volume.Value / 100f;
        Vector3d[] ends = [mouth, mouth + right, mouth - right];
        int clear = 0;
        foreach (Vector3d end in ends)
        {
            if (!Blocked(eye, end))
            {
                clear++;
            }
        }

        // With three rays, share is 0, 1/3, 2/3 or 1.
        float share = clear / (float)ends.Length;

        // The fewer ways are clear, the lower the cutoff and the quieter the voice.
        heard.Stream.CutoffHz = MathF.Exp(float.Lerp(MathF.Log(VoiceWallCutoffHz), MathF.Log(24000f), share));
        // Gain likewise runs from VoiceWallGain when fully blocked to full volume when clear,
        // scaled by the chosen volume percentage.
        _audioOut.Device.SetVoiceParameters(heard.Voice, Placed(mouth, volume * float.Lerp(VoiceWallGain, 1f, share)));
    }

    /// <summary>A voice, on the voice bus, at where it is heard from.</summary>
    private static VoiceParameters Placed(Vector3d mouth, float gain) => VoiceParameters.Default with
    {
        Category = SoundCategory.Speech,
        Priority = VoicePriority,
        IsPositional = true,
        Position = mouth,
        MinimumDistance = 3f,
        MaximumDistance = VoiceFarMetres,
        Gain = gain
    };

    /// <summary>Whether the level's walls stand between two places, in metres.</summary>
    private bool Blocked(Vector3d fromMetres, Vector3d toMetres)
    {
        WorldRayCast? ray = _mission.Collision.EffectWalls;
        const double unitsPerMetre = 4096.0;
        WorldRayHit hit = default;
        // With no wall caster, nothing counts as blocked.
        return ray is not null
            && ray(fromMetres * unitsPerMetre, toMetres * unitsPerMetre, out hit)
            && hit.Distance < Vector3d.Distance(fromMetres, toMetres) * unitsPerMetre * 0.98;
    }

    private void CloseMicrophone()
    {
        _microphone?.Dispose();
        _microphone = null;
        // Pending samples are dropped with the device, so a later opening does not send leftovers
        // from before.
        _micPending.Clear();
    }

    private void EndCoopVoice()
    {
        CloseMicrophone();
        foreach (HeardVoice heard in _heardVoices.Values)
        {
            // A heard voice's decoder and stream go along with its entry, and the next packet from
            // that speaker starts fresh.
            _audioOut.Device.StopVoice(heard.Voice);
        }

        _heardVoices.Clear();
    }

    /// <summary>How loud a 16-bit block is, from 0 (silent) to 1 (full scale).</summary>
    private static float Loudness(ReadOnlySpan<short> samples)
    {
        double sum = 0;
        foreach (short sample in samples)
        {
            sum += (double)sample * sample;
        }

        // Max(1, …) keeps an empty block at 0 instead of dividing by zero. A block held at 32767
        // gives 1, and one at half scale gives about 0.5.
        return (float)(Math.Sqrt(sum / Math.Max(1, samples.Length)) / short.MaxValue);
    }

    /// <summary>Whose voices are being heard right now, the player's own (as -1) first.</summary>
    private IEnumerable<int> Talking()
    {
        int now = _loop.TimeSource.Milliseconds;
        // The local player is reported as -1, ahead of the remote speakers, and only within
        // TalkingMilliseconds of the last frame actually sent.
        if (_ownTalkingAt is { } own && now - own < TalkingMilliseconds)
        {
            yield return -1;
        }

        foreach ((int entity, HeardVoice heard) in _heardVoices)
        {
            if (heard.HeardAt is { } at && now - at < TalkingMilliseconds)
            {
                yield return entity;
            }
        }
    }

    /// <summary>The window's width, or 320 while it reports none.</summary>
    private int SafeWindowWidth => _window.Width <= 0 ? 320 : _window.Width;

    /// <summary>The window's height, or 240 while it reports none.</summary>
    private int SafeWindowHeight => _window.Height <= 0 ? 240 : _window.Height;

    /// <summary>
    /// The layout the shell's screens use: the whole window with its safe insets as padding, the
    /// menu boost scaled up so the part inside the insets keeps the menu's size.
    /// </summary>
    private LayoutContext ShellLayout()
    {
        (float left, float top, float right, float bottom) = _window.SafeInsets;
        float boost = UiScale.MenuBoost(_window.Width, _window.Height, _window.PixelDensity);
        float insideHeight = SafeWindowHeight - top - bottom;
        // The boost is scaled by the whole height over the height inside the insets. For example,
        // a 1000 px window with 50 px top and bottom insets has 900 px inside, so the boost is
        // multiplied by about 1.11. Insets that leave 1 px or less are ignored.
        if (insideHeight > 1f)
        {
            boost *= SafeWindowHeight / insideHeight;
        }

        return new LayoutContext(SafeWindowWidth, SafeWindowHeight, null, new Thickness(left, top, right, bottom), 1f, boost);
    }

    /// <summary>The smallest text size the shell draws, in pixels.</summary>
    private float ShellSmallestText => 11f * MathF.Max(1f, _window.PixelDensity);

    /// <summary>Drops the player's held input and look, when a player stands.</summary>
    private void HoldPlayerStill()
    {
        // Input is only forgotten while a title player exists. Without one, there is nothing held
        // to drop.
        if (TitlePlayer is not null)
        {
            ForgetTitleInput();
            _titleFeatures?.Look?.ResetLook();
        }
    }

    private void ReleasePlayerLook()
    {
        _titleFeatures?.Look?.ResetLook();
    }

    private bool PlayerStands => TitlePlayer is not null;

    /// <summary>
    /// Keeps the game clock from counting a long time away, outside lockstep and networked play.
    /// </summary>
    private void ForgetTimeAway(int leftAt)
    {
        // Lockstep and networked play keep their clocks in step with others, so time away is never
        // cut from them.
        if (_options.Lockstep || TickObserver is not null)
        {
            return;
        }

        int away = _loop.TimeSource.Milliseconds - leftAt;
        // Only absences longer than TimeAwayMilliseconds are removed. Shorter gaps pass as
        // ordinary elapsed time.
        if (away > TimeAwayMilliseconds)
        {
            _loop.Clock.ExcludeElapsed(away);
        }
    }

    /// <summary>Milliseconds since the process started; in a browser, since the host started.</summary>
    private static double SinceProcessStart()
    {
        if (!OperatingSystem.IsBrowser())
        {
            // Process start time is not available in a browser, which is why that case uses the
            // host's own uptime instead.
            return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
        }

        return HostUptime.Elapsed.TotalMilliseconds;
    }
}
