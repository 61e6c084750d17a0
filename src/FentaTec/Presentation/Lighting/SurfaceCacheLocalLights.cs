using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>The point lights the card compute reads, and the lamp map records it reads beside them. Split out of <see cref="SurfaceCacheLighting"/>.</summary>
internal sealed class SurfaceCacheLocalLights(IGraphicsDevice device, IFentaTecLogger logger, Vector3d origin)
{
    private const string LogCategory = "SurfaceCache";

    /// <summary>12 floats a light, in this layout.</summary>
    private const int FloatsPerLight = 12;

    private StorageBufferHandle lights;
    private int lightCount;

    /// <summary>The packed local lights the card compute reads.</summary>
    internal StorageBufferHandle Buffer => lights;

    /// <summary>How many lights are in the buffer.</summary>
    internal int Count => lightCount;

    private StorageBufferHandle lampMapRecords;
    private float[] lampMapFloats;
    private IReadOnlyList<LightFixture>? fixtures;
    private float[]? packed;
    private int lampMapVersion = -1;

    /// <summary>
    /// Packs <paramref name="lamps"/> for the card compute, twelve words a light: its position from
    /// the cache's origin and its radius, its colour and its intensity (capped at 1.5, the level
    /// <see cref="SetLocalLightLevels"/> scales), its emit direction (zero for a plain point), and
    /// the lamp map record it reads, none until <see cref="SetLampMapEntries"/> says.
    /// </summary>
    internal void SetLocalLights(IReadOnlyList<LightFixture> lamps)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        fixtures = lamps;
        var floats = new float[Math.Max(lamps.Count, 1) * FloatsPerLight];
        for (var index = 0; index < lamps.Count; index++)
        {
            var light = lamps[index];
            var at = index * FloatsPerLight;
            floats[at] = (float)(light.Position.X - origin.X);
            floats[at + 1] = (float)(light.Position.Y - origin.Y);
            floats[at + 2] = (float)(light.Position.Z - origin.Z);
            floats[at + 3] = light.Radius;
            floats[at + 4] = light.Colour.X;
            floats[at + 5] = light.Colour.Y;
            floats[at + 6] = light.Colour.Z;
            floats[at + 7] = MathF.Min(light.Intensity, 1.5f);
            var direction = light.IsDirectional ? light.Direction : Vector3f.Zero;
            floats[at + 8] = direction.X;
            floats[at + 9] = direction.Y;
            floats[at + 10] = direction.Z;
            floats[at + 11] = BitConverter.Int32BitsToSingle(-1);
        }

        // The buffer is replaced only when the lights no longer fit it.
        if (!lights.IsValid || packed is null || packed.Length < floats.Length)
        {
            if (lights.IsValid) device.DestroyStorageBuffer(lights);
            lights = device.CreateStorageBuffer(floats.Length * sizeof(float), "cards.lights");
        }

        packed = floats;
        lightCount = lamps.Count;
        device.UpdateStorageBuffer<float>(lights, floats);
        logger.Information(LogCategory, $"{lightCount} local light(s) lit the cards.");
    }

    /// <summary>Stores, in word 11 of each light, which lamp map record it reads; lights past the end of the given entries read none (-1).</summary>
    internal void SetLampMapEntries(ReadOnlySpan<int> entryPerFixture)
    {
        // Works on the packed copy so an update can re-upload the whole buffer; until lights are
        // packed and the buffer exists there is nothing to write.
        var floats = packed;
        if (floats is null || !lights.IsValid) return;
        var updated = false;
        for (var index = 0; index < lightCount; index++)
        {
            var entry = index < entryPerFixture.Length ? entryPerFixture[index] : -1;
            // The record index travels as the raw bits of an int inside a float slot, so the
            // shader can read it back as an integer.
            var value = BitConverter.Int32BitsToSingle(entry);
            var at = index * FloatsPerLight + 11;
            // Compares bits rather than floats: a -1 or a small index read as a float is a NaN or
            // a denormal, and a float compare could call equal bits different.
            if (BitConverter.SingleToInt32Bits(floats[at]) == entry) continue;
            floats[at] = value;
            updated = true;
        }
        // Uploads only when some word changed, so repeating the same entries each frame costs no
        // transfer.
        if (updated) device.UpdateStorageBuffer<float>(lights, floats);
    }

    /// <summary>Each fixture's lit level this frame, as the switchboard sets it, so the card and the direct light of the same lamp do not come apart.</summary>
    /// <remarks>Only word 7 of each fixture's light is rewritten: its intensity, capped at 1.5 and scaled by the board's level.</remarks>
    internal void SetLocalLightLevels(LampSwitchboard board)
    {
        var floats = packed;
        // The fixtures are the prefix of the packed lights; whatever follows them is left as it is.
        if (floats is null || floats.Length == 0 || fixtures is null || !lights.IsValid) return;
        // Stops at the shorter of the fixture list and the board, so a board with fewer entries
        // leaves the rest at their last level.
        for (var index = 0; index < fixtures.Count && index < board.Count; index++)
        {
            // Example: an intensity of 3 is capped to 1.5, and a board level of 0.5 gives 0.75.
            var level = MathF.Min(fixtures[index].Intensity, 1.5f) * board.LevelOf(index);
            floats[index * FloatsPerLight + 7] = level;
        }
        device.UpdateStorageBuffer<float>(lights, floats);
    }

    /// <summary>Binds every lamp's map for this frame. The records are rewritten only when the device's bounce map version changes.</summary>
    internal void BindLampMaps()
    {
        const int floats = 20400;
        if (!lampMapRecords.IsValid)
        {
            // The records buffer and its float copy are made together on first use; resetting the
            // version forces the first write below.
            lampMapFloats = new float[floats];
            lampMapRecords = device.CreateStorageBuffer(floats * sizeof(float), "cards.lampmaps");
            device.UpdateStorageBuffer<float>(lampMapRecords, lampMapFloats);
            lampMapVersion = -1;
        }
        var bounceSteps = device.LampBounceMapSlots > 0;
        // -2 stands for "no bounce maps", distinct from both the reset value -1 and any device
        // version, so a switch between the two states always rewrites the records.
        var version = bounceSteps ? device.LampBounceMapVersion : -2;
        if (version != lampMapVersion && lampMapFloats is { } records)
        {
            if (bounceSteps) device.WriteLampBounceMaps(origin, records);
            else Array.Clear(records);
            device.UpdateStorageBuffer<float>(lampMapRecords, records);
            lampMapVersion = version;
        }
        // Bound every frame whether or not the records changed.
        device.BindStorageBuffer(7, lampMapRecords);
        device.SetTexture(8,
            bounceSteps ? device.LampBounceMapArray : TextureHandle.None);
    }

    internal void Destroy()
    {
        device.DestroyStorageBuffer(lights);
        device.DestroyStorageBuffer(lampMapRecords);
    }
}
