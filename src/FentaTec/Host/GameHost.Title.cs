using FentaTec.Core.Diagnostics;
using System.Globalization;
using System.Text.Json;
using FentaTec.Core.Configuration;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Titles;
using FentaTec.Net.Rooms;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost
{
	/// <summary>
	/// Attaches <paramref name="binding"/>'s mission to the running host. A module's gameplay runs a <see cref="TitleMission"/>
	/// created once per gameplay and kept, so revisiting it resumes where it was; every other binding shares the catalogue's
	/// hosted mission, also created once. A mission is welcomed when it is created.
	/// </summary>
	private void BindMission(ITitleCatalog titles, TitleBinding binding)
	{
		// Both branches assign the mission before it is published below.
		IHostedMission mission;
		var gameplay = binding.Gameplay;
		if (gameplay is not null)
		{
			// A module's game owns what it places, so its mission is re-entered rather than built again.
			if (!_titleMissions.TryGetValue(gameplay, out mission))
			{
				mission = new TitleMission(_missionHost, gameplay);
				_titleMissions.Add(gameplay, mission);
				Welcome(mission);
			}
		}
		else
		{
			// The catalogue mission is built on first need and welcomed once, however many
			// bindings later share it.
			if (_catalogMission is null)
			{
				_catalogMission = titles.CreateHostedMission(_missionHost);
				Welcome(_catalogMission);
			}

			mission = _catalogMission;
		}

		// The world is taken from the chosen mission so the two never point at different missions.
		_hosted = mission;
		_mission = mission.World;
	}

	/// <summary>
	/// Binds a mission the host has just created: registers its impacts with the mission console, and tells its audio that the
	/// device is open when one already is.
	/// </summary>
	private void Welcome(IHostedMission mission)
	{
		var console = _missionConsole;
		// With no mission console yet, impacts go unregistered for this mission, since welcome
		// runs only at creation.
		if (console is not null)
		{
			mission.Impacts.Register(console, () => _inspectorEye, _logger);
		}

		// Audio is told only when a device is already open; otherwise nothing is sent here.
		if (_audioOut?.Sounds is not null)
		{
			mission.Audio.OnDeviceOpened();
		}
	}

	/// <summary>
	/// Registers the console command behind the copy button, which can only reach the clipboard from this side of the window.
	/// </summary>
	private void RegisterInviteCommand(ConsoleSystem console)
	{
		console.Commands.Add("invite", "Copies a link to the room you host or play in: a friend opens it to join, in the browser or the game.", context =>
			{
				// A hosting session and a joined client each carry a code; any other observer, or
				// none, leaves the code null.
				string? code = TickObserver is HostedSession hosted ? hosted.RoomCode : (TickObserver as SessionClient)?.RoomCode;
				if (code is null)
				{
					context.Error("Only a room has a link: host one, or join one, first.");
					return;
				}

				string link = RoomTransport.InviteLink(code);
				// The clipboard is set before printing, so the printed link is the one that was
				// copied.
				_window.ClipboardText = link;
				context.Print("Copied " + link);
			});
	}

	/// <summary>
	/// Remounts the menu and mission text on a language cvar change; they read the archive once at startup, so changing the cvar
	/// showed mixed English and French. Polled, not subscribed: the change only sets a flag, which the game loop reads.
	/// </summary>
	private void WatchLanguage()
	{
		// The callback only sets a flag, so remounting happens on the loop that reads it, not at
		// the moment of the change.
		WhenChanged(LanguageCVars.Language, () => _languageChanged = true);
	}

	/// <summary>
	/// Reads every string archive for the selected language and mounts them over the text registry. A language the
	/// installation lacks falls back to English.
	/// </summary>
	private void MountLanguage()
	{
		string language = LanguageCVars.Directory;
		// Only the menu archive decides the fallback; other archives for the language are read
		// only where they exist.
		if (!_fileSystem.Exists(MenuStringTable.GetArchiveName(language)))
		{
			_logger?.Warning(TitleLogCategory, $"No '{language}' text in this installation; using {"english"}.");
			language = "english";
		}

		// One copy of each archive is kept per switch, replacing the previous switch's copies.
		_sessionArchives.Clear();
		foreach (string name in LanguageArchives(language))
		{
			if (_fileSystem.Exists(name))
			{
				_sessionArchives[name] = _fileSystem.ReadAllBytes(name);
			}
		}

		MountLanguage(_textResources);
		_menuStrings.LanguageDirectory = language;
	}

	/// <summary>
	/// Mounts the session's text copies over one registry, first freeing what any language registered under the same names.
	/// </summary>
	private void MountLanguage(ResourceRegistry registry)
	{
		// Every language's names are freed, not only the new one's, so archives left from an
		// earlier language cannot stay registered beside the new text.
		foreach (string language in MenuStringTable.LanguageNames)
		{
			foreach (string name in LanguageArchives(language))
			{
				registry.Free(name);
			}
		}

		foreach (var (name, bytes) in _sessionArchives)
		{
			registry.Register(name, bytes, false);
		}
	}

	/// <summary>
	/// Remounts text and rebuilds the preview once a language change has been flagged, so the cvar takes effect without a restart
	/// and the scenes rebuild against the new table. See <see cref="WatchLanguage"/>.
	/// </summary>
	private void ApplyLanguageIfDue(FrameLoopState state)
	{
		if (!_languageChanged)
		{
			return;
		}

		// The flag is cleared before remounting, so a change made while this runs is picked up on
		// the next frame rather than lost.
		_languageChanged = false;
		MountLanguage();
		// When the two registries are one object, mounting again would only free and re-register
		// the same bytes.
		if (!ReferenceEquals(_resources, _textResources))
		{
			MountLanguage(_resources);
		}

		RebuildPreviewContext();

		// Only an open shell holds a mission list; it is rebuilt so its names come from the new
		// table.
		if (state.Shell?.Context is { } context)
		{
			context.Missions = ShellMissions();
		}

		_logger?.Information(TitleLogCategory, $"Text is now read in '{_menuStrings?.LanguageDirectory}'.");
	}

	/// <summary>
	/// The string archive file names for one language: the menu's and the catalogue mission's, followed by the running title's
	/// own.
	/// </summary>
	private IEnumerable<string> LanguageArchives(string language) => [
		MenuStringTable.GetArchiveName(language),
		MenuStringTable.GetMissionArchiveName(language),
		.. _titleRuntime.Layout.StringArchives(language)];

	private void ApplyColourLookup(int mission)
	{
		// The chosen table, or the mission's own when none is chosen.
		string table = PostCVars.ColourLookupTable.Value.Trim();
		// With no table chosen, mission 3 reads mission3.cube; the invariant culture keeps the
		// number's digits fixed.
		string name = table.Length > 0 ? table : string.Create(CultureInfo.InvariantCulture, $"mission{mission}");
		// Only the file name of the chosen table is kept, so a value with directories still
		// resolves inside Assets/luts.
		var lut = ColourLookupTable.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "luts", Path.GetFileName(name) + ".cube"), _logger);
		// A missing mission table is silent, since most missions may have none; only a table the
		// player named is warned about.
		if (lut is null && table.Length > 0)
		{
			// A missing table is only warned about; the frame goes ungraded.
			_logger?.Warning("Grade", $"No colour table called '{table}' in Assets/luts; the frame is ungraded.");
		}

		_device.SetColourLookup(lut);
	}

	/// <summary>
	/// Switches the player's torch on a rising edge of the player's flashlight binding, the same input path as
	/// the other human presses (switch, gesture, lean). It does nothing while a menu, the console, or another screen holds the
	/// cursor, nor once the player has died.
	/// </summary>
	private void UpdateFlashlightSwitch(bool menuMode, bool consoleOpen)
	{
		// A game that installs its own player reads its flashlight control from the same bindings; this handler
		// would toggle the torch on the same press.
		bool handlesFlashlight = Gameplay is { } gameplay && (TitleInputBindings.ReplacedActions(gameplay.InputBindings) & PlayerAction.Flashlight) != 0;
		// The binding is read last, so a press while the switch is blocked or the player is down
		// is never consumed.
		bool pressed = _flashlight.CanSwitch(menuMode, consoleOpen, _mission.IsPlayerDead) && PlayerStands && !handlesFlashlight && PlayerProfileInputBindings.WasPressed(_configuration.Active, _window.Input, PlayerInputBindings.ConfigName(PlayerAction.Flashlight));
		if (!pressed)
		{
			return;
		}

		bool on = _flashlight.Toggle();
		// The sound follows the state the toggle returns, so it matches the torch even if the
		// state changed elsewhere.
		_audioOut.Sounds?.PlayExternal(on ? "remaster.flashlight.on" : "remaster.flashlight.off", null, 0.8f, 180, 1f, 2f, 60f);
	}

	private static void WriteVector(Utf8JsonWriter json, string name, Core.Numerics.Vector3f value)
	{
		json.WriteStartArray(name);
		json.WriteNumberValue(value.X);
		json.WriteNumberValue(value.Y);
		json.WriteNumberValue(value.Z);
		json.WriteEndArray();
	}

	/// <summary>
	/// Bakes the scene's lightmap targets and writes debug artefacts to <paramref name="outputDirectory"/>: it logs texel
	/// coverage, resolved albedo, and a few covered texels of the largest page (world position, normal and radiance, so a
	/// reviewer can trace a bright texel back to a known wall), then writes the normals and the radiance at exposure 1 of the
	/// six largest pages as BMP files (<see cref="Infrastructure.BitmapWriter"/>).
	/// </summary>
	private void DumpLightmapVerification(WorldScene scene, WorldRayCast cast, Core.Numerics.Vector3f sunDirection, string outputDirectory)
	{
		Directory.CreateDirectory(outputDirectory);
		System.Collections.Generic.IReadOnlyList<LightmapTarget> targets = LightmapBaker.EnumerateTargets(scene);
		long coveredCount = 0;
		long totalCount = 0;
		foreach (LightmapTarget target in targets)
		{
			totalCount += target.Texels.Length;
			foreach (LightmapTexel texel in target.Texels)
			{
				if (texel.IsCovered)
				{
					coveredCount++;
				}
			}
		}

		_logger?.Information("Lightmap", $"Enumerated {targets.Count} target(s); {coveredCount}/{totalCount} texels covered.");

		// With no sun, white light and 0.3 grey ambient stand in, so the bake still runs.
		Core.Numerics.Vector3f sunColour = _timeOfDay.Sun?.Colour ?? new Core.Numerics.Vector3f(1f, 1f, 1f);
		Core.Numerics.Vector3f sunAmbient = _timeOfDay.Sun?.Ambient ?? new Core.Numerics.Vector3f(0.3f, 0.3f, 0.3f);
		// Drained synchronously: everything below reads the baked results.
		Stepping.Drain(LightmapBaker.BakeDirectAndSky(targets, cast, sunDirection, sunColour, sunAmbient, 64, _work));
		LightmapTriangle[] triangles = LightmapBaker.BuildTriangles(scene, targets, _resources);
		// A triangle counts as tinted when any channel is more than 0.02 from 0.5, so 0.5 grey is
		// taken as the unresolved default.
		int tinted = triangles.Count(t =>
				Math.Abs(t.Albedo.X - 0.5f) > 0.02f || Math.Abs(t.Albedo.Y - 0.5f) > 0.02f || Math.Abs(t.Albedo.Z - 0.5f) > 0.02f);
		// The samples read the first and middle triangles, so this line needs at least one
		// triangle.
		_logger?.Information("Lightmap", string.Create(CultureInfo.InvariantCulture, $"Albedo: {tinted}/{triangles.Length} triangles got a resolved colour; samples ({triangles[0].Albedo.X:F2},{triangles[0].Albedo.Y:F2},{triangles[0].Albedo.Z:F2}) ({triangles[triangles.Length / 2].Albedo.X:F2},{triangles[triangles.Length / 2].Albedo.Y:F2},{triangles[triangles.Length / 2].Albedo.Z:F2})."));
		LightmapBvh bvh = LightmapBvh.Build(triangles);
		_logger?.Information("Lightmap", $"Built a BVH over {triangles.Length} triangle(s); gathering bounces.");
		// Bounces read the direct and sky light above, so that bake must be drained first.
		Stepping.Drain(LightmapBaker.BakeBounces(targets, triangles, bvh, sunAmbient, 4, 64, _work));

		LightmapTarget? largest = targets.OrderByDescending(t => t.Texels.Length).FirstOrDefault();
		if (largest is not null)
		{
			int coveredInLargest = 0;
			foreach (LightmapTexel texel in largest.Texels)
			{
				if (texel.IsCovered)
				{
					coveredInLargest++;
				}
			}

			Core.Numerics.Vector3d placementPos = scene.Placements[largest.PlacementIndex].Position;
			_logger?.Information("Lightmap", string.Create(CultureInfo.InvariantCulture, $"Largest page p{largest.PlacementIndex} {largest.Width}x{largest.Height}: {coveredInLargest} covered, placement at ({placementPos.X:F1},{placementPos.Y:F1},{placementPos.Z:F1})."));
			int verified = 0;
			// At most four covered texels are logged, in texel order, to keep the log short.
			for (int i = 0; i < largest.Texels.Length && verified < 4; i++)
			{
				if (largest.Texels[i].IsCovered)
				{
					LightmapTexel texel2 = largest.Texels[i];
					Core.Numerics.Vector3f lit = largest.Radiance[i];
					_logger?.Information("Lightmap", string.Create(CultureInfo.InvariantCulture, $"  texel {i}: pos ({texel2.WorldPosition.X:F1},{texel2.WorldPosition.Y:F1},{texel2.WorldPosition.Z:F1}) n ({texel2.Normal.X:F2},{texel2.Normal.Y:F2},{texel2.Normal.Z:F2}) rad ({lit.X:F2},{lit.Y:F2},{lit.Z:F2})"));
					verified++;
				}
			}
		}

		int count = 0;
		// The six largest pages are written; ties keep enumeration order since the sort is stable.
		foreach (LightmapTarget target2 in targets.OrderByDescending(t => t.Texels.Length).Take(6))
		{
			// Placement and record index both go in the name, so two pages of one placement write
			// different files.
			string stem = string.Create(CultureInfo.InvariantCulture, $"lm_p{target2.PlacementIndex}_r{target2.RecordIndex}_{target2.Width}x{target2.Height}");
			var normals = new Core.Graphics.Bgra32[target2.Texels.Length];
			LightmapBaker.DumpTargetNormals(target2, normals);
			Infrastructure.BitmapWriter.Write(Path.Combine(outputDirectory, stem + "_normal.bmp"), target2.Width, target2.Height, normals);
			var radiance = new Core.Graphics.Bgra32[target2.Texels.Length];
			// An exposure of 1 writes radiance unscaled, so images from different runs compare
			// directly.
			LightmapBaker.DumpTargetRadiance(target2, radiance, 1f);
			Infrastructure.BitmapWriter.Write(Path.Combine(outputDirectory, stem + "_radiance.bmp"), target2.Width, target2.Height, radiance);
			count++;
		}

		_logger?.Information("Lightmap", $"Dumped {count} page(s) to {outputDirectory}.");
	}

	/// <summary>
	/// Where the player's lamp takes its eye for the depth ordering: the camera, and the origin before there is one.
	/// </summary>
	private Core.Numerics.Vector3d LampOrderEye => _camera?.Position ?? default;

	/// <summary>
	/// Every body a lamp can be held against: the player while one stands in the session, then the live ambient residents.
	/// </summary>
	private void LampMapPeople(List<FentaTec.Core.Numerics.Vector3d> people)
	{
		if (TitlePlayer is { } player)
		{
			// Positions are converted to metres to match the residents added below.
			people.Add(WorldScene.ToMetres(player.Position));
		}

		if (_soldiers is { } bodies)
		{
			foreach (HumanOccupant resident in bodies.LiveOccupants())
			{
				// Live occupants are filtered again by death, so a body that died this frame casts
				// no lamp shadow.
				if (!resident.IsDead)
				{
					people.Add(WorldScene.ToMetres(resident.Position));
				}
			}
		}
	}

	/// <summary>
	/// The field the lamps read: the global distance field's clip-map pyramid, up to four levels, with each level's voxel size and
	/// range. Null when there is no field, its clip-maps are not valid, or it has no levels to read.
	/// </summary>
	private Rendering.LampOcclusionField? LampFieldFor(GlobalDistanceField? field)
	{
		if (field is null || !field.Clipmaps.IsValid)
		{
			return null;
		}

		GlobalDistanceFieldSettings settings = field.Settings;
		// Levels are capped by the settings, by four slots, and by the origins the field actually
		// has; with no origins this is zero and no field is returned.
		int levels = Math.Clamp(settings.Levels, 0, Math.Min(4, field.Origins.Count));
		if (levels <= 0)
		{
			return null;
		}

		// Always fills all four slots: with two levels, slots 2 and 3 repeat level 1, so the
		// consumer can read a fixed four entries whatever the map holds.
		for (int level = 0; level < 4; level++)
		{
			// A map with fewer levels than the slots: the top level stands in for the rest.
			int lod = Math.Min(level, levels - 1);
			_lampFieldVoxels[level] = settings.VoxelSizeOf(lod);
			_lampFieldRanges[level] = field.RangeOfLevel(lod);
		}

		// Origins follow the same clamp as the slot loop, so a one-level field passes its first
		// origin four times.
		return new Rendering.LampOcclusionField(field.Clipmaps, levels, settings.Resolution, field.Origins[0], field.Origins[Math.Min(1, levels - 1)], field.Origins[Math.Min(2, levels - 1)], field.Origins[Math.Min(3, levels - 1)], _lampFieldVoxels, _lampFieldRanges);
	}
}
