using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// Turns the baked clipmaps back into structure, so that it can be compared with the structure it was baked
/// from.
/// </summary>
public static class DistanceFieldValidation
{
    private const string LogCategory = "DistanceField";

    /// <summary>
    /// Reads one level's bytes back from the clipmap texture.
    /// </summary>
    private static byte[] Read(IGraphicsDevice device, GlobalDistanceField clipmaps, int level, IFentaTecLogger log)
    {
        var settings = clipmaps.Settings;
        int v = settings.VoxelsPerLevel;

        ComputeShaderHandle shader = default;
        StorageBufferHandle buffer = default;
        try
        {
            shader = device.CreateComputeShader(
                ShaderModuleId.DistanceFieldValidation, ShaderVariant.Default, "sdf.clipmap.read");
            // One uint per voxel of a single level, not per texel of the whole texture.
            buffer = device.CreateStorageBuffer(v * sizeof(uint), "sdf.clipmap.readback");

            device.BindImage(0, clipmaps.Clipmaps, ImageAccess.Read, 0);
            device.BindStorageBuffer(0, buffer);

            device.SetComputeUniform(shader, "uResolution", settings.Resolution);
            device.SetComputeUniform(shader, "uLevel", level);

            // Four voxels per group along each axis, rounded up, so a resolution that is not a
            // multiple of four still covers its last voxels.
            int g = (settings.Resolution + 3) / 4;
            device.Dispatch(shader, g, g, g);
            // The barrier must come between the dispatch and the read, or the read may see the
            // buffer before the shader has written it.
            device.MemoryBarrier(MemoryBarrierScope.StorageBuffer);

            uint[] raw = new uint[v];
            device.ReadStorageBuffer<uint>(buffer, raw);

            var bytes = new byte[v];
            for (int i = 0; i < v; i++)
            {
                // Each voxel comes back widened to a uint. Clamping to 0..255 keeps a stray wide
                // value from wrapping when it is narrowed.
                bytes[i] = (byte)Math.Clamp(raw[i], 0u, byte.MaxValue);
            }

            return bytes;
        }
        catch (GraphicsDeviceException ex)
        {
            log.Error(LogCategory, $"The clipmap read-back failed: {ex.Message}");
            // An empty array tells the caller the read failed. Compare checks for it and compares
            // nothing.
            return Array.Empty<byte>();
        }
        finally
        {
            // Bindings are cleared before the buffer and shader are destroyed, so no slot is left
            // pointing at a destroyed handle. This runs on failure as well.
            device.BindImage(0, TextureHandle.None, ImageAccess.Read, 0);
            device.BindStorageBuffer(0, StorageBufferHandle.None);
            device.DestroyStorageBuffer(buffer);
            device.DestroyComputeShader(shader);
        }
    }

