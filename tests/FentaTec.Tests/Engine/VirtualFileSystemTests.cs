/*
 * Builds a VirtualFileSystem over a temporary directory with LocalFileDevice mounts, adds aliases
 * from FileSystemConfig text or SetAlias, and reads files either loose or out of IRES archives
 * through a ResourceRegistry. Paths take the form DEVICE:path, and an alias such as MISSION:
 * expands to one or more device paths that are tried in order. Naming a device that was never
 * registered, in an alias or in a path, is fatal.
 */
using System.Text;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Configuration;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;

namespace FentaTec.Tests.Engine;

/// <summary>Files found through the virtual file system over a data directory, mounted as the host mounts it.</summary>
public sealed class VirtualFileSystemTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-vfs-");

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>
    /// Writes the bytes under the temporary root, creating the parent folders first, and returns
    /// the full path.
    /// </summary>
    private string Write(string relativePath, byte[] bytes)
    {
        string path = Path.Combine(_root.FullName, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void LooseFileAndArchiveEntryResolveThroughTheMissionAlias()
    {
        byte[] wall = [1, 2, 3, 4, 5];
        Write("Missions/Level1/ReadMe.txt", Encoding.ASCII.GetBytes("loose"));
        // The archive entry is named by its full LOCAL path, and the MISSION: alias expands to
        // that same folder. That is how MISSION:wall.tex finds it once the archive is loaded.
        Write("Missions/Level1/textures.res",
            IresWriter.Write([new IresWriter.Entry("LOCAL:missions/level1/wall.tex", IresEntryKind.Body, wall)]));

        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName, "LOCAL"));
        // The line starting with ';' is dropped and CRLF line ends are accepted; the remaining
        // line maps MISSION: to the level folder.
        FileSystemConfig.Parse("; the level being played\r\nMISSION: = LOCAL:missions/level1/\r\n").ApplyTo(files);
        ResourceRegistry resources = new(files);

        // The data was authored case-blind: the lower-case names find the mixed-case files.
        Assert.Equal("loose", Encoding.ASCII.GetString(files.ReadAllBytes("MISSION:readme.txt")));
        // Loading the archive registers its entries, and the following Load finds wall.tex among
        // them.
        resources.Load("MISSION:textures.res");
        Assert.Equal(wall, resources.Load("MISSION:wall.tex").ToArray());
        // Results come back as device paths, not alias paths, and the comparer lets the expected
        // lower-case path match the file's real casing.
        Assert.Equal(["LOCAL:missions/level1/textures.res"], files.EnumerateFiles("MISSION:", "*.res"), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void ASemicolonOpeningATokenEndsTheConfigLineAndOneInsideATargetStays()
    {
        // The ';' that opens a token after whitespace starts a comment, while the one inside
        // 'save;1' stays part of its target.
        FileSystemConfig config = FileSystemConfig.Parse("MISSION: = LOCAL:missions/level1/ ;the level being played\nSAVE: = LOCAL:save;1/\n");

        Assert.Equal(["LOCAL:missions/level1/", "LOCAL:save;1/"], config.Aliases.Select(alias => alias.Value));
    }

    [Fact]
    public void AnArchiveRegisteredAgainKeepsItsNewBytesThroughAReapply()
    {
        ResourceRegistry resources = new(new VirtualFileSystem());
        resources.Register("LOCAL:textures.res", IresWriter.Write([new IresWriter.Entry("wall.tex", IresEntryKind.Body, new byte[] { 1 })]));
        // With replaceExisting the same archive name is registered again, and ReapplyOverrides
        // must then keep the second bytes, not the first.
        resources.Register("LOCAL:textures.res", IresWriter.Write([new IresWriter.Entry("wall.tex", IresEntryKind.Body, new byte[] { 2 })]), replaceExisting: true);

        resources.ReapplyOverrides();

        Assert.Equal([2], resources.Load("wall.tex").ToArray());
    }

    [Fact]
    public void AliasVariantsAreTriedInOrderUntilOneHoldsTheFile()
    {
        Write("missions/level1/objects.qvm", [7]);
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.CreateSubdirectory("disc").FullName, "CABDIR"));
        files.RegisterDevice(new LocalFileDevice(_root.FullName, "LOCAL"));
        // The alias lists two targets separated by ';'. The empty disc folder on CABDIR is tried
        // first and misses, so the LOCAL target is used.
        files.SetAlias("MISSION:", "CABDIR:missions/level1/;LOCAL:missions/level1/");

        Assert.True(files.TryResolve("MISSION:objects.qvm", out string? resolved));
        Assert.Equal("LOCAL:missions/level1/objects.qvm", resolved);
        // A missing file reports false here rather than throwing.
        Assert.False(files.Exists("MISSION:absent.qvm"));
    }

    [Fact]
    public void AnUnmountedDeviceIsFatal()
    {
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(_root.FullName, "LOCAL"));

        // CABDIR is never registered, so naming it in an alias or opening a path on it is fatal.
        // Reading an absent file on a mounted device is fatal too, unlike Exists.
        Assert.Throws<EngineFatalException>(() => files.SetAlias("MISSION:", "CABDIR:missions/"));
        Assert.Throws<EngineFatalException>(() => files.TryOpenRead("CABDIR:objects.qvm", out _));
        Assert.Throws<EngineFatalException>(() => files.ReadAllBytes("LOCAL:absent.txt"));
    }
}
