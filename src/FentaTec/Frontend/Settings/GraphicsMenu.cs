using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// The graphics settings menu's content, as data.
///
/// Sections, groups and values are plain static tables rather than something parsed from an
/// ini, so the compiler checks them.
/// </summary>
public static class GraphicsMenu
{
    /// <summary>
    /// Every group on the page, in page order.
    /// </summary>
    public static IReadOnlyList<GraphicsSection> Sections { get; } =
    [
        new("Lighting",
        [
            new QualityGroup(
                "Global Illumination",
                "Whether light bounces. Sunlight through a window filling the whole room, a " +
                "red wall tinting the floor beside it, and the level's own lamps lighting the " +
                "rooms they hang in. Off keeps the lighting the original artists painted into " +
                "the level, which is cheaper and never wrong, but never responds to anything " +
                "either.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_lighting", "baked"),
                        ("r_cards", "0"),
                        ("r_sdf", "0"),
                        ("r_screen_gi", "0"),
                        ("r_radiance_cache", "0"),
                        // The authored-light path is where a mission's lamps come from. Off
                        // with the rest of the group, so the switch does not leave a lamp
                        // lighting one object and not its neighbour.
                        ("r_local_light_scale", "0"),
                        ("r_local_light_shadows", "0"),
                        ("r_cards_density", "8"),
                        ("r_sdf_resolution", "32"),
                        ("r_gi_amortize", "12"),
                        ("r_gi_temporal_frames", "8"),
                        ("r_screen_gi_cadence", "1"),
                        ("r_screen_gi_filter", "2"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_lighting", "dynamic"),
                        ("r_cards", "1"),
                        ("r_sdf", "1"),
                        ("r_screen_gi", "1"),
                        ("r_radiance_cache", "1"),
                        ("r_local_light_scale", "6"),
                        ("r_local_light_shadows", "1"),
                        ("r_cards_density", "12"),
                        ("r_sdf_resolution", "32"),
                        ("r_gi_amortize", "48"),
                        ("r_gi_temporal_frames", "16"),
                        ("r_screen_gi_cadence", "2"),
                        ("r_screen_gi_filter", "1"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_lighting", "dynamic"),
                        ("r_cards", "1"),
                        ("r_sdf", "1"),
                        ("r_screen_gi", "1"),
                        ("r_radiance_cache", "1"),
                        ("r_local_light_scale", "6"),
                        ("r_local_light_shadows", "1"),
                        ("r_cards_density", "18"),
                        ("r_sdf_resolution", "40"),
                        ("r_gi_amortize", "32"),
                        ("r_gi_temporal_frames", "24"),
                        ("r_screen_gi_cadence", "1"),
                        ("r_screen_gi_filter", "2"),
                    ]),
                    new QualityLevel("Ultra",
                    [
                        ("r_lighting", "dynamic"),
                        ("r_cards", "1"),
                        ("r_sdf", "1"),
                        ("r_screen_gi", "1"),
                        ("r_radiance_cache", "1"),
                        ("r_local_light_scale", "6"),
                        ("r_local_light_shadows", "1"),
                        ("r_cards_density", "23.05"),
                        ("r_sdf_resolution", "46"),
                        ("r_gi_amortize", "24"),
                        ("r_gi_temporal_frames", "32"),
                        ("r_screen_gi_cadence", "2"),
                        ("r_screen_gi_filter", "2"),
                    ]),
                ]),
            new QualityGroup(
                "Shadow Quality",
                "Sun shadows: how sharp they are, how far they reach, and whether small " +
                "objects still cast where they touch the ground. Usually the largest single " +
                "cost in the frame after the lighting itself.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_shadows", "0"),
                        ("r_shadow_cascades", "1"),
                        ("r_shadow_distance", "220"),
                        ("r_contact_shadows", "0"),
                        ("r_shadow_softness", "1"),
                        ("r_shadow_accumulate", "1"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_shadows", "1024"),
                        ("r_shadow_cascades", "2"),
                        ("r_shadow_distance", "150"),
                        ("r_contact_shadows", "0"),
                        ("r_shadow_softness", "1"),
                        ("r_shadow_accumulate", "8"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_shadows", "2048"),
                        ("r_shadow_cascades", "3"),
                        ("r_shadow_distance", "220"),
                        ("r_contact_shadows", "0.35"),
                        ("r_shadow_softness", "1.5"),
                        ("r_shadow_accumulate", "16"),
                    ]),
                    new QualityLevel("Ultra",
                    [
                        ("r_shadows", "4096"),
                        ("r_shadow_cascades", "4"),
                        ("r_shadow_distance", "150"),
                        ("r_contact_shadows", "0.5"),
                        ("r_shadow_softness", "3"),
                        ("r_shadow_accumulate", "16"),
                    ]),
                ]),
            new QualityGroup(
                "Ambient Occlusion",
                "The soft darkening where surfaces meet — under crates, in corners, along the " +
                "seam between a wall and the floor. The higher steps search more directions per " +
                "pixel, so the result is cleaner rather than deeper; the reach stays at contact " +
                "scale, because the indirect lighting already darkens a room's corners at room " +
                "scale. High is the top step because more directions than this measure " +
                "indistinguishable — the Ultra preset uses it too.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_ao", "0"),
                        ("r_ao_radius", "1.5"),
                        ("r_ao_intensity", "1.2"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_ao", "4"),
                        ("r_ao_radius", "1"),
                        ("r_ao_intensity", "1.2"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_ao", "6"),
                        ("r_ao_radius", "1"),
                        ("r_ao_intensity", "1.2"),
                    ]),
                ]),
            new QualityGroup(
                "Reflections",
                "Reflections on wet ground, glass and polished floors. Off still leaves the " +
                "cheap fallback, so surfaces do not go flat black — they simply stop " +
                "reflecting what is actually in front of them.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_ssr", "0"),
                        ("r_ssr_intensity", "1"),
                        // Wetness on a surface nothing reflects is simply a dark patch.
                        ("r_wetness", "0"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_ssr", "32"),
                        ("r_ssr_intensity", "1.7"),
                        ("r_wetness", "0"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_ssr", "48"),
                        ("r_ssr_intensity", "1.7"),
                        ("r_wetness", "1"),
                    ]),
                    new QualityLevel("Ultra",
                    [
                        ("r_ssr", "64"),
                        ("r_ssr_intensity", "1.7"),
                        ("r_wetness", "1"),
                    ]),
                ]),
            new QualityGroup(
                "Volumetric Fog",
                "Fog that light actually travels through — shafts through windows, haze " +
                "thickening down a valley. The samples taken along each ray are both the " +
                "quality and the cost; the fog's SHAPE is the mission's own, authored per " +
                "level, which is why only the sample count changes across these steps.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_fog_quality", "0"),
                        // Distance and density change the picture rather than how it is
                        // made, so they stay where they are — restated only so changing the
                        // quality cannot also move the view distance.
                        ("r_fog_distance", "500"),
                        ("r_fog_density", "0"),
                        ("r_fog_height", "24"),
                        ("r_fog_anisotropy", "0.7"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_fog_quality", "32"),
                        ("r_fog_distance", "500"),
                        ("r_fog_density", "0"),
                        ("r_fog_height", "24"),
                        ("r_fog_anisotropy", "0.7"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_fog_quality", "64"),
                        ("r_fog_distance", "500"),
                        ("r_fog_density", "0"),
                        ("r_fog_height", "24"),
                        ("r_fog_anisotropy", "0.7"),
                    ]),
                    new QualityLevel("Ultra",
                    [
                        ("r_fog_quality", "96"),
                        ("r_fog_distance", "500"),
                        ("r_fog_density", "0"),
                        ("r_fog_height", "24"),
                        ("r_fog_anisotropy", "0.7"),
                    ]),
                ]),
        ], []),

        new("Image",
        [
            new QualityGroup(
                "Upscaling",
                "Renders the scene smaller and reconstructs it to your window, which is where " +
                "most of the frame rate is. The temporal filter builds the missing detail " +
                "back out of previous frames, so the picture holds up far better than a plain " +
                "stretch — but the further below native it starts, the more fine edges it has " +
                "to invent.",
                [
                    new QualityLevel("Balanced (70%)", [("r_scale", "0.7")]),
                    new QualityLevel("Quality (85%)",  [("r_scale", "0.85")]),
                    new QualityLevel("Native (100%)",  [("r_scale", "1")]),
                ]),
            new QualityGroup(
                "Anti-Aliasing",
                "Smooths the stair-stepping along edges by averaging each pixel across several " +
                "frames. It is also what pays for the noise in the fog, the occlusion and the " +
                "reflections, and what reconstructs detail when Upscaling is below native — so " +
                "turning it off costs more than jagged edges.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_taa", "1"),
                        ("r_taa_sharpen", "0.25"),
                        ("r_aa", "0"),
                        ("r_aa_threshold", "0.05"),
                        ("r_thin_geometry", "0"),
                    ]),
                    new QualityLevel("On",
                    [
                        ("r_taa", "0.1"),
                        ("r_taa_sharpen", "0.7"),
                        ("r_aa", "0"),
                        ("r_aa_threshold", "0.33"),
                        ("r_thin_geometry", "0.75"),
                    ]),
                ]),
            new QualityGroup(
                "Texture Quality",
                "How sharp surfaces stay at a distance, and how much relief is derived from " +
                "the game's flat textures. The cheapest visible setting on the page — the " +
                "filtering alone decides whether the ground smears towards the horizon.",
                [
                    new QualityLevel("Original", [("r_material_detail", "0"), ("r_anisotropy", "1")]),
                    new QualityLevel("Enhanced", [("r_material_detail", "0"), ("r_anisotropy", "4")]),
                    new QualityLevel("High",     [("r_material_detail", "0.25"), ("r_anisotropy", "8")]),
                    new QualityLevel("Ultra",    [("r_material_detail", "0"), ("r_anisotropy", "16")]),
                ]),
            new QualityGroup(
                "World Detail",
                "How finely the ground is subdivided into the distance. Higher keeps hills and " +
                "ditches their shape further out; Original is the subdivision the game shipped " +
                "with.",
                [
                    new QualityLevel("Original", [("r_terrain_detail", "0")]),
                    new QualityLevel("Enhanced",  [("r_terrain_detail", "220")]),
                    new QualityLevel("High",      [("r_terrain_detail", "320")]),
                    new QualityLevel("Ultra",     [("r_terrain_detail", "450")]),
                ]),
            new QualityGroup(
                "Image Style",
                "The photographic grade over the finished frame: contrast, colour, the " +
                "darkening at the corners, the fringing in the lens, the bloom and the " +
                "sharpening. Taste rather than fidelity — Off is the untouched picture, and " +
                "Ultra is the neutral grade with nothing added.",
                [
                    new QualityLevel("Off",
                    [
                        ("r_contrast", "1"),
                        ("r_saturation", "1"),
                        ("r_vignette", "0"),
                        ("r_chromatic", "0"),
                        ("r_lut", "0"),
                        ("r_sharpen", "0"),
                        ("r_bloom", "0"),
                        ("r_bloom_threshold", "1"),
                    ]),
                    new QualityLevel("Enhanced",
                    [
                        ("r_contrast", "1.04"),
                        ("r_saturation", "1.05"),
                        ("r_vignette", "0.25"),
                        ("r_chromatic", "0"),
                        ("r_lut", "0.5"),
                        ("r_sharpen", "0.1"),
                        ("r_bloom", "0.25"),
                        ("r_bloom_threshold", "0"),
                    ]),
                    new QualityLevel("High",
                    [
                        ("r_contrast", "1.06"),
                        ("r_saturation", "1.08"),
                        ("r_vignette", "0.3"),
                        ("r_chromatic", "0.8"),
                        ("r_lut", "0.75"),
                        ("r_sharpen", "0.15"),
                        ("r_bloom", "0.35"),
                        ("r_bloom_threshold", "0"),
                    ]),
                    new QualityLevel("Ultra",
                    [
                        ("r_contrast", "1"),
                        ("r_saturation", "1"),
                        ("r_vignette", "0.4"),
                        ("r_chromatic", "0"),
                        ("r_lut", "0"),
                        ("r_sharpen", "0"),
                        ("r_bloom", "0.2"),
                        ("r_bloom_threshold", "0"),
                    ]),
                ]),
        ],
        [
            new GraphicsSetting(
                "r_terrain_smooth",
                "Ground Smoothing",
                "Rounds off the flat facets and spikes of the ground near you in I.G.I. Smooth " +
                "refines it to a two-metre grid, Smoother to one metre. What you stand on is " +
                "unchanged.",
                Choices: new Dictionary<string, string>
                {
                    ["0"] = "Off",
                    ["1"] = "Smooth",
                    ["2"] = "Smoother",
                }),
            new GraphicsSetting(
                "r_model_lod_reach",
                "Model Detail Distance",
                "How far out objects keep their full detail before switching to simpler " +
                "versions. 1 is the original's own distances, which swap small props only a " +
                "few metres away; each step keeps detail that many times as far, for a little " +
                "more work per frame.",
                Step: 0.5f),
        ]),

        new("NVIDIA",
        [],
        [
            new GraphicsSetting(
                "r_dlss_quality",
                "DLSS",
                "NVIDIA's upscaler. Off uses the game's own, at the Upscaling setting. " +
                "DLAA renders at full resolution and only smooths the picture; Quality down to " +
                "Ultra Performance render fewer pixels and rebuild the rest, for more frame " +
                "rate. Takes the place of Upscaling while on. Needs an NVIDIA RTX GPU and the " +
                "NVIDIA DLSS download from the launcher.",
                Choices: new Dictionary<string, string>
                {
                    ["off"] = "Off",
                    ["dlaa"] = "DLAA",
                    ["quality"] = "Quality",
                    ["balanced"] = "Balanced",
                    ["performance"] = "Performance",
                    ["ultraperformance"] = "Ultra Performance",
                }),
            new GraphicsSetting(
                "r_ray_reconstruction",
                "Ray Reconstruction",
                "Lets DLSS also clean up the traced lighting, replacing the game's own " +
                "denoisers, at some cost. It is part of DLSS, so it works with any DLSS mode " +
                "above and does nothing while DLSS is off. Needs hardware ray tracing."),
            new GraphicsSetting(
                "r_frame_generation",
                "Frame Generation",
                "Shows generated frames between the rendered ones, multiplying the frame " +
                "rate. Needs the Direct3D 12 renderer and an RTX 40-series or newer, and turns " +
                "NVIDIA Reflex on to keep the controls responsive."),
            new GraphicsSetting(
                "r_low_latency",
                "NVIDIA Reflex",
                "Starts each frame as late as the GPU allows, so what you see answers the " +
                "mouse sooner. Boost also keeps the GPU's clocks up."),
        ]),

        new("Camera", [],
        [
            new GraphicsSetting(
                "r_exposure",
                "Brightness",
                "How bright the picture is overall. The eye still adapts to each room on its " +
                "own; this nudges the result up or down to suit your display."),
            new GraphicsSetting(
                "r_motion_blur",
                "Motion Blur",
                "Smears the picture along fast movement, the way a camera shutter does. Off is " +
                "the sharper and the more responsive-feeling of the two."),
            new GraphicsSetting(
                "r_grain",
                "Film Grain",
                "Adds a fine moving speckle over the frame, like film stock. A little of it also " +
                "breaks up the banding a smooth sky picks up on an 8-bit display."),
        ]),
    ];

    /// <summary>
    /// The settings that sit outside the quality presets: the HUD, the interface and the
    /// world's effects. A preset has nothing to say about them.
    /// </summary>
    public static IReadOnlyList<GraphicsSetting> InterfaceSettings { get; } =
    [
        new GraphicsSetting(
            "r_day_night_cycle",
            "Day/Night Cycle",
            "Lets time pass while you play. A mission still begins at the hour it was written " +
            "for, and the sun goes on from there, so a long mission can end under a different " +
            "sky. Off, every mission stays at its own hour, the way the original's do."),
        new GraphicsSetting(
            "r_day_length",
            "Day Length",
            "How long a whole day takes, in minutes, once the cycle above is on. Forty is a sun " +
            "you notice having moved; a minute or two is a sunrise you can stand and watch."),
        new GraphicsSetting(
            "r_lamp_daylight",
            "Lamps Follow Daylight",
            "Puts the level's lamps on photocells: they go out by day and strike one by one " +
            "as dusk falls, each on its own delay. Outdoors leaves lamps under a roof lit, as " +
            "a building's are; Everywhere includes them; Off keeps every lamp burning, as in " +
            "the original."),

        new(
            "r_remastered_hud",
            "Remastered HUD",
            "Draws the health, ammunition and objective readouts in the remaster's own style. " +
            "Off returns the original's."),
        new(
            "hud_retail_scale",
            "Original HUD Size",
            "How big the original HUD is drawn. Automatic enlarges it to suit your screen; " +
            "Original draws it at its own size, as the original game does, small and in the " +
            "corners of a large screen.",
            Choices: new Dictionary<string, string>
            {
                ["0"] = "Automatic",
                ["1"] = "Original",
                ["2"] = "2x",
                ["3"] = "3x",
                ["4"] = "4x",
            }),
        new(
            "r_hud_density",
            "HUD Density",
            "How much of the remastered HUD stays up. Contextual dims the weapon and " +
            "inventory until something about them changes; Minimal shows only what is urgent; " +
            "Full keeps everything on screen."),
        new(
            "r_hud_fx",
            "HUD Visor Effects",
            "Projects the remastered HUD as if on a visor: a slight bend, colour fringing, " +
            "scanlines, a glow on bright figures, a flicker as it appears, and a shake and a " +
            "red wash at the corners when you are hit."),
        new(
            "r_hud_fx_intensity",
            "HUD Visor Strength",
            "How strongly the visor effects above are applied."),
        new(
            "r_hud_sway",
            "HUD Sway",
            "Lets the HUD trail your view by a few pixels as you turn, then settle, as a " +
            "helmet's display would."),
        new(
            "r_hud_threat",
            "Alert Status",
            "Says at the top of the screen how far the soldiers are onto you: searching, " +
            "suspicious, alarm or detected."),
        new(
            "r_crosshair",
            "Crosshair",
            "A clean crosshair shaped to the weapon in hand: it opens as you fire, turns red " +
            "over an enemy, in place of the original's."),
        new(
            "r_hit_markers",
            "Hit Markers",
            "A mark on the crosshair when a round hits, and a red cross when it kills; larger " +
            "for a headshot."),
        new(
            "r_hit_sounds",
            "Hit Sounds",
            "A short tick when a round hits and a deeper one when it kills."),
        new(
            "r_scope_glint",
            "Scope Glint",
            "A sniper who has you in his sights shows the glint of his scope, a flash of light " +
            "where he is."),
        new(
            "r_world_objective",
            "Projected Objective",
            "Projects the objective you are working on onto its place in the level, so you " +
            "read it where it is."),
        new(
            "r_interaction_prompt",
            "Interaction Markers",
            "Marks a door, ladder or terminal you can use with a badge on the object itself, " +
            "showing the key you have bound and, where the action takes time, a ring that " +
            "fills as you hold it. Off, the same prompt is a line of text across the middle " +
            "of the screen."),
        new(
            "r_computer_tactical",
            "Tactical Computer",
            "Draws the map computer in the remaster's style, with the level's objectives and " +
            "your own position on it."),
        new(
            "r_messages_tactical",
            "Mission Messages",
            "Shows objective and radio messages as on-screen cards rather than as plain lines " +
            "of text."),
        new(
            "r_binocular_lens",
            "Binocular Optics",
            "Draws the binoculars with a lens: a round field of view, edge darkening and a " +
            "little colour fringing towards the rim."),
        new(
            "r_binocular_outline",
            "Highlight Spotted Enemies",
            "Outlines soldiers seen through the binoculars, so a distant figure against a " +
            "hillside can be picked out."),
        new(
            "r_binocular_silhouette",
            "Silhouette Highlight",
            "Draws that highlight as a soft outline over a faint fill, red for enemies, seen " +
            "through walls and fading towards the edges of the view. Off, it is a coloured " +
            "glow."),
        new(
            "r_weather_enabled",
            "Weather",
            "Draws the rain or snow the level authors gave each mission."),
        new(
            "r_storm",
            "Storm Effects",
            "Adds wind-driven streaks, splashes where the rain lands, and lightning to a level " +
            "whose weather is a storm."),
        new(
            "r_time_of_day",
            "Time of Day",
            "The hour the sun starts each mission at. -1 is each level's own authored hour, " +
            "which is the light it was made for; the bracket keys move it while you play. " +
            "Lasts the session."),
        new(
            "r_impact_particles",
            "Impact Effects",
            "Sparks, dust and debris where rounds land, chosen to suit the surface that was " +
            "hit."),
        new(
            "r_blast_quality",
            "Bomb Blast",
            "How search and destroy's bomb goes off. Original is the original's rocket " +
            "explosion; Enhanced adds its light, shockwave, shake, and the props and walls it " +
            "shatters; Full adds the fireball and the smoke column.",
            Choices: new Dictionary<string, string>
            {
                ["0"] = "Original",
                ["1"] = "Enhanced",
                ["2"] = "Full",
            }),
        new(
            "r_blast_shake",
            "Blast Shake",
            "How hard the bomb's blast shakes the view. The original's own explosion shake is " +
            "unaffected."),
        new(
            "r_bulletmarks",
            "Bullet Marks",
            "Leaves the marks rounds make on walls and floors."),
        new(
            "r_muzzle_flash",
            "Muzzle Flash",
            "How bright the flame at the barrel is. The original's is bright enough to swallow " +
            "the first few metres of a tracer."),
        new(
            "r_damage_flash",
            "Damage Flash",
            "How strongly the screen washes red when you are hit."),
    ];

    /// <summary>
    /// The display settings: which graphics API the renderer is built on, the window and the
    /// size it renders at, the frame pacing, and the language of the game's text.
    /// </summary>
    public static IReadOnlyList<GraphicsSetting> DisplaySettings { get; } =
    [
        new GraphicsSetting(
            "r_renderer",
            "Graphics API",
            "What the game draws through. Automatic is Direct3D 12 on Windows and Vulkan " +
            "elsewhere; WebGPU is the browser version's. OpenGL is for older graphics cards " +
            "that have neither of the first two, and has no ray tracing or DLSS. Changing it " +
            "rebuilds the renderer and puts you back where you were, which takes a few " +
            "seconds.",
            Choices: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["auto"]   = "Automatic",
                ["d3d12"]  = "Direct3D 12",
                ["vulkan"] = "Vulkan",
                ["webgpu"] = "WebGPU",
                ["opengl"] = "OpenGL",
            }),
        new GraphicsSetting(
            "r_window_mode",
            "Window Mode",
            "Borderless covers the screen at the desktop's resolution and switches away " +
            "instantly. Fullscreen takes the monitor over at the resolution below. Windowed " +
            "runs in a window that size.",
            Choices: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["windowed"]   = "Windowed",
                ["borderless"] = "Borderless",
                ["fullscreen"] = "Fullscreen",
            }),
        new GraphicsSetting(
            "r_resolution",
            "Resolution",
            "The window's size, or the monitor's mode in fullscreen. Desktop is your screen's " +
            "own. To render fewer pixels at the same size, lower Upscaling on the Graphics " +
            "page instead."),
        new GraphicsSetting(
            "r_widescreen_fov",
            "Widescreen View",
            "On a screen wider than 4:3, keeps the original's view whole and shows more at the " +
            "sides, with nothing stretched. Off keeps the original's side-to-side angle, " +
            "which crops the top and bottom and stretches the hands and weapon. A 4:3 screen " +
            "looks the same either way."),

        new GraphicsSetting(
            "r_vsync",
            "Vertical Sync",
            "Waits for the display to be ready before showing each frame. On removes tearing; " +
            "off uncaps the frame rate and lowers the delay between mouse and picture."),
        new GraphicsSetting(
            "r_smooth",
            "Smooth Motion",
            "Draws the world at your display's rate rather than the original's fixed thirty " +
            "steps a second, interpolating between them. Also removes IGI2's mouse filtering " +
            "and turn-speed cap. Off restores the original cadence and IGI2 mouse response."),

        // An FPS cap rather than a level of quality, so it sits here with the other
        // frame-rate settings instead of in a preset that does not own it: no preset would
        // tell this what to be.
        new GraphicsSetting(
            "r_frame_limit",
            "Frame Rate Cap",
            "The most frames a second the game draws. A cap a little under your display's " +
            "rate keeps the motion even and the GPU cooler. Held by NVIDIA Reflex where it " +
            "runs, which keeps the delay low while it does."),

        new GraphicsSetting(
            "language",
            "Language",
            "The language of the game's own text -- mission names and briefings, objectives, " +
            "messages and the mission computer -- read from the game's language folders.",
            Choices: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["english"] = "English",
                ["usa"]     = "English (US)",
                ["german"]  = "Deutsch",
                ["french"]  = "Français",
                ["italian"] = "Italiano",
                ["spanish"] = "Español",
            }),
    ];

    /// <summary>
    /// The frame-rate caps a player is likely to want, as whole frames a second. Zero is
    /// no cap at all.
    /// </summary>
    public static IReadOnlyList<int> FrameRateCaps { get; } =
        [0, 30, 60, 75, 90, 100, 120, 144, 165, 180, 240, 360];

    /// <summary>
    /// Every quality group, across every section, in page order.
    /// </summary>
    public static IReadOnlyList<QualityGroup> Groups { get; } =
        [.. Sections.SelectMany(section => section.Groups)];

    /// <summary>
    /// Every setting the menu offers, across every section.
    /// </summary>
    public static IReadOnlyList<GraphicsSetting> Settings { get; } =
        [.. Sections.SelectMany(section => section.Settings)];

    /// <summary>
    /// Cvars the menu deliberately does not offer; they stay reachable from the console only.
    /// </summary>
    public static IReadOnlyList<string> ConsoleOnly { get; } =
    [
        "r_hdr", "r_deferred", "r_dlssg_ui_recomposition", "r_msaa", "r_autoexposure",
        "r_tonemap", "r_white_point",
        "r_light_scale", "r_sun_scale", "r_atmosphere_sun_scale", "r_sky_light",
        "r_sun_angle", "r_reflection_texture", "r_model_lod", "r_rt_world_radius",
        "r_rt_world_angle", "r_terrain_smooth_relax", "r_terrain_smooth_limit",
        "r_gi_bounce", "r_gi_boost", "r_gi_intensity", "r_gi_leak_reject",
        "r_radiance_cache_scale", "r_lamp_emissive",
        "r_local_light_source", "r_local_light_range", "r_ssr_max_roughness",
        "r_binocular_range", "r_flashlight", "r_flashlight_shadows",
        "r_flashlight_fog", "r_flashlight_wear",
        "r_binocular_range_zoomed",
        "r_gi", "r_lightmap", "r_gi_probe_spacing", "r_ssgi", "r_ssgi_intensity",
        "r_floor_gloss", "r_gi_cache_radius", "r_gi_converge", "r_mission_warmup",
        "r_gi_lamps", "r_screen_gi_max", "r_screen_gi_trace", "r_upscale_samples",
        "r_upscale_history", "r_alpha_hash", "r_world_cull", "r_world_occlusion",
        "r_terrain_occlusion", "r_terrain_cache", "r_gi_far_refresh", "r_mip_point",
        "r_night_sky", "r_night_airglow", "r_moonlight", "r_moon_brightness",
        "r_stars", "r_night_shift", "r_night_adaptation", "r_lightmap_sunless_share",
        "r_fog_retail", "r_fog_back_scatter", "r_fog_back_weight", "r_fog_noise",
        "r_sun_shafts", "r_rt", "r_rt_shadows", "r_rt_lights", "r_rt_reflections",
        "r_rt_reflection_clamp", "r_rt_reflection_roughness", "r_glass_reflection",
        "r_player_body", "r_lamp_denoise", "r_impact_effects", "r_sdf_validate",
        "r_cards_dump", "r_cards_probe", "r_perflog", "r_debug_view", "r_lut_table",
        "r_weather_kind", "r_weather_force", "r_weather_speed", "r_storm_intensity",
    ];
}