    /// <summary>
    /// Walks one clipmap level and the structure it was baked from, and reports where they disagree.
    /// </summary>
    /// <remarks>
    /// Both are sampled at the same point — the centre of a destination voxel — so any disagreement is the
    /// bake's, not a difference of resolution or of position.
    /// </remarks>
    public static Report Compare(IGraphicsDevice device, GlobalDistanceField clipmaps,
        SceneDistanceField scene, int level = 0, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(clipmaps);
        ArgumentNullException.ThrowIfNull(scene);
        IFentaTecLogger log = logger ?? NullLogger.Instance;

        var settings = clipmaps.Settings;
        // An out-of-range level is clamped to the nearest valid one instead of throwing, so the
        // level that is logged is the level actually read.
        level = Math.Clamp(level, 0, settings.Levels - 1);
        int r = settings.Resolution;
        int v = settings.VoxelsPerLevel;

        byte[] bytes = Read(device, clipmaps, level, log);
        if (bytes.Length == 0)
        {
            log.Error(LogCategory, "The clipmap could not be read back; nothing was compared.");
            // The default report has zero samples, so it never passes.
            return default;
        }

        int smallest = 255, largest = 0;
        long sum = 0;
        for (int i = 0; i < v; i++)
        {
            byte value = bytes[i];
            smallest = Math.Min(smallest, value);
            largest = Math.Max(largest, value);
            sum += value;
        }

        log.Information(LogCategory, $"Clipmap level {level} raw bytes: min {smallest}, max {largest}, "
                                    + $"mean {(double)sum / v:0.#}.");

        Vector3d origin = clipmaps.Origins[level];
        float voxelSize = settings.VoxelSizeOf(level);
        // The byte encoding covers plus or minus four voxels of distance at this level. It must
        // match the scale the bake used, or every decoded distance is off by that ratio.
        float scale = voxelSize * 4f;
        float tolerance = voxelSize * 1.5f;

        double totalError = 0;
        float worstError = 0f;
        float worstOverstatement = 0f;
        var worstAt = default(Vector3d);
        float worstClipmap = 0f, worstExact = 0f;
        int disagreements = 0, overstatements = 0, comparisons = 0;
        long solidAccordingToClipmap = 0, solidAccordingToExact = 0, voxelsCompared = 0;

        for (int z = 0; z < r; z++)
        {
            for (int y = 0; y < r; y++)
            {
                for (int x = 0; x < r; x++)
                {
                    // The layout is x fastest, then y, then z, which must match the order the read
                    // shader writes; otherwise every voxel is compared against the wrong point.
                    int index = (z * r + y) * r + x;
                    float fromClipmap = MeshDistanceField.Decode(bytes[index], scale);
                    // Sampling at the voxel centre (index plus one half) keeps both fields at the
                    // same point.
                    var at = new Vector3d(
                        origin.X + (x + 0.5) * voxelSize,
                        origin.Y + (y + 0.5) * voxelSize,
                        origin.Z + (z + 0.5) * voxelSize);
                    float fromScene = scene.Sample(at);

                    // Occupancy is counted over EVERY voxel — including the ones too far from any surface
                    // to compare.
                    if (fromScene < 0f) solidAccordingToExact++;
                    if (fromClipmap < 0f) solidAccordingToClipmap++;
                    voxelsCompared++;

                    // A voxel whose distance in either field lies within one tolerance of the
                    // encoded range (four voxels) may be clamped at the limit, so its true
                    // distance is unknown. With a 0.5 m voxel the range is 2 m and such a voxel is
                    // skipped from 1.25 m outward.
                    if (MathF.Abs(fromClipmap) >= scale - tolerance || MathF.Abs(fromScene) >= scale - tolerance)
                    {
                        continue;   // a point about which nothing sensible can be said either way
                    }

                    comparisons++;
                    float error = MathF.Abs(fromClipmap - fromScene);
                    totalError += error;
                    worstError = MathF.Max(worstError, error);

                    // A sign flip within one tolerance of the surface is put down to quantisation,
                    // not counted. Only a flip larger than one and a half voxels counts.
                    if (fromClipmap < 0f != fromScene < 0f && error > tolerance)
                    {
                        disagreements++;
                    }

                    // An overstatement fails the report even when the signs agree, because a field
                    // that claims more clearance than there is lets anything stepping by that
                    // distance pass through geometry. Understatement only costs extra steps, so it
                    // is not counted.
                    if (fromClipmap > fromScene + tolerance)
                    {
                        overstatements++;
                        // Only the single worst overstatement and where it lies are kept for the
                        // log line below.
                        if (fromClipmap - fromScene > worstOverstatement)
                        {
                            worstOverstatement = fromClipmap - fromScene;
                            worstAt = at;
                            worstClipmap = fromClipmap;
                            worstExact = fromScene;
                        }
                    }
                }
            }
        }

        // A handful of individual points, exact, straight above the middle of the level.
        foreach (double above in new[] { 0.0, 1000.0, 10000.0, 100000.0 })
        {
            var at = new Vector3d(origin.X + voxelSize * r * 0.5, origin.Y + voxelSize * r * 0.5, origin.Z + above);

            log.Information(LogCategory,
                $"  exact field {above:0} above the clipmap: {scene.Sample(at):0.##} -- {scene.Explain(at)}.");
        }

        // Max(…, 1) guards against dividing by zero when the level has no voxels.
        log.Information(LogCategory, $"Occupancy over {voxelsCompared} voxel(s): the clipmap calls "
                               + $"{solidAccordingToClipmap * 100.0 / Math.Max(voxelsCompared, 1):0.#}% "
                               + $"solid, the exact field "
                               + $"{solidAccordingToExact * 100.0 / Math.Max(voxelsCompared, 1):0.#}%.");
        if (worstOverstatement > 0f)
        {
            log.Information(LogCategory, $"  worst overstatement at ({worstAt.X:0.#}, {worstAt.Y:0.#}, "
                                        + $"{worstAt.Z:0.#}): clipmap {worstClipmap:0.##} m, exact {worstExact:0.##} m -- "
                                        + $"{scene.Explain(worstAt)}.");
        }

        // With no comparable voxels the mean is reported as zero rather than NaN.
        var report = new Report(comparisons, comparisons > 0 ? (float)(totalError / comparisons) : 0f,
            worstError, disagreements, overstatements);

        if (report.Passed)
        {
            log.Information(LogCategory, $"Clipmap level {level} agrees with the exact field: {report}.");
        }
        else
        {
            log.Error(LogCategory, $"Clipmap level {level} does NOT agree with the exact field: {report}.");
        }

        return report;
    }

    /// <summary>How many disagreements a report found.</summary>
    /// <param name="Samples">The voxels that were comparable — near enough to a surface in both fields.</param>
    /// <param name="MeanError">The mean absolute difference, in metres.</param>
    /// <param name="WorstError">The worst, in metres.</param>
    /// <param name="SignDisagreements">Where one says "inside" and the other says "outside".</param>
    /// <param name="Overstatements">
    /// Where the clipmap says a point is farther from any geometry than the structure does.
    /// </param>
    public readonly record struct Report(int Samples, float MeanError, float WorstError,
        int SignDisagreements, int Overstatements)
    {
        /// <summary>Whether nothing disagreed at all.</summary>
        /// <remarks>
        /// Sign disagreements and overstatements fail; mean or worst distance error alone does not. An empty
        /// comparison does not pass.
        /// </remarks>
        public bool Passed => Samples > 0 && SignDisagreements == 0 && Overstatements == 0;

        /// <summary>Formats the report for a log line.</summary>
        public override string ToString() => string.Create(CultureInfo.InvariantCulture,
            $"{Samples} sample(s): mean {MeanError:0.###} m, worst {WorstError:0.###} m, "
            + $"{SignDisagreements} sign disagreement(s), {Overstatements} overstatement(s)");
    }
}
