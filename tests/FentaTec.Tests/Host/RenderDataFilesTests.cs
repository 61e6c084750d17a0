/*
 * Writes small JSON files into a temporary directory and loads them through FogPresets,
 * MaterialLibrary, LampManifest and GiBakeCache. The tests check how each reader resolves lookups
 * and what it gives for a missing or wrongly shaped file. In those cases the fog and lamp readers
 * are expected to return their shared Empty instances.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Tests.Host;

/// <summary>The render data files the host loads from its Assets folder at start.</summary>
public sealed class RenderDataFilesTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-assets-");

    public void Dispose() => _root.Delete(recursive: true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(_root.FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void AMissionsFogPresetStandsOverTheDefaultAndANameThatIsNoMissionIsSkipped()
    {
        // Keys are mission numbers, optionally prefixed by a title and a colon; 'notes' names no
        // mission and must be ignored.
        string path = Write("fog-presets.json", """
            {
              "default": { "density": 0.02, "heightFalloff": 30 },
              "3": { "density": 0.05 },
              "igi2:4": { "volumes": [ { "centre": [1, 2, 3], "extent": [4, 4, 4], "shape": "sphere" } ] },
              "notes": { "density": 9 }
            }
            """);

        FogPresets presets = FogPresets.Load(path);

        // Mission 3 overrides only density, so its height falloff still comes from the default row
        // as 30. Mission 7 has no row and gets the default 0.02, not the 0.01 passed to Resolve.
        Assert.Equal(0.05f, presets.Resolve(3, 0.01f, 0f, 8).Density);
        Assert.Equal(30f, presets.Resolve(3, 0.01f, 0f, 8).HeightFalloff);
        Assert.Equal(0.02f, presets.Resolve(7, 0.01f, 0f, 8).Density);
        Assert.Equal(FogVolumeShape.Sphere, Assert.Single(presets.VolumesFor(4, "igi2").ToArray()).Shape);
        Assert.Same(FogPresets.Empty, FogPresets.Load(Path.Combine(_root.FullName, "absent.json")));
    }

    [Fact]
    public void AnExactMaterialNameWinsAndFamiliesAreTriedInTheFilesOrderOverItsDefaultRow()
    {
        // Rows with a name are exact matches and rows with a suffix are families; the row with
        // neither counts as neither. wall.bmp falls back to the default 0.9 rather than taking
        // that row's 0.2.
        string path = Write("materials.json", """
            {
              "default": { "roughness": 0.9 },
              "materials": [
                { "suffix": "_wet.tga", "roughness": 0.1 },
                { "suffix": ".tga", "metallic": 1 },
                { "name": "road_wet.tga", "roughness": 0.4 },
                { "roughness": 0.2 }
              ]
            }
            """);

        MaterialLibrary library = MaterialLibrary.Load(path);

        // road_wet.tga matches both suffixes, but its exact row wins with 0.4; grass_wet.tga takes
        // the first suffix row in file order, _wet.tga, over .tga.
        Assert.Equal(0.4f, library.For("road_wet.tga").Roughness);
        Assert.Equal(0.1f, library.For("grass_wet.tga").Roughness);
        // wall.tga takes metallic from the .tga row and roughness from the default, so a family
        // row overrides only the fields it sets.
        Assert.Equal((0.9f, 1f), (library.For("wall.tga").Roughness, library.For("wall.tga").Metallic));
        Assert.Equal(0.9f, library.For("wall.bmp").Roughness);
        Assert.Equal((1, 2), (library.NamedCount, library.SuffixCount));
    }

    [Fact]
    public void TheLampManifestKeepsTheFilesOrderAndSkipsAnEntryWithoutAModel()
    {
        string path = Write("lamps.json", """
            [
              { "model": "lamp_b", "radiance": 5 },
              { "radiance": 2 },
              { "model": "lamp_a", "title": "igi2", "lamp": false }
            ]
            """);

        LampManifest manifest = LampManifest.Load(path);

        // The entry without a model is dropped and file order is kept. lamp_a, marked for igi2 and
        // with lamp false, is not returned for igi1.
        Assert.Equal(["lamp_b", "lamp_a"], manifest.Entries.Select(entry => entry.Model));
        Assert.Equal(5f, Assert.Single(manifest.For("igi1")).Radiance);
        // A top-level object instead of an array also loads as Empty.
        Assert.Same(LampManifest.Empty, LampManifest.Load(Write("object.json", """{ "model": "x" }""")));
    }

    [Fact]
    public void ABakedProbeFieldSavedToTheCacheLoadsBackProbeForProbe()
    {
        IrradianceVolume baked = new(new Vector3f(1f, 2f, 3f), 2f, 2, 1, 1);
        // Each probe gets twelve distinct coefficients, so any reordering or loss would show in
        // the array compare.
        baked.SetProbe(0, Enumerable.Range(0, 12).Select(i => (float)i).ToArray(), 5f, 25f);
        baked.SetProbe(1, Enumerable.Range(100, 12).Select(i => (float)i).ToArray(), 7f, 49f);
        GiBakeCache cache = new(_root.FullName, [_root.FullName]);

        cache.Save(4, 2f, new Vector3f(0f, 0f, 1f), baked);
        // TryLoad is called with the same three leading values Save was given.
        IrradianceVolume? loaded = cache.TryLoad(4, 2f, new Vector3f(0f, 0f, 1f));

        Assert.NotNull(loaded);
        Assert.Equal(baked.Coefficients.ToArray(), loaded.Coefficients.ToArray());
        Assert.Equal(baked.Distances.ToArray(), loaded.Distances.ToArray());
    }
}
