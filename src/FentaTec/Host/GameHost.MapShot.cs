/*
 * Produces an overhead survey of the loaded level for laying out multiplayer maps, from the
 * mp_mapshot console command. The command writes at once, or stores the path so that
 * AdvanceMapShot writes it 90 frames after a level is up and then stops the frame loop.
 * WriteMpMapShot frames the placements and traces every pixel column downward through the walls
 * and the terrain. From those heights it writes a shaded bitmap, raw height files, the collision
 * triangles and a JSON frame description. WriteMapMesh then exports the ground and the placed
 * objects, and MeshTextureOf decodes each texture once per name.
 */
using System.Globalization;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Host.Infrastructure;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private int MeshTextureOf(WorldPlacement placement, int slot, MapMeshWriter mesh, Dictionary<string, int> known)
    {
        // A slot of ushort.MaxValue marks a subset with no texture; such subsets and unnamed slots
        // get -1 and are not cached.
        if (slot == ushort.MaxValue || !placement.Pack.TryGetTextureName(placement.Instance, slot, out var name))
        {
            return -1;
        }
        if (known.TryGetValue(name, out var index))
        {
            return index;
        }
        index = -1;
        var data = new ReadOnlyMemory<byte>();
        try
        {
            // Only mip level 0 is exported. A missing resource or an image that cannot be decoded
            // also leaves -1, which is cached below like a decode failure.
            if (_resources.TryLoad(LoadedPack.TextureResourceName(name), out data) &&
                ImageSniffer.TryDecode(data.Span, out var image) && image is not null)
            {
                var (width, height) = image.GetLevelSize(0);
                index = mesh.Texture(width, height, image.GetLevel(0), true);
            }
        }
        catch (TextureFormatException)
        {
            index = -1;
        }
        // A texture that refuses to decode is remembered as refused, so it is
        // not tried again.
        known[name] = index;
        return index;
    }

    private void RegisterMpMapShot(ConsoleSystem console)
    {
        console.Commands.Add(
            "mp_mapshot",
            "Writes the loaded level seen from above for laying out multiplayer maps: the ground <path>.bmp, the world box <path>.json, the heights <path>.heights and <path>.ground, and the built triangles <path>.plan.",
            context =>
            {
                // Only the first argument is used, trimmed, and it is a base path to which each
                // output adds its own extension.
                var path = context.Count > 0 ? context[0].Trim() : string.Empty;
                if (path.Length == 0)
                {
                    context.Error("Name the file to write, without its extension.");
                    return;
                }
                // When stored for later, the write happens in AdvanceMapShot, which also ends the
                // frame loop afterwards; an immediate write leaves the game running.
                if (_scene is null)
                {
                    // Written once a level has loaded.
                    _mapShotPending = path;
                }
                else if (WriteMpMapShot(path) is { } failure)
                {
                    context.Error(failure);
                }
            },
            "<path>",
            CommandOptions.None);
    }

    private void AdvanceMapShot(FrameLoopState state)
    {
        // Any break in the wait, such as the level going away or a mission being entered, sets the
        // start frame back to -1, so the 90-frame count starts over.
        if (_mapShotPending is not { } path || _scene is null || EnteringMission)
        {
            _mapShotSceneFrame = -1;
            return;
        }
        _mapShotSceneFrame = _mapShotSceneFrame < 0 ? _loop.Clock.FrameCount : _mapShotSceneFrame;
        if (_loop.Clock.FrameCount - _mapShotSceneFrame < 90)
        {
            return;
        }
        _mapShotPending = null;
        if (WriteMpMapShot(path) is { } failure)
        {
            _logger.Warning("Desktop", $"No overhead map: {failure}");
        }
        // Setting Running to false ends the frame loop after a deferred shot, whether or not the
        // write succeeded.
        state.Running = false;
    }

    /// <summary>Writes the loaded level seen from above, for laying its multiplayer levels out.</summary>
    /// <remarks>
    /// Beside the picture go a table that relates its pixels to level positions, the heights of
    /// the walls and of the ground, and the level's collision triangles.
    /// </remarks>
    private string? WriteMpMapShot(string path)
    {
        if (_scene is not { } scene || _mission.EffectWalls is not { } walls)
        {
            return "No level is loaded.";
        }
        // The frame is placed around the positions of all placements, converted to world units.
        var owners = scene.Placements.Select(p => WorldScene.ToUnits(p.Position)).ToArray();
        if (owners.Length == 0)
        {
            return "The level has no objects to frame.";
        }
        const double Margin = 480d * 1024d;
        const double Ceiling = 1200d * 1024d;
        const double Floor = 2400d * 1024d;
        // The 1st and 99th percentiles are used so that a few far-off placements do not stretch
        // the frame; 480×1024 units of margin are then added on each side.
        var left = Percentile(owners.Select(p => p.X), 0.01) - Margin;
        var right = Percentile(owners.Select(p => p.X), 0.99) + Margin;
        var near = Percentile(owners.Select(p => p.Y), 0.01) - Margin;
        var far = Percentile(owners.Select(p => p.Y), 0.99) + Margin;
        var top = owners.Max(p => p.Z) + Ceiling;
        var bottom = owners.Min(p => p.Z) - Floor;
        // The longer side is held to about 2048 pixels, and a pixel never covers less than 2048
        // units. A span of 1,000,000 units gives 2048 units a pixel and 489 pixels; 8,388,608
        // units gives 4096 units a pixel and 2048 pixels.
        var unitsPerPixel = Math.Max(2048d, Math.Max(right - left, far - near) / 2048d);
        var width = Math.Max(1, (int)Math.Ceiling((right - left) / unitsPerPixel));
        var height = Math.Max(1, (int)Math.Ceiling((far - near) / unitsPerPixel));
        // Without terrain there is no ground-only trace, and the ground grid takes the wall
        // heights.
        WorldRayCast? overGround = _mission.Collision.Terrain is { } terrain
            ? WorldTrace.AsRayCast(TerrainRayTrace.Caster(terrain), WorldTraceMask.Terrain, false)
            : null;
        var heights = new double[width * height];
        var stopping = new double[width * height];
        var hits = new WorldRayHit();
        var stopHits = new WorldRayHit();
        var upness = new float[width * height];
        for (var row = 0; row < height; row++)
        {
            // Each ray is cast through the pixel's centre, and rows run from the far edge
            // downward, so row 0 is the largest Y.
            var y = far - (row + 0.5) * unitsPerPixel;
            for (var column = 0; column < width; column++)
            {
                var x = left + (column + 0.5) * unitsPerPixel;
                var index = row * width + column;
                // NaN marks a column where nothing was hit between top and bottom; it is kept in
                // the .heights file and drawn black.
                heights[index] = walls(new Vector3d(x, y, top), new Vector3d(x, y, bottom), out hits) ? hits.Position.Z : double.NaN;
                // Where the terrain trace misses, the wall height is used, so a ground value is
                // NaN only where both traces missed.
                stopping[index] = overGround is not null && overGround(new Vector3d(x, y, top), new Vector3d(x, y, bottom), out stopHits)
                    ? stopHits.Position.Z
                    : heights[index];
                upness[index] = -1f;
            }
        }
        // Shaded between the low and the high percentile of the ground heights.
        var known = stopping.Where(h => !double.IsNaN(h)).ToArray();
        // With no hits at all, 0 and 1 keep the shading range defined.
        var low = known.Length != 0 ? Percentile(known, 0.02) : 0d;
        var high = known.Length != 0 ? Percentile(known, 0.98) : 1d;
        var picture = new Bgra32[width * height];
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                picture[row * width + column] = Shade(stopping, upness, width, height, row, column, unitsPerPixel, low, high);
            }
        }
        // Any missing folders in the output path are created first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        BitmapWriter.Write(path + ".bmp", width, height, picture);
        // Both height files hold width×height float32 values, row by row, from the far edge, in
        // the same order as the bitmap.
        WriteHeights(path + ".heights", heights);
        WriteHeights(path + ".ground", stopping);
        var triangles = new List<CollisionTriangle>();
        _mission.Solids?.CollectTriangles(new Vector3d(left, near, bottom), new Vector3d(right, far, top), triangles);
        // The .plan file holds an int32 triangle count and then nine float32 values for each
        // triangle: A, B and C as X, Y, Z.
        using (var raw = new BinaryWriter(File.Create(path + ".plan")))
        {
            raw.Write(triangles.Count);
            foreach (var triangle in triangles)
            {
                WriteCorner(raw, triangle.A);
                WriteCorner(raw, triangle.B);
                WriteCorner(raw, triangle.C);
            }
        }
        // A mesh failure returns before the JSON is written, after the bitmap, height and plan
        // files already exist.
        if (WriteMapMesh(path, left, right, near, far, stopping, width, height, unitsPerPixel) is { } meshFailure)
        {
            return meshFailure;
        }
        using (var stream = File.Create(path + ".json"))
        using (var json = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            // An empty string stands for no current mission.
            json.WriteString("mission", _session.Mission?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            json.WriteNumber("unitsPerMetre", TitleUnitsPerMetre);
            json.WriteNumber("minX", left);
            json.WriteNumber("maxX", right);
            json.WriteNumber("minY", near);
            json.WriteNumber("maxY", far);
            json.WriteNumber("width", width);
            json.WriteNumber("height", height);
            json.WriteNumber("unitsPerPixel", unitsPerPixel);
            json.WriteString("north", "+Y is up the picture, +X to its right");
            json.WriteNumber("groundLow", low);
            json.WriteNumber("groundHigh", high);
            if (TitlePlayer is { } player)
            {
                var position = player.Position;
                json.WriteStartArray("playerStart");
                json.WriteNumberValue(position.X);
                json.WriteNumberValue(position.Y);
                json.WriteNumberValue(position.Z);
                json.WriteEndArray();
            }
            json.WriteEndObject();
        }
        _logger.Information(
            "Desktop",
            $"Wrote the overhead map {path}.bmp ({width}x{height}, {unitsPerPixel / TitleUnitsPerMetre:0.##} m a pixel).");
        return null;
    }

    /// <summary>
    /// Colours one column: open ground by its height and slope, built-over
    /// columns lighter, and the edges and steps of what is built dark.
    /// </summary>
    private static Bgra32 Shade(double[] heights, float[] upness, int width, int height, int row, int column, double perPixel, double low, double high)
    {
        // Values are clamped before the byte cast, so anything past 255 saturates instead of
        // wrapping.
        static byte Channel(double v) => (byte)Math.Clamp(v, 0, 255);
        var index = row * width + column;
        var own = heights[index];
        // Neighbours past the edge are clamped to the border, and holes read as this column's own
        // height, so edges and holes shade as flat.
        double Height(int r, int p)
        {
            r = Math.Clamp(r, 0, height - 1);
            p = Math.Clamp(p, 0, width - 1);
            var v = heights[r * width + p];
            return double.IsNaN(v) ? own : v;
        }
        bool Built(int r, int p)
        {
            r = Math.Clamp(r, 0, height - 1);
            p = Math.Clamp(p, 0, width - 1);
            return upness[r * width + p] > 0;
        }
        if (double.IsNaN(own))
        {
            return Bgra32.FromRgb(0, 0, 0);
        }
        // The slopes are central differences over two pixels. slopeY subtracts the row below from
        // the row above because rows run from far to near, so it rises toward +Y.
        var slopeX = (Height(row, column + 1) - Height(row, column - 1)) / (2 * perPixel);
        var slopeY = (Height(row - 1, column) - Height(row + 1, column)) / (2 * perPixel);
        if (upness[index] <= 0)
        {
            // fade is the height's place in the low-to-high range, clamped to 0–1. With low 0,
            // high 1000 and own 250 it is 0.25, and the maximum of 1 on the divisor prevents
            // division by zero.
            var fade = Math.Clamp((own - low) / Math.Max(1, high - low), 0, 1);
            // The light rises on slopes that fall to +X or rise to +Y. With slopeX 0.5 and a flat
            // Y it is 0.81, and it is kept within 0.65–1.1.
            var light = Math.Clamp(0.9 + (-slopeX + slopeY) * 0.18, 0.65, 1.1);
            return Bgra32.FromRgb(
                Channel((44 + fade * MapShotMarginMetres) * light),
                Channel((70 + fade * 110) * light),
                Channel((HitchMilliseconds + fade * 80) * light));
        }
        // A jump of more than 6144 units to the right or lower neighbour counts as a step.
        const double Solid = 6144d;
        if (!Built(row, column - 1) || !Built(row, column + 1) ||
            !Built(row - 1, column) || !Built(row + 1, column) ||
            Math.Abs(Height(row, column + 1) - own) > Solid || Math.Abs(Height(row + 1, column) - own) > Solid)
        {
            // An edge of the built area, or a step in it, is drawn dark.
            return Bgra32.FromRgb(28, 26, 24);
        }
        var fraction = Math.Clamp((own - low) / Math.Max(1, high - low), 0, 1);
        // The built-area shade is scaled by the column's upness value.
        var shade = Math.Clamp(0.85 + (-slopeX + slopeY) * 0.25, 0.6, 1.1) * upness[index];
        return Bgra32.FromRgb(
            Channel((175 + fraction * 30) * shade),
            Channel((168 + fraction * 30) * shade),
            Channel((152 + fraction * 30) * shade));
    }

    /// <summary>
    /// Writes the framed box as a mesh beside the picture, in the folder <c>&lt;path&gt;.mesh</c>
    /// (<see cref="MapMeshWriter"/>): the ground as the terrain draws it where it can be exported,
    /// else as a grid over the traced ground heights, then every object placed inside the box with
    /// its own textures (kind 2). Returns why it could not be written, or null.
    /// </summary>
    private string? WriteMapMesh(string path, double left, double right, double near, double far,
        double[] ground, int width, int height, double unitsPerPixel)
    {
        try
        {
            var folder = path + ".mesh";
            Directory.CreateDirectory(Path.Combine(folder, "textures"));
            // Mesh positions are taken relative to the frame's left and near corner.
            var mesh = new MapMeshWriter(folder, left, near);
            var known = ground.Where(h => !double.IsNaN(h)).ToArray();
            // The ground's lowest and highest traced values bound the box handed to the terrain
            // export.
            var low = known.Length != 0 ? known.Min() : 0d;
            var high = known.Length != 0 ? known.Max() : 0d;
            var exported = false;
            // The terrain's own export is tried only when terrain, a mission and its .tex atlas
            // are all available. A false result from ExportOverhead falls back to the traced grid.
            if (_terrain is { } terrain && _session.Mission is { } mission
                && _resources.TryLoad(mission.TerrainBasePath + ".tex", out ReadOnlyMemory<byte> atlas))
            {
                exported = terrain.ExportOverhead(new Vector3d(left, near, low), new Vector3d(right, far, high), TexAtlasFile.Read(atlas), mesh);
            }
            if (!exported)
            {
                // Samples stand at pixel centres, rows from far to near; a cell with a hole at any
                // corner is left open.
                Vector3d At(int row, int column) => new(left + (column + 0.5) * unitsPerPixel, far - (row + 0.5) * unitsPerPixel, ground[row * width + column]);
                // Each cell joins a sample to the next row and column, so the loops stop one short
                // of the last row and column.
                for (var row = 0; row + 1 < height; row++)
                {
                    for (var column = 0; column + 1 < width; column++)
                    {
                        if (double.IsNaN(ground[row * width + column]) || double.IsNaN(ground[row * width + column + 1])
                            || double.IsNaN(ground[(row + 1) * width + column]) || double.IsNaN(ground[(row + 1) * width + column + 1]))
                        {
                            continue;
                        }
                        // These are two triangles for each cell: (r,c),(r+1,c),(r,c+1) and
                        // (r,c+1),(r+1,c),(r+1,c+1).
                        Span<(int Row, int Column)> corners = [(row, column), (row + 1, column), (row, column + 1), (row, column + 1), (row + 1, column), (row + 1, column + 1)];
                        foreach (var (r, c) in corners)
                        {
                            var at = At(r, c);
                            // Grid corners use kind 0 and no texture. Their UV spans the whole
                            // grid from 0 to 1, their shade is full, and the ground value is their
                            // own height.
                            mesh.Corner(0, -1, at, (float)c / width, (float)r / height, 1f, at.Z);
                        }
                    }
                }
            }
            var textures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Built geometry is cached for each model, including a null result, so a model that
            // cannot be built is tried only once.
            var built = new Dictionary<FentaTec.Formats.World.MefModel, MeshGeometry?>();
            foreach (var placement in _scene?.Placements ?? [])
            {
                var origin = WorldScene.ToUnits(placement.Position);
                // Only the placement's origin is tested, so an object whose origin lies inside is
                // exported whole even where it reaches past the frame.
                if (origin.X < left || origin.X > right || origin.Y < near || origin.Y > far || placement.IsSuppressed)
                {
                    continue;
                }
                // Bent geometry belongs to its placement and is used as it is, without caching.
                var geometry = placement.BentGeometry;
                if (geometry is null && !built.TryGetValue(placement.Model, out geometry))
                {
                    geometry = MefMeshBuilder.Build(placement.Model, 1f / 4096f);
                    built[placement.Model] = geometry;
                }
                if (geometry is null)
                {
                    continue;
                }
                foreach (var subset in geometry.Subsets)
                {
                    var texture = MeshTextureOf(placement, subset.MaterialSlot, mesh, textures);
                    // The end is clipped to the index buffer and rounded down to a multiple of
                    // three. An offset of 0 with a count of 10 over 9 indices gives 9.
                    var end = Math.Min(subset.IndexOffset + subset.IndexCount, geometry.Indices.Length) / 3 * 3;
                    for (var i = Math.Max(subset.IndexOffset, 0); i < end; i++)
                    {
                        var vertex = geometry.Vertices[geometry.Indices[i]];
                        var at = WorldScene.ToUnits(placement.Position + ToDouble(placement.Orientation.Transform(vertex.Position)));
                        // Faces that look up are lit full; walls and undersides darker.
                        var shade = 0.55f + 0.45f * Math.Clamp(placement.Orientation.Transform(vertex.Normal).Z, 0f, 1f);
                        // The ground pixel under the vertex is clamped to the grid, so vertices
                        // past the frame use the edge pixel.
                        var column = Math.Clamp((int)((at.X - left) / unitsPerPixel), 0, width - 1);
                        var row = Math.Clamp((int)((far - at.Y) / unitsPerPixel), 0, height - 1);
                        var under = ground[row * width + column];
                        // The last value is the ground under the vertex, or the vertex's own
                        // height where the ground has a hole.
                        mesh.Corner(2, texture, at, vertex.DiffuseU, vertex.DiffuseV, shade, double.IsNaN(under) ? at.Z : under);
                    }
                }
            }
            // Finish runs only when no listed exception occurred; those exceptions become the
            // returned message instead.
            mesh.Finish();
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or TextureFormatException)
        {
            return $"The mesh could not be written: {exception.Message}";
        }

        static Vector3d ToDouble(Vector3f v) => new(v.X, v.Y, v.Z);
    }

    private static void WriteCorner(BinaryWriter raw, Vector3d corner)
    {
        // Coordinates are narrowed to float32, so large world values lose precision.
        raw.Write((float)corner.X);
        raw.Write((float)corner.Y);
        raw.Write((float)corner.Z);
    }

    private static void WriteHeights(string path, double[] heights)
    {
        using var raw = new BinaryWriter(File.Create(path));
        foreach (var height in heights)
        {
            raw.Write((float)height);
        }
    }

    private static double Percentile(IEnumerable<double> values, double fraction)
    {
        var sorted = values.Order().ToArray();
        // The percentile takes the nearest rank on a sorted copy. For 5 values, 0.99 gives index
        // round(3.96) = 4, and an empty input gives 0.
        return sorted.Length == 0 ? 0d : sorted[Math.Clamp((int)Math.Round(fraction * (sorted.Length - 1)), 0, sorted.Length - 1)];
    }
}
